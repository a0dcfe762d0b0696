using System.IO;

namespace ControlCenter
{
	/// <summary>
	/// The start-up splash: the folder's splash.png, shown at once until Close.
	/// </summary>
	public class Splash
	{
		DraraRix.SplashScreen _screen = new DraraRix.SplashScreen();

		public Splash(string dir)
		{
			_screen.Open(Path.Combine(dir, "splash.png"));
		}

		public void Close()
		{
			_screen.Close();
		}
	}
}
