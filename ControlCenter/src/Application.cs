/*
 * Hosts the WPF application. The constructor wires a last-chance error handler, initializes the
 * unmanaged layer and sets the thread cultures from its language id. OnStartup reads command-line
 * switches and optional .ulc license files, then uses a named mutex per mode to allow one instance
 * per mode; when the mutex already exists and /restart was not given, it activates the existing
 * instance and shuts down. The splash screen opens only for a plain start, and OnExit restores
 * background-selection settings and stops page preloading. Restart launches a new copy with
 * /restart and then shuts this one down.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic;

using QlClr;

namespace ControlCenter
{
	public partial class App : Application
	{
		public App()
		{
			// Routes exceptions left unhandled on the UI dispatcher to the error dialog instead of
			// letting them end the process.
			DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

			// Called first; the culture lines below read the language id through the same class.
			UnmanagedUtils.InfraInitialize();

			// The UI culture (resource lookup) and the formatting culture both follow the same
			// language id.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(UnmanagedUtils.InfraGetLangId());
			Thread.CurrentThread.CurrentCulture = new CultureInfo(UnmanagedUtils.InfraGetLangId());

			// Lowers the default frame rate of every animation timeline in the app to 20 frames
			// per second.
			Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata(20));
		}

		/// <summary>
		/// Marks the exception handled so the app keeps running; if showing the error itself
		/// throws, that exception is swallowed and Handled stays false, so WPF's default handling
		/// applies.
		/// </summary>
		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			try {
				InfraTools.ShowError(null, e.Exception);
				e.Handled = true;
			} catch(Exception) {}
		}

		/// <summary>
		/// Shows at most one splash screen. It returns early if one is already open or if the
		/// DoNotShowSplash policy equals 1. The image is looked up as splash.png in the current
		/// skin folder first, then in Themes\generic next to the executable; if neither exists,
		/// nothing is shown. Any exception is swallowed so a splash failure does not stop startup.
		/// </summary>
		public static void OpenSplashScreen()
		{
			try {
				if(_splashScreen != null)
					return;

				if(InfraTools.GetPolicy<int>("DoNotShowSplash", 0) == 1)
					return;

				string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

				string dir = Skin.GetSkinPath();
				if(File.Exists(dir + "\\splash.png")) // first the common place...
					_splashScreen = new Splash(dir);
				else {
					dir = exeDir + "\\Themes\\generic"; // then "generic"
					if(File.Exists(dir + "\\splash.png"))
						_splashScreen = new Splash(dir);
				}
			} catch(Exception) {}
		}

		/// <summary>
		/// Does nothing when no splash is open; clearing the field lets OpenSplashScreen show a new
		/// one later.
		/// </summary>
		public static void CloseSplashScreen()
		{
			if(_splashScreen != null) {
				_splashScreen.Close();
				_splashScreen = null;
			}
		}

		/// <summary>
		/// The new process gets /restart, so its OnStartup continues even while this instance's
		/// mutex still exists; Shutdown then ends this instance after the new one has been
		/// launched.
		/// </summary>
		public void Restart()
		{
			// Drops this instance's reference to the single-instance mutex before the new copy
			// starts.
			_mutex = null;

			Process appProcess = new Process();
			appProcess.StartInfo.FileName = Assembly.GetExecutingAssembly().GetLoadedModules()[0].FullyQualifiedName;
			appProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(appProcess.StartInfo.FileName);
			appProcess.StartInfo.Arguments = "/restart";
			appProcess.Start();

			Shutdown();
		}

		/// <summary>
		/// Read-only views of the switches parsed in OnStartup; all are false until OnStartup has
		/// run.
		/// </summary>
		public bool IsTutorial { get { return _tutorial; } }
		public bool IsStartup { get { return _startup; } }
		public bool IsRestart { get { return _restart; } }
		public bool IsPreload { get { return _preload; } }
		public bool IsUpdate { get { return _update; } }
		/// <summary>
		/// Set only when a .ulc file was passed while the license screen is to be shown, so that
		/// screen can pick the file up; otherwise null.
		/// </summary>
		public string LicensePath { get { return _licensePath; } }

		bool _tutorial = false;
		bool _startup = false;
		bool _restart = false;
		bool _preload = false;
		bool _update = false;
		/// <summary>
		/// True when a .ulc argument was verified and saved during this startup; used only to ask
		/// the user to restart when another instance is already running.
		/// </summary>
		bool _licenseValidated = false;
		string _licensePath;

		// overriden...

		protected override void OnStartup(StartupEventArgs e)
		{
			Properties["myArg"] = e.Args; // can be accessed from the startup uri: XAML or C# page... any time...

			// Each argument is compared exactly and case-sensitively with the five switches;
			// anything else is treated as a possible license file path.
			foreach(string arg in e.Args) {
				if(arg == "/tutorial")
					_tutorial = true;
				else if(arg == "/startup")
					_startup = true;
				else if(arg == "/restart")
					_restart = true;
				else if(arg == "/preload")
					_preload = true;
				else if(arg == "/update")
					_update = true;
				else {
					try {
						CultureInfo cultureInfo = new CultureInfo(UnmanagedUtils.InfraGetLangId());
						// Case-insensitive suffix test, so "KEY.ULC" qualifies; other unknown
						// arguments are ignored.
						if(arg.EndsWith(".ulc", true, cultureInfo)) {
							// Makes the executable's folder the current directory before the
							// license code runs, so relative paths resolve from there.
							Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

							BioFrame bf = BioFrame.GetBioFrame();
							// When the license screen is not going to be shown, the file is
							// verified right away, with strings loaded first because
							// ValidateLicense shows localized messages; otherwise the path is kept
							// for that screen.
							if(!bf.ShowLicense) {
								InfraTools.LoadStringsFromAssembly(Assembly.GetExecutingAssembly());

								if(ValidateLicense(arg)) {
									_licenseValidated = true;
								}
							}
							else {
								_licensePath = arg;
							}
						}
					} catch(Exception ex) {
						InfraTools.ShowError(null, ex);
					}
				}
			}

			// open the mutex...
			bool created = true;
			string mutexName;
			// Each mode uses its own name, so a tutorial, preload or update instance can run next
			// to a normal instance but not next to another of the same mode; the Local\ prefix
			// scopes the name to the current session.
			if(_tutorial)
				mutexName = "Local\\PSQL583Tutor";
			else if(_preload)
				mutexName = "Local\\PSQL583Preload";
			else if(_update)
				mutexName = "Local\\PSQL583Update";
			else
				mutexName = "Local\\PSQL583";


			// created is false when another process in this session already holds a mutex with
			// this name.
			_mutex = new Mutex(false, mutexName, out created);

			// A /restart instance skips this check because the instance that launched it may still
			// hold the mutex.
			if(!created && !_restart) {
				if(_licenseValidated) {
					MessageBox.Show(InfraTools.GetString("RestartLicense"), InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				// Always true inside this branch; replaces the arguments seen by the startup page
				// with /terminate.
				if(!created) {
					string[] terminate = new string[] { "/terminate" };
					Properties["myArg"] = terminate;
					_preload = true; // after that above "terminate" this branch cannot be inactive...
				}

				// activate the prior application...
				Process myProcess = Process.GetCurrentProcess(); // myself
				// Activates only processes with the same executable name in the same session,
				// other than this one: for a normal start those with a main window title, for a
				// tutorial start those without one. AppActivate failures are ignored.
				Process[] processes = Process.GetProcessesByName(myProcess.ProcessName);
				for(int cnt = 0; cnt < processes.Length; cnt++) {
					Process process = processes[cnt];

					if(process.SessionId == myProcess.SessionId
							&& process.Id != myProcess.Id
							&& (!_tutorial && process.MainWindowTitle.Length != 0
							|| _tutorial && process.MainWindowTitle.Length == 0)) // need to do this with the prior app instance...

					{
						try {
							Interaction.AppActivate(process.Id);
						} catch(Exception) {}
					}
				}

				// Ends this duplicate instance; base.OnStartup is not called on this path.
				Shutdown();
			}
			else {
				// The splash is shown only for a plain start with none of /preload, /tutorial,
				// /update or /startup.
				if(!_preload && !_tutorial && !_update && !_startup)
					OpenSplashScreen();

				base.OnStartup(e);
			}
		}

		/// <summary>
		/// Returns true only when the file was read, verified and saved and the success message was
		/// shown. A failed verification shows an error message and returns false, and any
		/// exception, such as a missing or unreadable file, is reported through ShowError and also
		/// gives false.
		/// </summary>
		public bool ValidateLicense(string licensePath)
		{
			try {
				byte[] lic = File.ReadAllBytes(licensePath);

				LicenseData licierna = new LicenseData();
				BioFrame bioFrame = BioFrame.GetBioFrame();

				if(bioFrame.VerifyLicense(lic, licierna)) {

					// Only a verified license is persisted.
					bioFrame.SaveLicense(lic);

					MessageBox.Show(InfraTools.GetString("ValidLicense"), InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					return true;
				}
				else {
					MessageBox.Show(InfraTools.GetString("InvalidLicense"), InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			} catch(Exception ex) {
				InfraTools.ShowError(null, ex);
			}
			return false;
		}

		protected override void OnExit(ExitEventArgs e)
		{
			BioFrame bf = BioFrame.GetBioFrame();

			bf.SetValue("AutoSelect", (uint)1); // return to automatic backround selection...
			// Both values are written whenever OnExit runs, whichever mode this instance started
			// in.
			bf.SetValue("UnitId", (uint)0);

			// Stops any background page preloading before WPF completes the exit.
			PageCache.AbortPreload();

			base.OnExit(e);
		}

		/// <summary>
		/// Held in a field so the named mutex stays open for as long as this instance runs; other
		/// instances detect it through created being false.
		/// </summary>
		Mutex _mutex;

		/// <summary>
		/// Static so the open and close helpers share the one splash window across calls.
		/// </summary>
		private static Splash _splashScreen;
	}
}
