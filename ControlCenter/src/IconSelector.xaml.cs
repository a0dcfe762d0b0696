using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// The icon grid of the SelectIcon dialog, which handles the mouse.
	/// </summary>
	public partial class IconSelector : UserControl
	{
		public IconSelector()
		{
			InitializeComponent();
		}
	}
}
