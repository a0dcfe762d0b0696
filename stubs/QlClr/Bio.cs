// Stand-in for the outside QlClr library: the images named in its sensor events ("uiimage"),
// drawn as small PNGs.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace QlClr.Bio
{
	public class Uri
	{
		static readonly Dictionary<string, Color> _images = new Dictionary<string, Color>
		{
			{ "swipe", Color.SteelBlue },
			{ "good", Color.ForestGreen },
			{ "bad", Color.Firebrick }
		};
		readonly string _name;

		public Uri(string imageName)
		{
			_name = imageName;
		}

		public byte[] Load()
		{
			Color color;
			if (_name == null || !_images.TryGetValue(_name, out color))
				throw new BioException(Store.BadData, "There is no image " + _name + ".");
			using (Bitmap bitmap = new Bitmap(48, 48))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (Brush brush = new SolidBrush(color))
			using (MemoryStream stream = new MemoryStream())
			{
				graphics.Clear(Color.Transparent);
				graphics.FillEllipse(brush, 4, 4, 40, 40);
				bitmap.Save(stream, ImageFormat.Png);
				return stream.ToArray();
			}
		}
	}
}
