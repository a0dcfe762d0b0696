using System;
using System.IO;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// A custom sound file: the file box, a browse button and a preview. Only wave files are
	/// valid, as the system plays them.
	/// </summary>
	public partial class SoundSelector : UserControl
	{
		public static readonly DependencyProperty SoundFileProperty = DependencyProperty.Register("SoundFile", typeof(string), typeof(SoundSelector), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		SoundPlayer _player;

		/// <summary> Raised when the preview cannot play the file. </summary>
		public event EventHandler MediaFailed;
		/// <summary> Raised before the preview starts, so another preview can be stopped first. </summary>
		public event EventHandler PlayStarted;

		public SoundSelector()
		{
			InitializeComponent();
		}

		/// <summary> Full path of the sound file </summary>
		public string SoundFile
		{
			get { return (string)GetValue(SoundFileProperty); }
			set { SetValue(SoundFileProperty, value); }
		}

		/// <summary>
		/// True when the file exists and starts with a wave header ("RIFF", size, "WAVE").
		/// </summary>
		public bool IsValidSoundFile()
		{
			try
			{
				using (FileStream file = File.OpenRead(SoundFile))
				{
					byte[] header = new byte[12];
					return file.Read(header, 0, 12) == 12 && Encoding.ASCII.GetString(header, 0, 4) == "RIFF" && Encoding.ASCII.GetString(header, 8, 4) == "WAVE";
				}
			}
			catch (Exception) { return false; }
		}

		public void StopSound()
		{
			if (_player != null)
			{
				_player.Stop();
				_player.Dispose();
				_player = null;
			}
		}

		private void OnPlay(object sender, RoutedEventArgs e)
		{
			StopSound();
			if (IsValidSoundFile())
			{
				if (PlayStarted != null) PlayStarted(this, EventArgs.Empty);
				try
				{
					_player = new SoundPlayer(SoundFile);
					_player.Play();
					return;
				}
				catch (InvalidOperationException) { StopSound(); }
			}
			if (MediaFailed != null) MediaFailed(this, EventArgs.Empty);
		}

		private void OnBrowse(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Filter = InfraTools.GetString("SoundFilter");
			dlg.FileName = SoundFile;
			if (dlg.ShowDialog(Window.GetWindow(this)) == true)
				SoundFile = dlg.FileName;
		}
	}
}
