using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using QlClr;

namespace ControlCenter
{
	/// <summary>
	/// The view-model every page is handed: navigation between the pages of the page cache, the
	/// current and identified user, the licence state and the settings.
	/// </summary>
	/// <remarks>
	/// No field holds a PresentationCore or PresentationFramework type, so the class also loads
	/// where only WindowsBase is present.
	/// </remarks>
	public class DataSource : INotifyPropertyChanged
	{
		#region VARIABLES

		PageCache _pageCache;
		BioFrame _bioFrame;
		SettingsStorage _settings;

		IPage _currentPage, _lastPage;
		List<IPage> _navigatorList;
		bool _isSinglePage, _queryingBackPage;
		string _links, _instructions;
		IList _presenters;		// ObservableCollection<UIElement>
		IList _siblings;		// ObservableCollection<IPage>

		UserId _currentUserId;
		User _identifiedUser;
		SecureString _windowsPassword;
		bool _isUserPrepared, _isUserUsingBackupPassword;
		bool _isValidLicense, _isFullVersion, _isProductRegistered;
		bool _forceEnrollment, _isPreloadMode, _isAutomaticUpdateCheckMode;
		Event _bioEvent;

		Size _viewSize;
		Delegate _viewSizeChanged;	// SizeChangedEventHandler

		#endregion

		#region CONSTRUCTION

		/// <summary>
		/// The first argument names the program that hosts the pages; it is not used further.
		/// Without sources the pages are loaded when they are first asked for.
		/// </summary>
		public DataSource( string applicationId, List<PageCache.AssemblySource> sources )
		{
			_bioFrame = BioFrame.GetBioFrame();
			_settings = new SettingsStorage();
			_navigatorList = new List<IPage>();
			_currentUserId = _bioFrame.CurrentUser;
			_isValidLicense = _bioFrame.IsLicenseValid;
			_isFullVersion = _isValidLicense;
			_bioFrame.OnBioEvent += OnBioEvent;

			_pageCache = new PageCache( sources, Dispatcher.CurrentDispatcher, this );
		}

		#endregion

		#region EVENTS

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged( PropertyChangedEventArgs e )
		{
			if ( PropertyChanged != null )
				PropertyChanged( this, e );
		}

		void OnPropertyChanged( params string[] names )
		{
			foreach ( string name in names )
				OnPropertyChanged( new PropertyChangedEventArgs( name ) );
		}

		#endregion

		#region PAGES

		public PageCache GetPageCache()
		{
			return _pageCache;
		}

		/// <summary>
		/// Returns null for a page no module holds, and for a hidden or unavailable page, so a
		/// page can be tested for with a null check.
		/// </summary>
		public IPage GetPage( string pageId )
		{
			PageCache.PageRecord record = PageCache.CreateRecord( pageId );

			if ( record == null )
				return null;

			try
			{
				if ( !PageCache.GetAssemblySource( record.KnownAssembly, null ).EnumeratePages( false ).ContainsKey( pageId ) )
					return null;
			}
			catch ( Exception )
			{
				// the module is not installed
				return null;
			}

			return _pageCache.GetProxyPage( pageId );
		}

		public IPage GetPageNoProxy( string pageId )
		{
			return ProxyPage.NoProxy( GetPage( pageId ) );
		}

		public IPage StartPage { get { return GetPage( "StartPage" ); } }

		/// <summary>
		/// The old page is asked first and may veto the change or name another target; the new
		/// page may refuse to be shown. A null target leaves the current page, and setting the
		/// current page again activates it again.
		/// </summary>
		public IPage CurrentPage
		{
			get { return _currentPage; }
			set
			{
				if ( value == null )
					return;

				IPage lastPage = _currentPage;

				if ( lastPage != null && IsSamePage( lastPage, value ) )
				{
					lastPage.OnActivated( lastPage );
					OnPropertyChanged( "CurrentPage" );
					return;
				}

				if ( lastPage != null )
				{
					object target = value;

					if ( !lastPage.IsChangePossible( ref target ) )
						return;

					if ( target is IPage )
						value = (IPage)target;
				}

				if ( !value.WillActivate() || !IsVerifiedFor( value ) )
					return;

				// The navigator holds the path to the current page: going to a page on the path
				// cuts the path after it, any other page is appended.
				int index = IndexOfPage( _navigatorList, value );
				if ( index >= 0 )
					_navigatorList.RemoveRange( index + 1, _navigatorList.Count - index - 1 );
				else
					_navigatorList.Add( value );

				_lastPage = lastPage;
				_currentPage = value;

				value.OnActivated( lastPage );

				OnPropertyChanged( "CurrentPage", "LastPage", "NavigatorList" );
			}
		}

		public IPage LastPage
		{
			get { return _lastPage; }
			set { _lastPage = value; OnPropertyChanged( "LastPage" ); }
		}

		public List<IPage> NavigatorList
		{
			get { return _navigatorList; }
			set { _navigatorList = value ?? new List<IPage>(); OnPropertyChanged( "NavigatorList" ); }
		}

		/// <summary>
		/// Keeps the user on the current page: no back, switch or navigator moves.
		/// </summary>
		public bool IsSinglePage
		{
			get { return _isSinglePage; }
			set { _isSinglePage = value; OnPropertyChanged( "IsSinglePage" ); }
		}

		/// <summary>
		/// True while the back command changes the page.
		/// </summary>
		public bool QueryingBackPage { get { return _queryingBackPage; } }

		public string Links
		{
			get { return _links; }
			set { _links = value; OnPropertyChanged( "Links" ); }
		}

		public string Instructions
		{
			get { return _instructions; }
			set { _instructions = value; OnPropertyChanged( "Instructions" ); }
		}

		/// <summary>
		/// The top tiles of the simple view.
		/// </summary>
		public ObservableCollection<UIElement> Presenters
		{
			get { return (ObservableCollection<UIElement>)_presenters; }
			set { _presenters = value; OnPropertyChanged( "Presenters" ); }
		}

		/// <summary>
		/// The pages the switch command moves between.
		/// </summary>
		public ObservableCollection<IPage> Siblings
		{
			get { return (ObservableCollection<IPage>)_siblings; }
			set { _siblings = value; OnPropertyChanged( "Siblings" ); }
		}

		public bool SimpleView { get { return InfraTools.GetPolicy( "SimpleView", 0 ) == 1; } }

		/// <summary>
		/// The preloader holds back its no-sensor pages while the current page uses the sensor.
		/// </summary>
		public bool IsCurrentPageUsingSensor
		{
			get
			{
				IPage page = _currentPage;
				return page != null && page.GetId() == "HandsPage";
			}
		}

		/// <summary>
		/// The user is busy on the current page, so the preloader waits a little.
		/// </summary>
		public void NotifyUserActivity()
		{
			_pageCache.PausePreload( TimeSpan.FromSeconds( 3 ) );
		}

		static bool IsSamePage( IPage a, IPage b )
		{
			return a == b || ( a.GetId() == b.GetId() && ProxyPage.NoProxy( a ) == ProxyPage.NoProxy( b ) );
		}

		static int IndexOfPage( IList<IPage> pages, IPage page )
		{
			for ( int i = 0; i < pages.Count; i++ )
				if ( pages[i] != null && IsSamePage( pages[i], page ) )
					return i;
			return -1;
		}

		/// <summary>
		/// The page before the current one on the navigator's path, or null.
		/// </summary>
		IPage GetBackPage()
		{
			for ( int i = _navigatorList.Count - 1; i >= 0; i-- )
				if ( _navigatorList[i] != null && ( _currentPage == null || !IsSamePage( _navigatorList[i], _currentPage ) ) )
					return _navigatorList[i];
			return null;
		}

		public void OnBackPage( object sender, ExecutedRoutedEventArgs e )
		{
			IPage back = GetBackPage();

			if ( back == null )
				return;

			_queryingBackPage = true;
			try
			{
				CurrentPage = back;
			}
			finally
			{
				_queryingBackPage = false;
			}
		}

		public void CanBackPage( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = !_isSinglePage && GetBackPage() != null;
		}

		/// <summary>
		/// Goes to the sibling whose index is the command parameter, or else to the sibling after
		/// the current page.
		/// </summary>
		public void OnSwitchPage( object sender, ExecutedRoutedEventArgs e )
		{
			ObservableCollection<IPage> siblings = Siblings;

			if ( siblings == null || siblings.Count == 0 )
				return;

			int index;
			if ( e.Parameter != null )
				index = Convert.ToInt32( e.Parameter );
			else
				index = ( IndexOfPage( siblings, _currentPage ) + 1 ) % siblings.Count;

			if ( index >= 0 && index < siblings.Count )
				CurrentPage = siblings[index];
		}

		public void CanSwitchPage( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = !_isSinglePage && Siblings != null && Siblings.Count > 1;
		}

		/// <summary>
		/// A click on the navigator's entry with the given index.
		/// </summary>
		public void NavigatorActivated( object sender, RoutedPropertyChangedEventArgs<byte> e )
		{
			if ( !_isSinglePage && e.NewValue < _navigatorList.Count )
				CurrentPage = _navigatorList[e.NewValue];
		}

		public bool ForceEnrollment
		{
			get { return _forceEnrollment; }
			set { _forceEnrollment = value; OnPropertyChanged( "ForceEnrollment" ); }
		}

		public bool IsPreloadMode
		{
			get { return _isPreloadMode; }
			set { _isPreloadMode = value; OnPropertyChanged( "IsPreloadMode" ); }
		}

		public bool IsAutomaticUpdateCheckMode
		{
			get { return _isAutomaticUpdateCheckMode; }
			set { _isAutomaticUpdateCheckMode = value; OnPropertyChanged( "IsAutomaticUpdateCheckMode" ); }
		}

		#endregion

		#region VIEW

		public Size ViewSize
		{
			get { return _viewSize; }
			set { _viewSize = value; OnPropertyChanged( "ViewSize" ); }
		}

		public event SizeChangedEventHandler ViewSizeChanged
		{
			add { _viewSizeChanged = Delegate.Combine( _viewSizeChanged, value ); }
			remove { _viewSizeChanged = Delegate.Remove( _viewSizeChanged, value ); }
		}

		public void OnViewSizeChanged( SizeChangedEventArgs e )
		{
			SizeChangedEventHandler handler = _viewSizeChanged as SizeChangedEventHandler;
			if ( handler != null )
				handler( this, e );
		}

		/// <summary>
		/// The main window binds its maximize and restore buttons to this.
		/// </summary>
		public bool IsMainWindowMaximized
		{
			get { return Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.WindowState == WindowState.Maximized; }
		}

		#endregion

		#region USER

		public BioFrame BioFrame { get { return _bioFrame; } }

		public SettingsStorage Settings { get { return _settings; } }

		public void Elevate()
		{
			_settings.Elevate();
		}

		/// <summary>
		/// The account the pages work on; at the start the account of this session.
		/// </summary>
		public UserId CurrentUserId
		{
			get { return _currentUserId; }
			set
			{
				// Another account: what was known of the one identified no longer applies.
				if ( _identifiedUser != null && _identifiedUser.UserIdentity != value )
				{
					IdentifiedUser = null;
					IsUserPrepared = false;
					WindowsPassword = null;
				}
				_currentUserId = value;
				OnPropertyChanged( "CurrentUserId", "UserName", "FriendlyName", "IsUserEnrolled" );
			}
		}

		/// <summary>
		/// The user verified by finger or password, or null.
		/// </summary>
		public User IdentifiedUser
		{
			get { return _identifiedUser; }
			set
			{
				_identifiedUser = value;
				_isUserUsingBackupPassword = value != null && !string.IsNullOrEmpty( value.BackupPassword );
				OnPropertyChanged( "IdentifiedUser", "IsUserVerified", "IsUserUsingBackupPassword" );
			}
		}

		/// <summary>
		/// Comes from the record of the current account; assigning it refreshes what depends on
		/// it.
		/// </summary>
		public bool IsUserEnrolled
		{
			get { return _currentUserId != null && _currentUserId.IsEnrolled; }
			set { OnPropertyChanged( "IsUserEnrolled" ); }
		}

		public bool IsUserVerified { get { return _identifiedUser != null; } }

		/// <summary>
		/// A page that needs a verified user is shown once someone is verified: with nobody
		/// verified, the enrolled current account is asked for a finger.
		/// </summary>
		bool IsVerifiedFor( IPage page )
		{
			if ( _identifiedUser != null || !ProxyPage.NoProxy( page ).NeedsUserVerified() )
				return true;
			if ( IsUserEnrolled )
				IdentifiedUser = InfraTools.IdentifyUser( _currentUserId );
			return _identifiedUser != null;
		}

		/// <summary>
		/// The Windows password of a user about to enrol is known.
		/// </summary>
		public bool IsUserPrepared
		{
			get { return _isUserPrepared; }
			set { _isUserPrepared = value; OnPropertyChanged( "IsUserPrepared" ); }
		}

		public bool IsUserUsingBackupPassword
		{
			get { return _isUserUsingBackupPassword; }
			set { _isUserUsingBackupPassword = value; OnPropertyChanged( "IsUserUsingBackupPassword" ); }
		}

		public SecureString WindowsPassword
		{
			get { return _windowsPassword; }
			set { _windowsPassword = value; OnPropertyChanged( "WindowsPassword" ); }
		}

		/// <summary>
		/// "user" for an account of this machine, else "DOMAIN\user", as TUsers.FullName.
		/// </summary>
		public string UserName
		{
			get
			{
				if ( _currentUserId == null )
					return "";
				if ( string.Equals( _currentUserId.DomainName, Environment.MachineName, StringComparison.InvariantCultureIgnoreCase ) )
					return _currentUserId.UserName;
				return _currentUserId.DomainName + "\\" + _currentUserId.UserName;
			}
		}

		/// <summary>
		/// The full name of the account, or "" when it has none or cannot be read.
		/// </summary>
		public string FriendlyName
		{
			get
			{
				try
				{
					using ( System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry( "WinNT://" + _currentUserId.DomainName + "/" + _currentUserId.UserName + ",user" ) )
						return de.Properties["FullName"].Value as string ?? "";
				}
				catch ( Exception )
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Keeps the Windows password stored for the identified user equal to the one the user
		/// typed (null: the one kept in WindowsPassword).
		/// </summary>
		public void CheckWindowsPassword( string password )
		{
			if ( _identifiedUser == null )
				return;

			if ( password == null )
			{
				if ( _windowsPassword == null )
					return;

				IntPtr bstr = Marshal.SecureStringToBSTR( _windowsPassword );
				try
				{
					password = Marshal.PtrToStringBSTR( bstr );
				}
				finally
				{
					Marshal.ZeroFreeBSTR( bstr );
				}
			}

			if ( _identifiedUser.WindowsPassword != password )
				_identifiedUser.WindowsPassword = password;
		}

		/// <summary>
		/// A user verification by finger needs enrolled fingers.
		/// </summary>
		public bool CheckEnrolledFingers()
		{
			return _identifiedUser != null && _identifiedUser.EnrolledFingers.Count > 0;
		}

		/// <summary>
		/// The last notification of the sensor, for the feedback display. It may come on any
		/// thread.
		/// </summary>
		public Event BioEvent { get { return _bioEvent; } }

		void OnBioEvent( Event e )
		{
			_bioEvent = e;
			OnPropertyChanged( "BioEvent" );
		}

		#endregion

		#region PRE-BOOT

		/// <summary>
		/// The sensor has its pre-boot (TBX) part, so pre-boot fingers are shown.
		/// </summary>
		public bool IsTBXVisible { get { return _bioFrame.IsTBXPresent; } }

		/// <summary>
		/// The frame's pre-boot authentication switch; the unlicensed version turns it off.
		/// </summary>
		public bool IsTBXEnabled
		{
			get { return _bioFrame.IsTBXEnabled; }
			set { _bioFrame.IsTBXEnabled = value; OnPropertyChanged( "IsTBXEnabled" ); }
		}

		/// <summary>
		/// Power-on authentication runs on the pre-boot part.
		/// </summary>
		public bool IsPOAVisible { get { return IsTBXVisible; } }

		/// <summary>
		/// The frame's power-on authentication switch; the unlicensed version turns it off.
		/// Switching it on shows the notice on it, until the user asks not to see it again.
		/// </summary>
		public bool IsPOAEnabled
		{
			get { return _bioFrame.IsPOAEnabled; }
			set
			{
				_bioFrame.IsPOAEnabled = value;
				OnPropertyChanged( "IsPOAEnabled" );
				if ( value )
					ShowPOAInfo();
			}
		}

		void ShowPOAInfo()
		{
			using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( POAInfo.SettingsKey ) )
				if ( key != null && 1.Equals( key.GetValue( "DoNotShowPOAInfo" ) ) )
					return;
			POAInfo info = new POAInfo();
			info.Owner = Application.Current.MainWindow;
			info.ShowDialog();
		}

		/// <summary>
		/// The BIOS has password slots the pre-boot logon can take over for the user.
		/// </summary>
		public bool IsTBXPassword
		{
			get { return IsTBXVisible && _bioFrame.TBXPasswordStatuses.Exists( s => s != TBXPasswordStatus.Unassigned ); }
		}

		/// <summary>
		/// No update check runs in this program (the Update page is absent), so the state stays
		/// "not checked".
		/// </summary>
		public NativeMethods.UPDATESTATE IsUpdateAvailable { get { return NativeMethods.UPDATESTATE.UpdateIsChecked; } }

		#endregion

		#region LICENCE

		public bool IsValidLicense
		{
			get { return _isValidLicense; }
			set { _isValidLicense = value; OnPropertyChanged( "IsValidLicense" ); }
		}

		public bool IsFullVersion
		{
			get { return _isFullVersion; }
			set { _isFullVersion = value; OnPropertyChanged( "IsFullVersion" ); }
		}

		public bool IsProductRegistered
		{
			get { return _isProductRegistered; }
			set { _isProductRegistered = value; OnPropertyChanged( "IsProductRegistered" ); }
		}

		public string ApplicationName { get { return InfraTools.GetString( "DefaultCaption" ); } }

		/// <summary>
		/// "pgloader" when the pages are shown by the page loader.
		/// </summary>
		public string ProcessName { get { return Process.GetCurrentProcess().ProcessName; } }

		#endregion

		#region EXPORT

		/// <summary>
		/// The "AllowImportExport" policy (default 1) lets users be exported and imported.
		/// </summary>
		public bool CanImportExport { get { return InfraTools.GetPolicy( "AllowImportExport", 1 ) == 1; } }

		/// <summary>
		/// Where the automatic backup of a user goes, and where the import of a user looks first.
		/// </summary>
		public string AutoExportPath
		{
			get { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), _currentUserId.UserName + ".vtp" ); }
		}

		public void CanExportUser( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = IsUserVerified && CanImportExport;
		}

		/// <summary>
		/// Saves the identified user, protected by a new password, to a file the user picks.
		/// </summary>
		public void OnExportUser( object sender, ExecutedRoutedEventArgs e )
		{
			System.Windows.Forms.SaveFileDialog fdlg = new System.Windows.Forms.SaveFileDialog();
			fdlg.InitialDirectory = Path.GetDirectoryName( AutoExportPath );
			fdlg.FileName = Path.GetFileName( AutoExportPath );
			fdlg.DefaultExt = ".vtp";
			fdlg.Filter = InfraTools.GetString( "Filter" );
			fdlg.ValidateNames = true;
			if ( fdlg.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return;

			PasswordDlg pwdDlg = new PasswordDlg( true );
			pwdDlg.Owner = Application.Current.MainWindow;
			pwdDlg.ShowDialog();
			if ( !pwdDlg.DialogResult.GetValueOrDefault() )
				return;

			try
			{
				byte[] data = null;
				string password = pwdDlg.Password;
				WaitWindow.WaitFor( delegate { data = _identifiedUser.Export( password ); }, null );
				File.WriteAllBytes( fdlg.FileName, data );
			}
			catch ( Exception ex )
			{
				InfraTools.ShowError( Application.Current.MainWindow, ex );
			}
		}

		/// <summary>
		/// A verified user with a backup password is backed up after each change.
		/// </summary>
		public bool CanAutoExportUser()
		{
			return IsUserVerified && _isUserUsingBackupPassword && CanImportExport;
		}

		public void CanAutoExportUser( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute = CanAutoExportUser();
		}

		/// <summary>
		/// Writes the identified user, protected by the backup password, to AutoExportPath. Also
		/// called with null arguments.
		/// </summary>
		public void OnAutoExportUser( object sender, ExecutedRoutedEventArgs e )
		{
			if ( !CanAutoExportUser() )
				return;

			try
			{
				// The user is asked before each backup until "do not show again" keeps the answer
				// as the AutoExport setting, which the Status page shows (missing: on).
				using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( POAInfo.SettingsKey ) )
				{
					object autoExport = key.GetValue( "AutoExport" );
					if ( autoExport == null )
					{
						ExportQuestion question = new ExportQuestion();
						question.Owner = Application.Current.MainWindow;
						bool export = question.ShowDialog() == true;
						if ( question.DoNotShow )
							key.SetValue( "AutoExport", export ? 1 : 0, RegistryValueKind.DWord );
						if ( !export )
							return;
					}
					else if ( !1.Equals( autoExport ) )
						return;
				}
				File.WriteAllBytes( AutoExportPath, _identifiedUser.Export( _identifiedUser.BackupPassword ) );
			}
			catch ( Exception ex )
			{
				InfraTools.ShowError( Application.Current != null ? Application.Current.MainWindow : null, ex );
			}
		}

		#endregion
	}
}
