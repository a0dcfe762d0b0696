using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ControlCenter
{
	/// <summary>
	/// Helpers shared by the program and its page modules: localized strings, policies and local
	/// settings in the registry, error display, elevation state and a few tree and data helpers.
	/// </summary>
	public static class InfraTools
	{
		#region STRINGS

		/// <summary>
		/// The merged string tables of every loaded assembly.
		/// </summary>
		static ConcurrentDictionary<string, string> _strings = new ConcurrentDictionary<string, string>();

		static List<PageCache.AssemblySource> _stringSources = new List<PageCache.AssemblySource>();
		static HashSet<PageCache.AssemblySource> _triedSources = new HashSet<PageCache.AssemblySource>();
		static bool _ownStringsTried;

		/// <summary>
		/// The module sources whose tables GetString loads on a miss.
		/// </summary>
		public static List<PageCache.AssemblySource> StringSources
		{
			get { return _stringSources; }
			set { lock(_triedSources) _stringSources = value != null ? value : new List<PageCache.AssemblySource>(); }
		}

		/// <summary>
		/// Merges the assembly's "Strings.txt" resource: lines "Key=Text", lines starting with '#'
		/// are comments and "\n" in a text is a line break. An assembly without a table adds nothing.
		/// </summary>
		public static void LoadStringsFromAssembly(Assembly asm)
		{
			Stream stream = asm.GetManifestResourceStream("Strings.txt");
			if(stream == null)
				return;

			using(StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
			{
				string line;
				while((line = reader.ReadLine()) != null)
				{
					int eq = line.IndexOf('=');
					if(line.StartsWith("#") || eq <= 0)
						continue;
					_strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
				}
			}
		}

		/// <summary>
		/// On a miss this assembly's own table and every module source not yet loaded load their
		/// tables, once; an unknown key comes back as itself.
		/// </summary>
		public static string GetString(string key)
		{
			string text;
			if(_strings.TryGetValue(key, out text))
				return text;

			lock(_triedSources)
			{
				if(!_ownStringsTried)
					LoadStringsFromAssembly(typeof(InfraTools).Assembly);
				_ownStringsTried = true;
				foreach(PageCache.AssemblySource source in _stringSources)
				{
					if(source.IsLoaded || !_triedSources.Add(source))
						continue;
					try
					{
						source.LoadStrings();
					}
					catch(Exception)
					{
					}
				}
			}

			return _strings.TryGetValue(key, out text) ? text : key;
		}

		#endregion

		#region POLICIES AND LOCAL SETTINGS

		internal const string PolicyKey = @"SOFTWARE\Policies\ControlCenter";
		const string LocalKey = @"SOFTWARE\ControlCenter";

		/// <summary>
		/// A machine policy; the default when it is absent or does not convert to T.
		/// </summary>
		public static T GetPolicy<T>(string name, T defaultValue)
		{
			return ReadValue(Registry.LocalMachine, PolicyKey, name, defaultValue);
		}

		/// <summary>
		/// A user policy, else the machine policy of the same name.
		/// </summary>
		public static T GetUserPolicy<T>(string name, T defaultValue)
		{
			return ReadValue(Registry.CurrentUser, PolicyKey, name, GetPolicy(name, defaultValue));
		}

		/// <summary>
		/// The user policies read this way allow a feature unless set to 0.
		/// </summary>
		public static int GetUserPolicy(string name)
		{
			return GetUserPolicy<int>(name, 1);
		}

		public static T GetLocalPolicy<T>(string name, T defaultValue)
		{
			return ReadValue(Registry.CurrentUser, LocalKey, name, defaultValue);
		}

		/// <summary>
		/// Int values are stored as DWORD, every other value as its text.
		/// </summary>
		public static void SetLocalPolicy<T>(string name, T value)
		{
			using(RegistryKey key = Registry.CurrentUser.CreateSubKey(LocalKey))
				key.SetValue(name, value);
		}

		internal static T ReadValue<T>(RegistryKey root, string path, string name, T defaultValue)
		{
			try
			{
				using(RegistryKey key = root.OpenSubKey(path))
				{
					object value = key != null ? key.GetValue(name) : null;
					if(value != null)
						return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
				}
			}
			catch(Exception)
			{
			}
			return defaultValue;
		}

		#endregion

		#region ELEVATION

		public static bool IsAdministrator
		{
			get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
		}

		/// <summary>
		/// True when this process is not administrator and UAC can raise it (Vista and later, UAC on).
		/// </summary>
		public static bool IsElevationPossible
		{
			get
			{
				if(Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6 || IsAdministrator)
					return false;
				return Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1) ?? 1) != 0;
			}
		}

		#endregion

		#region ERRORS

		/// <summary>
		/// Shows the exception chain in a modal window hosting the Error control.
		/// </summary>
		public static void ShowError(Window owner, Exception ex)
		{
			Window window = new Window();
			window.Title = GetString("Caption");
			window.SizeToContent = SizeToContent.WidthAndHeight;
			window.ResizeMode = ResizeMode.NoResize;
			window.ShowInTaskbar = owner == null;
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			// An owner that is not shown yet cannot own a window.
			if(owner != null && owner.IsVisible)
			{
				window.Owner = owner;
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}

			Error error = new Error();
			error.Icon = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Error.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			error.DetailsName = GetString("ErrorDetails");
			error.Exception = ex;

			Button ok = new Button();
			ok.Content = GetString("OK");
			ok.IsDefault = true;
			ok.IsCancel = true; // closes the dialog
			ok.MinWidth = 75;
			ok.Margin = new Thickness(8);
			ok.HorizontalAlignment = HorizontalAlignment.Right;

			DockPanel panel = new DockPanel();
			DockPanel.SetDock(ok, Dock.Bottom);
			panel.Children.Add(ok);
			panel.Children.Add(error);
			window.Content = panel;

			window.ShowDialog();
		}

		/// <summary>
		/// True when an exception of the chain carries the code as its "ERRCODE" (a UInt32).
		/// </summary>
		public static bool HasCode(Exception ex, uint code)
		{
			for(; ex != null; ex = ex.InnerException)
			{
				object errCode = ex.Data["ERRCODE"];
				if(errCode is uint && (uint)errCode == code)
					return true;
			}
			return false;
		}

		public static void ReportDebug(string text)
		{
			Debug.WriteLine(text);
		}

		#endregion

		#region WINDOWS AND TREES

		/// <summary>
		/// A borderless window is moved by dragging any part that does not hold the mouse itself.
		/// The move starts once the mouse moves, so a click still reaches the element under it.
		/// </summary>
		public static void PrepareForDragging(Window window)
		{
			window.MouseMove += delegate(object sender, MouseEventArgs e)
			{
				if(e.LeftButton == MouseButtonState.Pressed && Mouse.Captured == null)
					window.DragMove();
			};
		}

		/// <summary>
		/// The first element of type T named name below root, or null.
		/// </summary>
		public static T FindChildControl<T>(DependencyObject root, string name) where T : FrameworkElement
		{
			if(root == null)
				return null;

			for(int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(root, i);
				T result = child as T;
				if(result == null || result.Name != name)
					result = FindChildControl<T>(child, name);
				if(result != null)
					return result;
			}
			return null;
		}

		/// <summary>
		/// The element itself or its nearest visual ancestor of type T, or null.
		/// </summary>
		public static T FindParentElement<T>(FrameworkElement element) where T : FrameworkElement
		{
			DependencyObject current = element;
			while(current != null && !(current is T))
				current = VisualTreeHelper.GetParent(current);
			return current as T;
		}

		/// <summary>
		/// The height of the grid's fixed (absolute) rows, leaving out the given row.
		/// </summary>
		public static double GetFixedGridHeight(Grid grid, int row)
		{
			double height = 0;
			for(int i = 0; i < grid.RowDefinitions.Count; i++)
				if(i != row && grid.RowDefinitions[i].Height.IsAbsolute)
					height += grid.RowDefinitions[i].Height.Value;
			return height;
		}

		#endregion

		#region FILES AND WEB

		/// <summary>
		/// The copy of fileName for the UI culture beside the program: in the folder of the culture
		/// name, then of its language, then the program folder itself. When none exists, the path in
		/// the program folder is returned all the same, and opening it fails.
		/// </summary>
		public static string GetAvailableLocale(string fileName)
		{
			string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

			string[] candidates =
			{
				Path.Combine(Path.Combine(dir, culture.Name), fileName),
				Path.Combine(Path.Combine(dir, culture.TwoLetterISOLanguageName), fileName),
				Path.Combine(dir, fileName)
			};
			foreach(string candidate in candidates)
				if(File.Exists(candidate))
					return candidate;

			return candidates[2];
		}

		/// <summary>
		/// Downloads the site's favicon.ico; null when that fails. The image is frozen, so it can be
		/// used on any thread.
		/// </summary>
		public static BitmapImage GetFavIcon(string url)
		{
			try
			{
				string iconUrl = new Uri(url).GetLeftPart(UriPartial.Authority) + "/favicon.ico";
				byte[] data;
				using(WebClient client = new WebClient())
					data = client.DownloadData(iconUrl);

				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = new MemoryStream(data);
				image.EndInit();
				image.Freeze();
				return image;
			}
			catch(Exception)
			{
				return null;
			}
		}

		#endregion

		#region USERS

		/// <summary>
		/// Asks the user for a fingerprint while a wait window keeps the UI alive; true when it
		/// matches. A device error is shown and counts as not verified.
		/// </summary>
		public static bool VerifyUser(QlClr.UserId userId)
		{
			QlClr.User user = IdentifyUser(userId);
			if(user == null)
				return false;
			user.Dispose();
			return true;
		}

		/// <summary>
		/// As VerifyUser; the user verified, or null.
		/// </summary>
		public static QlClr.User IdentifyUser(QlClr.UserId userId)
		{
			QlClr.User user = null;
			try
			{
				WaitWindow.WaitFor(delegate(object sender, DoWorkEventArgs e)
				{
					user = userId.Verify();
				}, null);
			}
			catch(Exception ex)
			{
				ShowError(Application.Current.MainWindow, ex);
			}
			return user;
		}

		#endregion

		#region DATA

		/// <summary>
		/// Cuts text longer than max to max characters, the last three being "..." when asked.
		/// </summary>
		public static string LimitString(string text, int max, bool ellipsis)
		{
			if(text == null || text.Length <= max)
				return text;
			return ellipsis ? text.Substring(0, max - 3) + "..." : text.Substring(0, max);
		}

		public static bool IsByteArrayEqual(byte[] a, byte[] b)
		{
			if(a == null || b == null)
				return a == b;
			if(a.Length != b.Length)
				return false;
			for(int i = 0; i < a.Length; i++)
				if(a[i] != b[i])
					return false;
			return true;
		}

		#endregion
	}
}
