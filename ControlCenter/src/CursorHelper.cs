using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
	public static class CursorHelper
	{
		/// <summary>
		/// A cursor showing the element at its desired size (at most 255 pixels each way), with
		/// the hot spot at xHotSpot, yHotSpot. The element is drawn into a 32-bit image and
		/// handed to Cursor as a .cur file.
		/// </summary>
		public static Cursor CreateCursor(UIElement element, int xHotSpot, int yHotSpot)
		{
			element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			element.Arrange(new Rect(element.DesiredSize));
			int width = Math.Min(255, Math.Max(1, (int)Math.Ceiling(element.DesiredSize.Width)));
			int height = Math.Min(255, Math.Max(1, (int)Math.Ceiling(element.DesiredSize.Height)));
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(element);
			byte[] pixels = new byte[width * height * 4];
			bitmap.CopyPixels(pixels, width * 4, 0);

			int maskRow = (width + 31) / 32 * 4;
			int imageSize = 40 + pixels.Length + maskRow * height;
			MemoryStream stream = new MemoryStream();
			BinaryWriter w = new BinaryWriter(stream);
			// Header and the one entry: type 2 is a cursor, whose entry holds the hot spot.
			w.Write((short)0); w.Write((short)2); w.Write((short)1);
			w.Write((byte)width); w.Write((byte)height); w.Write((byte)0); w.Write((byte)0);
			w.Write((short)xHotSpot); w.Write((short)yHotSpot);
			w.Write(imageSize); w.Write(6 + 16);
			// The image: a bitmap header (twice the height, colour rows and mask rows), the colour
			// rows bottom up, then an empty mask (the alpha channel decides).
			w.Write(40); w.Write(width); w.Write(height * 2); w.Write((short)1); w.Write((short)32);
			w.Write(0); w.Write(pixels.Length + maskRow * height); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
			for (int y = height - 1; y >= 0; y--)
				w.Write(pixels, y * width * 4, width * 4);
			w.Write(new byte[maskRow * height]);
			w.Flush();
			stream.Position = 0;
			return new Cursor(stream);
		}
	}
}
