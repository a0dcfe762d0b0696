/*
 * A WPF dialog collecting a username and a twice-typed password, closing with a true result only
 * when both entries match; callers read Username and Password afterwards. An optional page icon is
 * re-encoded as PNG for the window icon.
 */
using System.Text;
using ControlCenter;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;

namespace PasswordBankAsm
{
	/// <summary>
	/// Interaction logic for PasswordDlg.xaml
	/// </summary>
	public partial class PasswordDlg : Window
	{
		public BitmapImage _pageIcon = null;
		public BitmapImage PageIcon
        {
			get { return _pageIcon; }
        }

		public PasswordDlg(string pageName,BitmapImage icon)
		{
			_pageIcon = icon;
			InitializeComponent();
			this.Title = pageName;
			if(icon != null) {
				// The image is rebuilt from StreamSource, so the icon must have been loaded from a
				// stream.
				Bitmap b = new Bitmap(icon.StreamSource);
				MemoryStream ms = new MemoryStream();
				b.Save(ms, ImageFormat.Png);
				b.Dispose();
				// Rewinding is needed because saving leaves the position at the end, where the
				// decoder would find no data.
				ms.Seek(0, SeekOrigin.Begin);
				PngBitmapDecoder d = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.Default);
				this.Icon = d.Frames[0];
			}
			InfraTools.PrepareForDragging(this);

		}
        public string Password
        {
			get { return this.pwd.Password; }

        }
		public string Username
        {
			get { return this.name.Text; }
        }

		private void OnOk(object sender, System.Windows.RoutedEventArgs e)
        {
			// On a mismatch the dialog stays open and the confirmation text is selected for
			// retyping.
			if(this.pwd.Password != this.pwd2.Password) {
				MessageBox.Show(InfraTools.GetString("PasswordNoMatch"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Warning);
				this.pwd2.SelectAll();
				return;
            }
			this.DialogResult = true;
        }

		private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
			this.DialogResult = false;
        }
    }
}
