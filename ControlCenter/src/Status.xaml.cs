/*
 * Shows a dashboard page that sums up the current user's security setup as pairs of text and LED
 * values, and lets the user set a backup password. Each state property reads the DataSource in
 * DataContext, or a registry value, each time it is read, so the view refreshes only when
 * OnPropertyChanged names that property. OnActivated rebuilds the navigation links and the
 * presenters of up to five other pages, then raises a change for each summary property. Typing in
 * the password box marks the page dirty, and IsChangePossible uses that flag to offer saving
 * through Apply before navigation leaves the page. Initialize must set the DataSource before any
 * activation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media.Effects;
using ControlCenter.Infrastructure.Tools;

namespace ControlCenter
{
	/// <summary>
	/// Interaction logic for Status.xaml
	/// </summary>
    public partial class Status : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
	{
        /// <summary>
        /// Set by a change in the first password box. Cleared on activation, after a successful
        /// Apply, or when the user discards the input in IsChangePossible.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Small presenters of other pages shown on the dashboard. OnActivated replaces the
        /// collection with a new one, so bindings see the change only through the Presenters
        /// notification.
        /// </summary>
        private ObservableCollection<UIElement> _presenters;

        /// <summary>
        /// Always true, so this page asks for a verified user; the TPM and EnrollmentType pages
        /// return false here.
        /// </summary>
        public bool NeedsUserVerified()
        {
            return true;
        }

        #region update properties
        /// <summary>
        /// Maps the update state to a localized label. Both "available" states show the same text,
        /// and a null DataContext or an unlisted state gives an empty string.
        /// </summary>
        public string UpdateState
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null)
                    switch (ds.IsUpdateAvailable)
                    {
                        case NativeMethods.UPDATESTATE.UpdateNotAvailable: return InfraTools.GetString("NoUpdate");
                        case NativeMethods.UPDATESTATE.UpdateAvailable: return InfraTools.GetString("Update");
                        case NativeMethods.UPDATESTATE.UpdateIsChecked: return InfraTools.GetString("NotChecked");
                        case NativeMethods.UPDATESTATE.UpdateAvailableIsChecked: return InfraTools.GetString("Update");
                    }
				return "";
            }
        }

        /// <summary>
        /// The LED is the enum's integer value, except that UpdateAvailableIsChecked is folded to
        /// 2. Without a DataSource it is also 2.
        /// </summary>
        public int UpdateLED
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null)
					if (ds.IsUpdateAvailable == NativeMethods.UPDATESTATE.UpdateAvailableIsChecked)
						return 2;
					else
						return (int)ds.IsUpdateAvailable;
                else
                    return 2;
            }
        }

        /// <summary>
        /// Shows the update row only when the Update page is registered and reports itself
        /// available.
        /// </summary>
        public Visibility IsUpdateVisible
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null)
                {
                    IPage p = ds.GetPage("Update");
					return p != null && p.IsAvailable() ? Visibility.Visible : Visibility.Collapsed;
                }
            	return Visibility.Collapsed;
            }
        }
        #endregion

        #region backup password properties
        /// <summary>
        /// Reads "Set" only when a DataSource exists and the user uses a backup password; Apply
        /// turns that flag on.
        /// </summary>
        public string BackupPasswordState
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null && ds.IsUserUsingBackupPassword)
                    return InfraTools.GetString("Set");
                else
                    return InfraTools.GetString("NotSet");
            }
        }

        /// <summary>
        /// LED 1 when a backup password is in use, otherwise 0, including when no DataSource is
        /// set.
        /// </summary>
        public int BackupPasswordLED
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null && ds.IsUserUsingBackupPassword)
                    return 1;
                else
                    return 0;
            }
        }
        #endregion		

		#region logon procedure properties
		/// <summary>
		/// Looks the page up under the name from LogonPageName, so the row follows whichever logon
		/// page variant applies.
		/// </summary>
		public Visibility IsLogonVisible
		{
			get
			{
				DataSource ds = (DataSource)DataContext;
				if (ds != null)
				{
					IPage p = ds.GetPage(LogonPageName);
					return p != null && p.IsAvailable() ? Visibility.Visible : Visibility.Collapsed;
				}
				return Visibility.Collapsed;
			}
		}


		/// <summary>
		/// Logon counts as set when the logon type is anything other than WINDOWS, or when it is
		/// WINDOWS but biometric logon is on for this user.
		/// </summary>
		public string LogonState
		{
			get
			{
				DataSource ds = (DataSource)DataContext;
				if (ds != null && (ds.Settings.LogonType != SettingsStorage.TLogonType.WINDOWS || IsWinBioLogonEnabledForUser()))
				    return InfraTools.GetString("Set");
				return InfraTools.GetString("NotSet");
			}
		}

		/// <summary>
		/// Chooses the page name by Win7Tools.IsWinBio(); IsLogonVisible uses this name for its
		/// lookup.
		/// </summary>
		public string LogonPageName
		{
			get { return Win7Tools.IsWinBio() ? "W7Logon" : "Logon"; }
		}

		/// <summary>
		/// LED 1 for a non-WINDOWS logon type, 2 for WINDOWS with biometric logon on, and 0
		/// otherwise or with no DataSource.
		/// </summary>
		public int LogonLED
		{
			get
			{
				DataSource ds = (DataSource)DataContext;
				if (ds == null)
					return 0;
				if (ds.Settings.LogonType != SettingsStorage.TLogonType.WINDOWS)
					return 1;
				
				// Win 7 - show special state when biological are only option
				return IsWinBioLogonEnabledForUser() ? 2 : 0;
			}
		}

		/// <summary>
		/// Returns false unless a DataSource exists and Win7Tools.IsWinBio() is true. Otherwise it
		/// asks Win7Tools whether biometric logon is On, passing whether the account is local.
		/// </summary>
		private bool IsWinBioLogonEnabledForUser()
		{
			DataSource ds = (DataSource) DataContext;
			if (ds == null || !Win7Tools.IsWinBio())
				return false;

			string domain;
			// Uses the domain of the current user id, and falls back to the process's domain when
			// no id is set.
			if (ds != null && ds.CurrentUserId != null)
				domain = ds.CurrentUserId.DomainName;
			else
				domain = Environment.UserDomainName;

			// An account counts as local when its domain equals the machine name, compared without
			// case. For example, domain PC01 on machine pc01 gives true.
			var isLocalAccount = (string.Compare(domain, Environment.MachineName, true) == 0);
			if (Win7Tools.TestWinBioState(isLocalAccount) == Win7Tools.W7BioLogonState.On)
				return true;

			return false;
		}
		#endregion

		#region auto backup properties
		public string AutoBackupState
        {
            get
            {
                // CreateSubKey opens the key, or creates it if it is missing. A missing AutoExport
                // value then defaults to 1, which counts as set.
                Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Protector Suite QL\\1.0\\settings");
                int res = (int)rkey.GetValue("AutoExport", 1);
                rkey.Close();
                if (res == 1)
                    return InfraTools.GetString("Set");
                return InfraTools.GetString("NotSet");
            }
        }

        /// <summary>
        /// Auto backup on gives LED 1 with a backup password and 2 without one; off gives 0. Apply
        /// raises this property because setting a password moves it from 2 to 1.
        /// </summary>
        public int AutoBackupLED
        {
            get
            {
                Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Protector Suite QL\\1.0\\settings");
                DataSource ds = (DataSource)DataContext;
                int value = (int)rkey.GetValue("AutoExport", 1);
                rkey.Close();
                if (value == 1)
                    return (ds != null && ds.IsUserUsingBackupPassword) ? 1 : 2;
                return 0;
            }
        }
        #endregion

        #region fingers properties
        /// <summary>
        /// Reads the finger count from the HandsPage instance fetched without a proxy, loading
        /// finger data when the list is null or empty. The count is returned as text, and "0" when
        /// nothing could be loaded.
        /// </summary>
        public string FingersState
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null)
                {
                    IPage p = ds.GetPageNoProxy("HandsPage");
                    if (p != null)
                    {
                        HandsPage hp = p as HandsPage;
						if (hp.Fingers == null)
							hp.LoadFingerData(ds);

						if (hp.Fingers != null && hp.Fingers.Count == 0)
						{
							// Perhaps Us/Them hasn't loaded fingers yet - do it now
							hp.LoadFingerData(ds);
						}
						if (hp.Fingers == null)
							return "0";
						return "" + hp.Fingers.Count;
                    }
                }
                return "0";
            }
        }

        /// <summary>
        /// More than one finger gives 1, exactly one gives 2, and no data gives 0. When the list is
        /// empty, the data is reloaded but this call still returns 0; a later read sees the new
        /// count.
        /// </summary>
        public int FingersLED
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null)
                {
                    IPage p = ds.GetPageNoProxy("HandsPage");
                    if (p != null)
                    {
                        HandsPage hp = p as HandsPage;
                    	if (hp.Fingers == null)
                    		hp.LoadFingerData(ds);
                    	if (hp.Fingers == null)
                            return 0;

						if (hp.Fingers.Count == 0)
						{
							// Perhaps Us/Them hasn't loaded fingers yet - do it now
							hp.LoadFingerData(ds);
						}
						else if (hp.Fingers.Count > 0)
						{
							if (hp.Fingers.Count > 1)
								return 1;
							else
								return 2;
						}
                    }
                }
                return 0;
            }
        }
        #endregion

        #region pba password properties
        /// <summary>
        /// "Set" only when a DataSource exists and its IsTBXEnabled is true.
        /// </summary>
        public string PBAState
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null && ds.IsTBXEnabled)
                    return InfraTools.GetString("Set");
                else
                    return InfraTools.GetString("NotSet");
            }
        }
        /// <summary>
        /// LED 1 under the same condition as PBAState, otherwise 0.
        /// </summary>
        public int PBALED
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds != null && ds.IsTBXEnabled)
                    return 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Fixed values, independent of any state: empty text here and LED 2 below.
        /// </summary>
        public string PBAPwdState
        {
            get { return ""; }
        }
        public int PBAPwdLED
        {
            get { return 2; }
        }
        #endregion

        /// <summary>
        /// The setter raises no PropertyChanged; OnActivated raises "Presenters" itself after
        /// replacing the collection.
        /// </summary>
        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set
            {
                _presenters = value;
            }
        }

        public Status()
        {
            _presenters = new ObservableCollection<UIElement>();
			InitializeComponent();
            // Catches StatusControl.ActivateEvent as it routes through this control, so activating
            // a child item switches the current page.
            this.AddHandler(StatusControl.ActivateEvent, new RoutedPropertyChangedEventHandler<string>(PageActivated));
        }


        /// <summary>
        /// Treats the event's NewValue as a page name; DataContext must already hold a DataSource.
        /// </summary>
        public void PageActivated(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            DataSource ds = (DataSource)DataContext;
            ds.CurrentPage = ds.GetPage(e.NewValue);
        }

        public void LinkFired(byte number)
        {
            return;
        }

        /// <summary>
        /// With unsaved password input, asks Yes/No/Cancel. No discards the input and allows
        /// navigation, Yes allows it only if Apply succeeds, and Cancel or closing the box keeps
        /// the page. Without pending input, navigation is always allowed.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            if (_isDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow,
                        InfraTools.GetString("SavePageConirm"),
                        InfraTools.GetString("Caption"),
                        MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        _isDirty = false; // drop modification
                        return true;
                    case MessageBoxResult.Yes:
                        _isDirty = !Apply(); // do something toi go to next page, wait until user save correctly or cancelled
                        return !_isDirty;
                    case MessageBoxResult.Cancel:
                        return false;
                    default:
                        return false;
                }
            }
            return true;
        }
        #region IPage Members

        public string GetName()
        {
            return InfraTools.GetString("Status");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("StatusDesc");
        }

        /// <summary>
        /// Ten null entries, the same shape as the link arrays of the TPM and EnrollmentType pages.
        /// </summary>
        public Array GetLinks()
        {
            return new string[10];
        }

        /// <summary>
        /// Loads the icon from the current skin folder; a BitmapImage needs BeginInit and EndInit
        /// around setting UriSource.
        /// </summary>
        public BitmapSource GetIcon()
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Skin.GetSkinPath() + "/cistat.png", UriKind.RelativeOrAbsolute);
            bi.EndInit();
            return bi;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        /// <summary>
        /// Wraps this page in a new presenter on each call.
        /// </summary>
        public PagePresenter GetPresenter()
        {
            PagePresenter pp = new PagePresenter();
            pp.ChildPage = this;
            return pp;
        }
        #endregion

        /// <summary>
        /// Skips names the DataSource does not know. Otherwise it takes that page's presenter and
        /// forces the template from the first setter of the SmallPagePresenter style. That style
        /// must exist in the application resources with a ControlTemplate in its first setter, or
        /// the casts throw.
        /// </summary>
        private void AddPage(string name)
        {
            DataSource ds = (DataSource)DataContext;
            if (ds.GetPage(name) != null)
            {
                PagePresenter pp = ds.GetPage(name).GetPresenter();

                Style st = (Style)Application.Current.Resources["SmallPagePresenter"];
                ControlTemplate ct = (ControlTemplate)((Setter)st.Setters[0]).Value;

				// workaround for Win7 - doesn't update the template otherwise?
				pp.Template = ct;
				pp.ApplyTemplate();

				_presenters.Add(pp);
            }
        }

        /// <summary>
        /// Only stores the DataSource; every property and handler here reads it back from
        /// DataContext.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
		
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

		#region IPage Members
		/// <summary>
		/// Measures with unlimited space, so DesiredSize gives the content's natural height;
		/// GetMaxWidth does the same for width.
		/// </summary>
		public virtual double GetMaxHeight()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Height;
		}

		public virtual double GetMaxWidth()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Width;
		}

		public virtual string GetId()
		{
			return "Status";
		}

		public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            // Clears both password boxes so an earlier entry does not show again.
            UserPassword.Password = UserPassword2.Password = "";
            ds.Instructions = string.Empty;
            // Builds the link string with entries of the form "/label|PageId/" separated by
            // carriage returns, and leaves out Applications when that page will not activate. For
            // example, labels Start, Identity, Settings and Help give
            // "/Start|StartPage/\r\r/Identity|Identity/\r/Settings|Settings/\r/Help|Help/".
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                       "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" + "\r" +
                       "/" + ((ds.GetPage("Applications").WillActivate()) ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") +
                       ds.GetPage("Settings").GetName() + "|Settings/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|Help/";
            
            // clear before reloading
            foreach (IPagePresenter pp in Presenters)
                pp.Release();

            // A new collection takes the place of the old one; bindings still holding the old one
            // see no change until "Presenters" is raised below.
            Presenters = new ObservableCollection<UIElement>();

            // The collection order follows these calls, and pages the DataSource lacks are
            // skipped.
            AddPage("EWallet"); // Logons
            AddPage("AppLauncher"); // Logons
            AddPage("PbMain"); // Applications
            AddPage("Encrypted"); // Applications
            AddPage("DeviceLock"); // Applications
            
            // load data for display
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
            OnPropertyChanged(new PropertyChangedEventArgs("BackupPasswordState"));
            OnPropertyChanged(new PropertyChangedEventArgs("BackupPasswordLED"));
			OnPropertyChanged(new PropertyChangedEventArgs("LogonState"));
			OnPropertyChanged(new PropertyChangedEventArgs("LogonLED"));
            OnPropertyChanged(new PropertyChangedEventArgs("AutoBackupState"));
            OnPropertyChanged(new PropertyChangedEventArgs("AutoBackupLED"));
            OnPropertyChanged(new PropertyChangedEventArgs("FingersState"));
            OnPropertyChanged(new PropertyChangedEventArgs("FingersLED"));
            OnPropertyChanged(new PropertyChangedEventArgs("PBAState"));
            OnPropertyChanged(new PropertyChangedEventArgs("PBALED"));
            OnPropertyChanged(new PropertyChangedEventArgs("PBAPwdState"));
            OnPropertyChanged(new PropertyChangedEventArgs("PBAPwdLED"));

            OnPropertyChanged(new PropertyChangedEventArgs("UpdateState"));
            OnPropertyChanged(new PropertyChangedEventArgs("UpdateLED"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsUpdateVisible"));

			OnPropertyChanged(new PropertyChangedEventArgs("IsLogonVisible"));

			// Reset after the boxes were cleared above, because clearing them can fire a handler
			// left from an earlier activation and set the flag.
			_isDirty = false;
            // The handler is taken off before it is added, so each activation leaves one.
            UserPassword.PasswordChanged -= new RoutedEventHandler(UserPassword_PasswordChanged);
            UserPassword.PasswordChanged += new RoutedEventHandler(UserPassword_PasswordChanged);
        }

        /// <summary>
        /// Only the first password box is subscribed here, so any change to it marks the page
        /// dirty.
        /// </summary>
        void UserPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _isDirty = true;
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        { }
        public virtual bool IsAvailable()
        {
            return true;
        }
        #endregion

        /// <summary>
        /// Returns false with an error for empty or mismatched input, and asks for a Yes to keep a
        /// password under six characters. On success it stores the password on the identified user,
        /// marks the backup password as used, runs auto-export when the command can execute, and
        /// refreshes the three affected properties.
        /// </summary>
        private bool Apply()
        {
            DataSource ds = (DataSource)DataContext;
            if (UserPassword.Password == string.Empty)
            {
                MessageBox.Show(Application.Current.MainWindow,
                                InfraTools.GetString("PasswordEmpty"),
                                InfraTools.GetString("Caption"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return false;
            }
            else if (UserPassword.Password != UserPassword2.Password)
            {
                MessageBox.Show(Application.Current.MainWindow,
                                InfraTools.GetString("PasswordNoMatch"),
                                InfraTools.GetString("Caption"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return false;
            }
            else
            {
                // Example: "abc12" has length 5, so the warning appears, and answering No returns
                // false with nothing stored.
                if (UserPassword.Password.Length < 6) 
                    if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("PasswordShortWarn"), InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                        return false;

                ds.IdentifiedUser.BackupPassword = UserPassword.Password;
                ds.IsUserUsingBackupPassword = true;
                if (MainWindow.AutoExportUser.CanExecute(null))
                    MainWindow.AutoExportUser.Execute(null);
                OnPropertyChanged(new PropertyChangedEventArgs("BackupPasswordState"));
                OnPropertyChanged(new PropertyChangedEventArgs("BackupPasswordLED"));
                OnPropertyChanged(new PropertyChangedEventArgs("AutoBackupLED"));
                return true;
            }
        }

        /// <summary>
        /// The page stays dirty when Apply fails, so a later page change asks again.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            _isDirty = !Apply();

        }

        private void OnChange(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Moves keyboard focus to the dashboard element whenever visibility changes.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(_dashboard);
        }

	}
}
