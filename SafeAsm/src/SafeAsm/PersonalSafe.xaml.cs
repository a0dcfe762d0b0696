/*
 * A WPF page inside the ControlCenter host (IPage) where the identified user locks or unlocks a
 * personal safe, sets a backup password, and picks whether the safe appears on the desktop and in
 * My Computer. Initialize stores the DataSource as DataContext, and nearly every other member
 * casts DataContext back to DataSource, so Initialize must run before OnActivated or any handler.
 * OnActivated copies the user's state into the dependency properties and clears the password
 * boxes. The handlers write changes back through DataSource.IdentifiedUser. Two dirty flags track
 * pending edits, one for the password boxes and one for the display checkboxes, and
 * IsChangePossible prompts on either.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Security.Principal;
using System.Globalization;
using ControlCenter;
using QlClr;

using Microsoft.Win32;



namespace SafeAsm
{
    public partial class PersonalSafe : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The four flags are dependency properties so XAML can bind to them; the computed
        /// properties built on them get no automatic notification, so the code raises
        /// PropertyChanged for those names by hand.
        /// </summary>
        public static DependencyProperty DifferentUserLoggedProperty = DependencyProperty.Register("DifferentUserLogged", typeof(Boolean), typeof(PersonalSafe));
        public static DependencyProperty IsUnlockedProperty = DependencyProperty.Register("IsUnlocked", typeof(Boolean), typeof(PersonalSafe));
        public static DependencyProperty ShowOnDesktopProperty = DependencyProperty.Register("ShowOnDesktop", typeof(Boolean), typeof(PersonalSafe));
        public static DependencyProperty ShowInMyComputerProperty = DependencyProperty.Register("ShowInMyComputer", typeof(Boolean), typeof(PersonalSafe));

        private ObservableCollection<UIElement> _presenters = new ObservableCollection<UIElement>();
        private bool _showFullPage = true;
        /// <summary>
        /// _isDirty marks unsaved password-box edits (set by OnChange); _isDirty2 marks unsaved
        /// display checkbox edits (set by ShowChanged).
        /// </summary>
        private bool _isDirty, _isDirty2;

        public bool NeedsUserVerified()
        {
            return true;
        }

        #region animation replay handlers
        private void OnReplay(object sender, RoutedEventArgs e)
        {
            DataSource ds = this.DataContext as DataSource;
            // Switches the host to the page registered as FileSafeAnimation, the same page
            // OnActivated opens on a first run in simple view.
            ds.CurrentPage = ds.GetPage("FileSafeAnimation");
        }
        #endregion

        public bool ShowFullPage
        {
            set
            {
                _showFullPage = value;
                // Raised on every set, even when the value does not change.
                OnPropertyChanged(new PropertyChangedEventArgs("ShowFullPage"));
            }

            get
            {
                return _showFullPage;
            }
        }

        public bool IsDirty
        {
            set
            {
                _isDirty = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
            }

            get
            {
                return _isDirty;
            }
        }

        public bool IsDirty2
        {
            set
            {
                _isDirty2 = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty2"));
            }

            get
            {
                return _isDirty2;
            }
        }

        /// <summary>
        /// <c>True</c> if a user different from <c>DataSource.IdentifiedUser</c>
        ///     is logged into Safe.exe
        /// </summary>
        public bool DifferentUserLogged
        {
            get { return (bool)GetValue(DifferentUserLoggedProperty); }
            set { SetValue(DifferentUserLoggedProperty, value); }
        }

        public bool IsUnlocked
        {
            get { return (bool)GetValue(IsUnlockedProperty); }
            set { SetValue(IsUnlockedProperty, value); }
        }

        public bool ShowOnDesktop
        {
            get { return (bool)GetValue(ShowOnDesktopProperty); }
            set { SetValue(ShowOnDesktopProperty, value); }
        }

        public bool ShowInMyComputer
        {
            get { return (bool)GetValue(ShowInMyComputerProperty); }
            set { SetValue(ShowInMyComputerProperty, value); }
        }

        public ObservableCollection<UIElement> Presenters
        {
            set
            {
                _presenters = value;
            }
            get
            {
                return _presenters;
            }
        }
        
        public bool ShowNoBackPwdWarning
        {
            get
            {
                // With no DataContext yet, only DifferentUserLogged decides; for example, the same
                // user with IsUserUsingBackupPassword false gives true, so the warning shows until
                // Apply sets a backup password.
                return !DifferentUserLogged && (DataContext == null || !((DataSource)DataContext).IsUserUsingBackupPassword);
            }
        }
        
        public bool ShowPersonalSafeSomewhere
        {
            get
            {
                // Computed, so OnActivated and OnApply2 raise its PropertyChanged after changing
                // either flag.
                return ShowOnDesktop || ShowInMyComputer; 
            }
        }

        public PersonalSafe()
        {
            InitializeComponent();
            
            bralazoLink.Click += new RoutedEventHandler(
                (object sender, RoutedEventArgs e) =>
                {
                    OnBralazoLink();
                }
            );
        }

        private void OnBralazoLink()
        {
            // Get the upgrade Web page
            CultureInfo ci = new CultureInfo(UnmanagedUtils.InfraGetLangId());

            // The page address comes from policy and falls back to the built-in default.
            String site = InfraTools.GetPolicy<String>(ControlCenter.Constants.UpgradeWebPage, ControlCenter.Constants.UpgradeWebPageDefault);

            // CreateSpecificCulture turns a neutral culture such as "fr" into a specific one such
            // as "fr-FR", so the query always carries a region-qualified name.
            Process.Start(site + String.Format("?lang={0}", CultureInfo.CreateSpecificCulture(ci.Name).Name));
        }
        
        #region IPage Members

        public void LinkFired(byte number)
        {
        }

        /// <summary>
        /// No discards both pending edits. Yes saves the password first, when it was edited, and
        /// saves the display settings only if that succeeded. Cancel keeps the page. The fields are
        /// written directly, so no PropertyChanged is raised for them.
        /// </summary>
        public bool IsChangePossible(ref Object page)
        {
            if (_isDirty || _isDirty2)
            {
                switch (MessageBox.Show(Application.Current.MainWindow,
                                        InfraTools.GetString("SavePageConirm"),
                                        InfraTools.GetString("Caption"),
                                        MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        _isDirty = false;
                        _isDirty2 = false;
                        return true;
                    case MessageBoxResult.Yes: {
                        // When only the checkboxes are dirty, !_isDirty is true and Apply is
                        // skipped; when Apply fails (empty, mismatched or declined short
                        // password), returnResult is false, the display settings are not saved and
                        // the page stays.
                        bool returnResult = !_isDirty || Apply();
                        if (returnResult && _isDirty2)
                        {
                            OnApply2(null, null);
                        }
                        // _isDirty2 is not touched here; OnApply2 clears it when it runs,
                        // otherwise it keeps its value.
                        _isDirty = !returnResult;
                        return returnResult;
					}
                    case MessageBoxResult.Cancel:
                        return false;
                    // Any other result keeps the page, as Cancel does.
                    default:
                        return false;
                }
            }
            else
                return true;
        }

        public String GetName()
        {
            return InfraTools.GetString("PersonalSafeM");
        }

        public String GetDescription()
        {
            return InfraTools.GetString("PersonalSafeDesc");
        }

        public Array GetLinks()
        {
            // Ten null entries.
            String[] arr = new String[10];

            return arr;
        }

        public BitmapSource GetIcon()
        {
            // Actually returns the master icon
            BitmapImage icon = new BitmapImage();

            icon.BeginInit();
            // The icon is looked up in the current skin folder.
            icon.UriSource = new Uri(Skin.GetSkinPath() + "/caperssf.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();

            return icon;
        }

        public BitmapSource GetIcon2()
        {
            // Actually returns the secondary icon, on basic edition only
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                BitmapImage icon2 = new BitmapImage();
                icon2.BeginInit();
                icon2.UriSource = new Uri(Skin.GetSkinPath() + "/capersga.png", UriKind.RelativeOrAbsolute);
                icon2.EndInit();       
         
                return icon2;
            }
            else
                return null;  
        }

        public PagePresenter GetPresenter()
        {
            PagePresenter presenter = new PagePresenter();
            // A new presenter wrapping this same page is built on every call.
            presenter.ChildPage = this;

            return presenter;
        }

        public void Initialize(DataSource ds)
        {

            // Members that cast DataContext to DataSource rely on this assignment.
            this.DataContext = ds;
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters")); // to update

        }

        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The focus goes back to Button_6 here and after each button handler.
            FocusHelper.Focus(Button_6);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Fire the PropertyChanged event in case the property has bindings
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion
        
        public virtual double GetMaxHeight()
        {
            // Measuring with unbounded space makes DesiredSize the control's natural size,
            // independent of the current layout.
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }

        /// <summary>
        /// Registry-backed first-run flag: true means the animation has not been shown yet, read
        /// from the SafeAnim value under the current user's settings key.
        /// </summary>
        private bool _tutorRun
        {

            get
            {
                RegistryKey key = Registry.CurrentUser;

                key = key.OpenSubKey("Software\\Protector Suite QL\\1.0\\settings");
                if (key != null)
                {
                    Int32 run = (Int32)key.GetValue("SafeAnim", 0);
                    key.Close();
                    // A missing key or a SafeAnim of 0 reads as true; any other number reads as
                    // false.
                    if (run == 0)
                        return true;
                    else
                        return false;
                }
                else
                    return true;
            }

            set
            {
                RegistryKey key = Registry.CurrentUser;

                // The setter writes 0 for true and 1 for false, and only when the key already
                // exists; it never creates the key.
                key = key.OpenSubKey("Software\\Protector Suite QL\\1.0\\settings", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                {
                    key.SetValue("SafeAnim", value ? 0 : 1);
                    key.Close();
                }

            }
        } 


        #region IPage Members


        public virtual string GetId()
        {
            return "PersonalSafe";
        }

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource dataSource = (ControlCenter.DataSource)DataContext;

            // Lancer l'animation la première fois

            if (InfraTools.GetPolicy<Int32>("SimpleView", 0) == 1 && _tutorRun)
            {
                // The animation opens once; clearing the flag stores 1 so later activations skip
                // it.
                dataSource.CurrentPage = dataSource.GetPage("FileSafeAnimation");
                _tutorRun = false;
            }

            // Don't proceed if the GUI was invoked by the shell or if the product is not activated
            ShowFullPage = dataSource.ProcessName != "pgloader" || dataSource.IsFullVersion;
            if (!ShowFullPage)
                return;

            if (dataSource.IdentifiedUser == null
                && dataSource.ProcessName == "pgloader" && dataSource.IsFullVersion)
            {
                // Under pgloader in a full version with no identified user, the current user is
                // verified now; a failed verification shuts the application down.
                dataSource.IdentifiedUser = dataSource.BioFrame.CurrentUser.Verify();
                if (dataSource.IdentifiedUser == null)
                    Application.Current.Shutdown();
            }
            
            // Without an identified user, DifferentUserLogged keeps its previous value.
            if (dataSource.IdentifiedUser != null)
                DifferentUserLogged = (dataSource.IdentifiedUser.UserIdentity != dataSource.BioFrame.CurrentUser);

            dataSource.Instructions = "";

            //Nouveaux liens
            try
            {
                // Each entry has the form "/name|Id/" with carriage returns between them; the
                // Applications entry is included only when that page's WillActivate returns true,
                // and any exception leaves Links unchanged.
                dataSource.Links = "/" + dataSource.GetPage("StartPage").GetName() +
                                   "|StartPage/\r\r" +
                                   "/" + dataSource.GetPage("Identity").GetName() + "|Identity/\r" +
                                   "/" + (dataSource.GetPage("Applications").WillActivate() ? dataSource.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
                                   dataSource.GetPage("Settings").GetName() + "|Settings/\r" +
                                   "/" + dataSource.GetPage("Help").GetName() + "|Help/";
            }
            catch(Exception)
            {
            }

            // Clean out the contents of both password boxes no matter what
            UserPassword.Clear();
            // Both boxes are cleared so a password typed during an earlier visit never survives a
            // return to the page.
            UserPassword2.Clear();

            // The display settings are loaded only for the same logged-in user; otherwise both
            // checkboxes show false.
            if (!DifferentUserLogged && dataSource.IdentifiedUser != null)
            {
                ShowOnDesktop = dataSource.IdentifiedUser.IsPersonalSafeOnDesktop;
                ShowInMyComputer = dataSource.IdentifiedUser.IsPersonalSafeInMyComputer;
            }
            else
            {
                ShowOnDesktop = false;
                ShowInMyComputer = false;
            }

            // Resets the checkbox dirty flag because the values were just reloaded from the user.
            IsDirty2 = false;
            
            if (!DifferentUserLogged && dataSource.IdentifiedUser != null)
            {
                IsUnlocked = dataSource.IdentifiedUser.IsPersonalSafeUnlocked();
            }
            else
            {
                IsUnlocked = false;
            }

            // These three are raised by hand since nothing else notifies bindings that they
            // changed.
            OnPropertyChanged(new PropertyChangedEventArgs("ShowNoBackPwdWarning"));
            OnPropertyChanged(new PropertyChangedEventArgs("ShowPersonalSafeSomewhere"));
            OnPropertyChanged(new PropertyChangedEventArgs("ShowFullPage"));
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {
        }

        public virtual bool IsAvailable()
        {
            return true;
        }
        #endregion


        #region Event Handlers
        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // The safe cannot be unlocked while a different user is logged in.
            if (DifferentUserLogged)
                return;

            DataSource dataSource = (DataSource)DataContext;

            // Without a valid license, only a safe that was already initialized can be opened;
            // otherwise the NotAvailable dialog is shown and nothing is opened.
            if (! dataSource.IsValidLicense && ! dataSource.IdentifiedUser.IsPersonalSafeInitialized)
            {
                NotAvailable notAvail = new NotAvailable(dataSource);
                notAvail.Owner = Application.Current.MainWindow;
                notAvail.ShowDialog();
                return;
            }
            
            try
            {
                dataSource.IdentifiedUser.OpenPersonalSafe();
                IsUnlocked = dataSource.IdentifiedUser.IsPersonalSafeUnlocked();

                if (! IsUnlocked)
                {
                    // When the first open leaves the safe locked, it is tried exactly once more
                    // before the state is shown.
                    dataSource.IdentifiedUser.OpenPersonalSafe();
                    IsUnlocked = dataSource.IdentifiedUser.IsPersonalSafeUnlocked();
                }
            }
            catch (Exception exp)
            {
                // Errors are shown to the user, and focus still returns to Button_6 below.
                InfraTools.ShowError(null, exp);
            }

            FocusHelper.Focus(Button_6);
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            if (DifferentUserLogged)
                return;

            DataSource dataSource = (DataSource)DataContext;

            try
            {
                // IsUnlocked is read back from the user instead of being set to false, so the page
                // shows the real state.
                dataSource.IdentifiedUser.LockPersonalSafe();
                IsUnlocked = dataSource.IdentifiedUser.IsPersonalSafeUnlocked();
            }
            catch (Exception exp)
            {
                InfraTools.ShowError(null, exp);
            }

            FocusHelper.Focus(Button_6);
        }

        private void OnChange(object sender, KeyEventArgs e)
        {
            // Any key event routed here marks the password boxes as having pending edits.
            IsDirty = true;
        }

        private bool Apply()
        {
            DataSource dataSource = (DataSource)DataContext;

            // A password is checked and stored only when the user has no backup password yet;
            // otherwise Apply skips straight to refreshing the state and returns true.
            if(! dataSource.IsUserUsingBackupPassword)
            {
                if (UserPassword.Password.Equals(String.Empty))
                {
                    MessageBox.Show(Application.Current.MainWindow,
                                    InfraTools.GetString("PasswordEmpty"),
                                    InfraTools.GetString("Caption"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    return false;
                }

                // Verify the password confirmation
                if (!UserPassword.Password.Equals(UserPassword2.Password))
                {
                    MessageBox.Show(Application.Current.MainWindow,
                                    InfraTools.GetString("PasswordNoMatch"),
                                    InfraTools.GetString("Caption"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    return false;
                }

                // Warn the user if the password is shorter than 6 characters
                if (UserPassword.Password.Length < 6
                    && MessageBox.Show(Application.Current.MainWindow,
                                InfraTools.GetString("PasswordShortWarn"),
                                InfraTools.GetString("Caption"),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Hand) != MessageBoxResult.Yes)
                    return false;



                // The password is stored on the user first, then the flag on DataSource, and the
                // warning binding is refreshed.
                dataSource.IdentifiedUser.BackupPassword = UserPassword.Password;
                dataSource.IsUserUsingBackupPassword = true;
                OnPropertyChanged(new PropertyChangedEventArgs("ShowNoBackPwdWarning"));
            }

            if (! DifferentUserLogged)
            {
                IsUnlocked = dataSource.IdentifiedUser.IsPersonalSafeUnlocked();
            }
            else
            {
                IsUnlocked = false;
            }
            
            // The export command runs only when its CanExecute allows it.
            if (MainWindow.AutoExportUser.CanExecute(null))
            {
                MainWindow.AutoExportUser.Execute(null);
            }

            return true;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            DataSource dataSource = (DataSource)DataContext;

            // A failed Apply leaves the page dirty so IsChangePossible will prompt again.
            IsDirty = ! Apply();

            

            FocusHelper.Focus(Button_6);
        }

        private void ShowChanged(object sender, RoutedEventArgs e)
        {
            IsDirty2 = true;
        }

        private void OnApply2(object sender, RoutedEventArgs e)
        {
            DataSource dataSource = (DataSource)DataContext;
			
			// IsChangePossible also calls this with null sender and args; neither argument is
			// used.
			dataSource.IdentifiedUser.IsPersonalSafeInMyComputer = ShowInMyComputer;
            dataSource.IdentifiedUser.IsPersonalSafeOnDesktop = ShowOnDesktop;

            OnPropertyChanged(new PropertyChangedEventArgs("ShowPersonalSafeSomewhere"));

            IsDirty2 = false;

            FocusHelper.Focus(Button_6);
        }
        
        #endregion
    }

}
