/*
 * Drives the hands page, which shows ten finger slots, enrolls and deletes fingers through the
 * identified biometric user, and mirrors chosen fingers into a second TBX set through AddPBAFinger
 * and DeletePBAFinger. Initialize must run first: it sets the DataSource as DataContext and
 * creates the collections that every handler indexes. OnActivated then loads the stored fingers,
 * records the starting count and pauses bio notifications, and IsChangePossible releases that
 * pause when the page is left. Finger captures finish on a callback that is posted back to the UI
 * dispatcher. Changes are committed at once under WinBio or simple view; otherwise they are marked
 * dirty and confirmed on save or when the page changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ControlCenter.Infrastructure.Tools;
using QlClr;


namespace ControlCenter
{
	public partial class HandsPage : UserControl, IPage, INotifyPropertyChanged
	{
        #region Declarations
		/// <summary>
		/// One string per finger slot, indexed by slot number 0 to 9 and filled with ten entries in
		/// Initialize; the handlers write ToolTips[slot] directly, so the collection must exist
		/// before any finger event.
		/// </summary>
		public static DependencyProperty ToolTipsProperty = DependencyProperty.Register("ToolTips", typeof(ObservableCollection<string>), typeof (HandsPage));
		/// <summary>
		/// Holds the slot numbers enrolled for the user. The change callback runs only when a
		/// different collection is assigned, as LoadFingerData does; Add and Remove on the current
		/// collection do not trigger it.
		/// </summary>
		public static DependencyProperty FingersProperty = DependencyProperty.Register("Fingers", typeof (ObservableCollection<byte>), typeof (HandsPage),
            new PropertyMetadata(Fingers_changed));

		public ObservableCollection<string> ToolTips
		{
			get { return (ObservableCollection<string>) GetValue(ToolTipsProperty); }
			set { SetValue(ToolTipsProperty, value); }
		}

        public bool NeedsUserVerified()
        {
            // Microsoft insists that the user legitimately log on before
            // anything can be enrolled.
            return true;
        }
		public ObservableCollection<byte> Fingers
		{
			get { return (ObservableCollection<byte>) GetValue(FingersProperty); }
			set { SetValue(FingersProperty, value); }
		}


		/// <summary>
		/// Slots also stored through AddPBAFinger; kept apart from Fingers and registered without a
		/// change callback.
		/// </summary>
		public static DependencyProperty TBXFingersProperty = DependencyProperty.Register("TBXFingers", typeof (ObservableCollection<byte>), typeof (HandsPage));

		/// <summary>
		/// The flags raised here are plain properties computed from Fingers, so bindings re-read
		/// them only when they are named in a PropertyChanged event; any new property derived from
		/// Fingers has to be added to this list.
		/// </summary>
		static void Fingers_changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// refresh visibility of screens
			HandsPage page = (HandsPage) sender;
			page.OnPropertyChanged(new PropertyChangedEventArgs("NoFingers"));
			page.OnPropertyChanged(new PropertyChangedEventArgs("SomeFingers"));
			page.OnPropertyChanged(new PropertyChangedEventArgs("DeletedFingers"));
			page.OnPropertyChanged(new PropertyChangedEventArgs("OneFinger"));
			page.OnPropertyChanged(new PropertyChangedEventArgs("MoreFingers"));
			page.OnPropertyChanged(new PropertyChangedEventArgs("IsPowerOnVisible"));
		}

        /// <summary>
        /// False while a capture started in PreviewFingerAdded is running; it is set back to true
        /// by OnAddFingerFinished, Initialize and OnActivated.
        /// </summary>
        public static DependencyProperty AddFingerIdleProperty = DependencyProperty.Register("AddFingerIdle", typeof(bool), typeof(HandsPage),
	        new PropertyMetadata(AddFingerIdle_changed));

        private static void AddFingerIdle_changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// refresh visibility of screens
			HandsPage page = (HandsPage) sender;
			page.OnPropertyChanged(new PropertyChangedEventArgs("HandsEnabled"));
		}

		public bool HandsEnabled
		{
			// Under WinBio the system biometrics switch must also be on; that state raises no
			// event of its own, so OnW7Refresh re-announces this property.
			get
			{
				// hands are only enabled when not busy at enrolling
				return AddFingerIdle && (!Win7Tools.IsWinBio() || Win7Tools.IsWin7BiometricsOn());
			}
		}

        public bool IsDomainUser
        {
            get
            {
                // Takes the domain from CurrentUserId when there is one, and otherwise from the
                // process. A local account reports the machine name as its domain, so domain
                // "pc01" on machine "PC01" compares equal after ToUpper and gives false.
                string domainName = ((((DataSource) DataContext) != null) && (((DataSource) DataContext).CurrentUserId != null))
					? ((DataSource)DataContext).CurrentUserId.DomainName
					: Environment.UserDomainName;
                return domainName.ToUpper() != Environment.MachineName.ToUpper();
            }
        }

		/// <summary>
		/// Re-raises the two properties that depend on state outside this page, so bindings read
		/// them again.
		/// </summary>
		void OnW7Refresh(object sender, EventArgs e)
		{
			OnPropertyChanged(new PropertyChangedEventArgs("HandsEnabled"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsDomainUser"));
		}


        public ObservableCollection<byte> TBXFingers
		{
			get { return (ObservableCollection<byte>) GetValue(TBXFingersProperty); }
			set { SetValue(TBXFingersProperty, value); }
		}

		public bool AddFingerIdle
		{
			get { return (bool) GetValue(AddFingerIdleProperty); }
			set { SetValue(AddFingerIdleProperty, value); }
		}
        #endregion

        #region Privates
		/// <summary>
		/// Presenters handed out by GetPresenter; each one removes itself through OnRelease, and in
		/// simple view OnActivated marks these as activated.
		/// </summary>
		private List<IPagePresenter> _pagePresenters = new List<IPagePresenter>();
		/// <summary>
		/// Fingers.Count captured at the end of OnActivated; it separates DeletedFingers from
		/// NoFingers and guards DeleteUserWithNoFinger.
		/// </summary>
		private int _initialFingerCount = 0;
        /// <summary>
        /// Keys of IdentifiedUser.Applications, loaded by LoadFingerData and consulted by
        /// PreviewFingerRemoved to find fingers not bound to an application.
        /// </summary>
        private List<uint> AppLaunchFingers;
        /// <summary>
        /// Set when a change has been made but not yet committed with
        /// FinishEnrollmentOperations(true); it is cleared by Apply, by the No answer in
        /// IsChangePossibleInternal and by OnActivated.
        /// </summary>
        private bool _isDirty = false;
		/// <summary>
		/// Starts as IsUserEnrolled; in simple view OnActivated shows the "WhereAre" page once
		/// while it is false.
		/// </summary>
		private bool _tutorRun = true;
		/// <summary>
		/// Slot of the capture in progress, written before the capture starts and read when
		/// OnAddFingerFinished reports back.
		/// </summary>
		private byte _addingFinger;
		/// <summary>
		/// Token from PauseBioNotification taken in OnActivated; disposing it ends the pause.
		/// </summary>
		private IDisposable _bioNotificationHolder;
		#endregion

		#region Public methods

		// override the Finger properties, so we can refresh related dependency properties
		public bool DeletedFingers
		{
			// Example: three fingers at activation and all three deleted gives DeletedFingers true
			// and NoFingers false; outside simple view Apply refuses to commit in that state.
			get { return Fingers != null && Fingers.Count == 0 && _initialFingerCount != 0; }
		}

		public bool NoFingers
		{
			get { return Fingers != null && Fingers.Count == 0 && _initialFingerCount == 0;}
		}

		public bool SomeFingers
		{
			get { return Fingers != null && Fingers.Count != 0; }
		}

		public bool OneFinger
		{
			get { return Fingers != null && Fingers.Count == 1; }
		}

		public bool MoreFingers
		{
			get { return Fingers != null && Fingers.Count >= 2; }
		}

		public string LogonPageName
		{
			get
			{
				return Win7Tools.IsWinBio() ? "W7Logon" : "Logon";
			}
		}

        /// <summary>
        /// With WizardMode policy 2, PasswordBank wins when that page exists; otherwise AppLauncher
        /// when present, and Congratulation as the fallback.
        /// </summary>
        public string NextPageName
        {
            get
            {
                if (DataContext == null)
                    return "";

                DataSource ds = DataContext as DataSource;
                if (InfraTools.GetPolicy<int>("WizardMode", 1) == 2)
                {
                    if (ds.GetPage("PasswordBank") != null)
                    {
                        return "PasswordBank";
                    }
                }
                if (ds.GetPage("AppLauncher") != null)
                {
                    return "AppLauncher";
                }
                return "Congratulation";
            }
        }

		public bool ImportFingersNeeded
		{
			get
			{
            try
            {
                DataSource ds = DataContext as DataSource;
                // True only when DeviceBio is 1, nobody is identified or enrolled yet, a device is
                // present and the current user already has a template on it.
                return ds != null &&
						ds.BioFrame.DeviceBio == 1 && /*device needs syncing*/
						ds.IdentifiedUser == null && !ds.IsUserEnrolled &&
                       ds.BioFrame.CurrentDevice != null &&
						ds.CurrentUserId.HasTemplateOnDevice;
            }
            catch(Exception ex)
            {
                // A failure is shown and read as false, so the binding still gets a value.
                InfraTools.ShowError(null, ex);
                return false;
            }
			}
		}
		public bool IsPowerOnVisible
		{
			get
			{
				// Hidden by the SimpleView policy or by an EnrollTBX user policy of 0; otherwise
				// it needs at least one finger, and either TBX enabled or POA both visible and
				// enabled.
				if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
					return false;

				// must not be hidden
				if (InfraTools.GetUserPolicy("EnrollTBX") == 0)
					return false;

				DataSource ds = DataContext as DataSource;
				return Fingers != null && Fingers.Count >= 1 && ds != null && (ds.IsTBXEnabled || (ds.IsPOAVisible && ds.IsPOAEnabled));
			}
		}

        public bool IsWinBio
        {
            get { return Win7Tools.IsWinBio(); }
        }

		public HandsPage()
		{
			InitializeComponent();
			// Captures the creating thread's dispatcher; enrollment callbacks are posted to it
			// because they touch dependency properties and bound collections.
			_dispatcher = Dispatcher.CurrentDispatcher;
		}

		public void Initialize(DataSource ds)
		{
			DataContext = ds;
			// Without a valid license, TBX and POA are switched off in both BioFrame and the
			// DataSource; OnActivated repeats the same check.
			if (!ds.IsValidLicense)
			{
				if (ds.IsTBXEnabled)
				{
					ds.BioFrame.IsTBXEnabled = false;
					ds.IsTBXEnabled = false;
				}
				if (ds.IsPOAEnabled)
				{
					ds.BioFrame.IsPOAEnabled = false;
					ds.IsPOAEnabled = false;
				}
			}
			_tutorRun = ds.IsUserEnrolled;
            AppLaunchFingers = new List<uint>();
			Fingers= new ObservableCollection<byte>();
			TBXFingers= new ObservableCollection<byte>();
			AddFingerIdle = true;
			ObservableCollection<string> tts = new ObservableCollection<string>();
			// Fills the ten slots with the enroll hint; the SimpleView policy is read on each
			// pass, with the same result for every slot.
			for (byte i = 0; i < 10; i++)
				if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
					tts.Add(InfraTools.GetString("HowToEnrollSim"));
				else
					tts.Add(InfraTools.GetString("HowToEnroll"));
			ToolTips = tts;
		}

Dispatcher _dispatcher;

		void PreviewFingerAdded(object sender, RoutedPropertyChangedEventArgs<byte> e)
		{
			// The finger is not added here; it joins Fingers only after OnAddFingerFinished
			// reports success. The work is queued on the dispatcher so that it runs after the
			// current input event.
			e.Handled = true;
			_addingFinger = e.NewValue;
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, 
				new DispatcherOperationCallback(delegate
                {
					try
					{
					DataSource ds = DataContext as DataSource;
					// With no identified user yet, the current user is enrolled first under the
					// wait window and the new user becomes IdentifiedUser.
					if (ds.IdentifiedUser == null)
					{
					QlClr.User user = null;
						WaitWindow.WaitFor(delegate
						{
							user = ds.CurrentUserId.Enroll();
						}, null);
					    // Creating the user is itself an unsaved change when not under WinBio.
					    if (!IsWinBio) _isDirty = true;
					    ds.IdentifiedUser = user;
						ds.OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
						OnPropertyChanged(new PropertyChangedEventArgs("ImportFingersNeeded"));

						// The SecureString is copied into an unmanaged BSTR, read into the user's
						// password, and the BSTR is zeroed and freed in finally even if the setter
						// throws.
						IntPtr pSecretIn = Marshal.SecureStringToBSTR(ds.WindowsPassword);
						try
						{
							user.WindowsPassword = Marshal.PtrToStringBSTR(pSecretIn);
						}
						finally
						{
							Marshal.ZeroFreeBSTR(pSecretIn);
						}
					}
					ds.CheckWindowsPassword(null);
					// This handler is detached again in OnAddFingerFinished; one left by a capture
					// that failed to start is taken off first, so each capture subscribes once.
					ds.IdentifiedUser.OnAddFingerFinished -= OnAddFingerFinished;
					ds.IdentifiedUser.OnAddFingerFinished += OnAddFingerFinished;
					// Starts the capture for this slot and returns; the result arrives through
					// OnAddFingerFinished. AddFingerIdle turns false only after the start
					// succeeds, so a failed start leaves the page idle.
					ds.IdentifiedUser.AddFingerStart((uint) e.NewValue);
					AddFingerIdle = false;
					}
					catch (Exception ex)
					{
						InfraTools.ShowError(Application.Current.MainWindow, ex);
					}
					return null;
		}), null);
		}

				
		void OnAddFingerFinished(Exception error)
		{
			// Runs on the UI dispatcher. The handler is detached first so that a later capture
			// does not receive this notification twice.
			_dispatcher.BeginInvoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
			{
				DataSource ds = DataContext as DataSource;

				ds.IdentifiedUser.OnAddFingerFinished -= OnAddFingerFinished;
				AddFingerIdle = true;
				if (error != null)
				{
					InfraTools.ShowError(Application.Current.MainWindow, error);
				}
				else
				{
					// A successful capture switches the slot's hint to the delete text.
					if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
						ToolTips[_addingFinger] = InfraTools.GetString("DeleteTTSim");
					else
						ToolTips[_addingFinger] = InfraTools.GetString("DeleteTT");
					Fingers.Add(_addingFinger);
                    if (!IsWinBio)
                        _isDirty = true;
					// When TBX hardware is present and the EnrollTBX policy allows it, the same
					// finger is also stored through AddPBAFinger. A failure is shown only when
					// DeviceBio is non-zero or TBX is enabled; either way the slot stays out of
					// TBXFingers.
					if (ds.BioFrame.IsTBXPresent && InfraTools.GetUserPolicy("EnrollTBX") != 0)
					{
						try
						{
							WaitWindow.WaitFor(delegate
							{
								ds.IdentifiedUser.AddPBAFinger(_addingFinger);
							}, null);

							TBXFingers.Add(_addingFinger);
						}
						catch (Exception ex)
						{
							if (ds.BioFrame.DeviceBio != 0 || ds.BioFrame.IsTBXEnabled)
								InfraTools.ShowError(null, ex);
						}
					}
                    // WinBio and simple view commit at once instead of waiting for save.
                    if (IsWinBio || ds.SimpleView)
                        Apply();
                    UpdateLinks(ds);
                    // Only on the change from no fingers to one are the presenters refreshed and
                    // the zoom provider primed.
                    if (Fingers.Count == 1)
                    {
                        ((MainWindow)Application.Current.MainWindow).RefreshPresenters(); 
                        // speed up zoom provider in vista before zero window is displayed.
                        ZoomVistaProvider();
                    }
				}
				return null;
			}), null);
		}

        private void ZoomVistaProvider()
        {
            // use this to force zoom provider to load in vista when using primary sign-on. It will appear soon after the 
            // zero window appears.

            int zoomVistaProvider = InfraTools.GetPolicy(Constants.Policies.ZoomProviderAfterEnroll, Constants.Defaults.ZoomProviderAfterEnroll);
            // Runs only when the ZoomProviderAfterEnroll policy is non-zero, the system is Vista
            // and the PSLOGON policy is "1"; the policy value is then written to BioFrame as
            // "ZoomProvider".
            if (zoomVistaProvider == 0)
                return;

            if (!onlyconnect.VistaTools.IsVista())
                return;

            if (InfraTools.GetPolicy(Constants.PSLOGON, "0") != "1")
                return;

            DataSource ds = (DataSource)DataContext;
            ds.BioFrame.SetValue("ZoomProvider", (uint)zoomVistaProvider);
        }

		void PreviewFingerRemoved(object sender, RoutedPropertyChangedEventArgs<byte> e)
		{
			Fingers.Add(e.NewValue);		// tell listview we still have this finger in the list, SoonToBeDeleteFinger
			// A No or a closed dialog marks the event handled and the finger stays.
			if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("DeleteFinger"), 
				InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
			{
				e.Handled = true;
				return;
			}

			DataSource ds = DataContext as DataSource;

			// In conventional mode, if this is the last free finger, then we
			// should warn:
			if (ds.GetPage("AppLauncher") != null
				&& Fingers.Count > 1
				&& Fingers.Count - AppLaunchFingers.Count < 2
				&& !AppLaunchFingers.Contains(e.NewValue)
                && InfraTools.GetPolicy<int>("AppLaunchUseAllFingers", 0) == 0
                && InfraTools.GetPolicy<int>("AppLaunchSetBiomenu", 0) == 0)
			{
				if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("LastFreeFinger"),
					InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No)
					== MessageBoxResult.Yes)
				{
					ds.CurrentPage = ds.GetPage("AppLauncher");
				}
				e.Handled = true;
				return;
			}
		}

		void FingerRemoved(object sender, RoutedPropertyChangedEventArgs<byte> e)
		{
			try
			{
				DataSource ds = DataContext as DataSource;

				// The store is changed first; only if DeleteFinger succeeds are the hint and the
				// three collections updated, so a failure leaves them as they were.
				WaitWindow.WaitFor(delegate
				{
					ds.IdentifiedUser.DeleteFinger(e.NewValue);
				}, null);
				if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
					ToolTips[e.NewValue] = InfraTools.GetString("HowToEnrollSim");
				else
					ToolTips[e.NewValue] = InfraTools.GetString("HowToEnroll");
				Fingers.Remove(e.NewValue);
				TBXFingers.Remove(e.NewValue);
				AppLaunchFingers.Remove(e.NewValue);
                // Example: in simple view, removing the only finger of a user who started with one
                // makes DeletedFingers true, and Apply then runs the DeleteUser command.
                if (IsWinBio || ds.SimpleView)
                    Apply();
                else
                    _isDirty = true;
                if (Fingers.Count == 0)
                    ((MainWindow)Application.Current.MainWindow).RefreshPresenters();
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
			}
		}

		void OnReplay(object sender, RoutedEventArgs e)
		{
			DataSource ds = DataContext as DataSource;
			ds.CurrentPage = ds.GetPage("Welcome");
		}

		public bool IsSimple
		{
			get { return InfraTools.GetPolicy<int>("SimpleView", 0) == 1; }
		}

		public bool IsChangePossible(ref object page)
		{
		    // Only when the change is allowed is the pause released; a refused change keeps
		    // notifications paused.
		    bool result = IsChangePossibleInternal(ref page);
            if (result && _bioNotificationHolder != null)
            {
                // The worker releases this pause only, not one a later activation takes.
                IDisposable holder = _bioNotificationHolder;
                _bioNotificationHolder = null;
                // Dispose runs on a BackgroundWorker so that the UI thread does not wait for it.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    holder.Dispose();
                };
                bw.RunWorkerAsync();
            }
		    return result;
		}

	    bool IsChangePossibleInternal(ref object page)
	    {
	        DataSource ds = DataContext as DataSource;
	        // Leaving is refused while a capture is running. When changes are pending, No discards
	        // them and removes a user left with no fingers, Yes returns Apply's result, and Cancel
	        // or a closed dialog stays on the page.
	        if (AddFingerIdle)
	        {
	            if (_isDirty)
	            {
	                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
	                {
	                    case MessageBoxResult.No:
	                        ds.IdentifiedUser.FinishEnrollmentOperations(false);
	                        DeleteUserWithNoFinger(ds);
	                        _isDirty = false;
	                        return true;
	                    case MessageBoxResult.Yes:
	                        return Apply();
	                    case MessageBoxResult.Cancel:
	                        return false;
	                    default:
	                        return false;
	                }
	            }
	            return true;
	        }
	        else
	            return false;
	    }


		public string GetName()
		{
			return InfraTools.GetString("Hands");
		}

		public string GetDescription()
		{
			return InfraTools.GetString("HandsDesc");
		}

		public Array GetLinks()
		{
			// Ten entries, all null.
			return new string[10];
		}

		public BitmapSource GetIcon()
		{
			BitmapImage ic = new BitmapImage();
			ic.BeginInit();
			// The icon is loaded from the current skin's folder on each call.
			ic.UriSource = new Uri(Skin.GetSkinPath() + "/cienrolf.png", UriKind.RelativeOrAbsolute);
			ic.EndInit();
			return ic;
		}
        public BitmapSource GetIcon2()
        {
            // no icon overlay
            return null; 
        }

		public void LinkFired(byte number)
		{
		}

		public PagePresenter GetPresenter()
		{
			// Each call creates a new presenter, which is tracked until it fires OnRelease.
			PagePresenter presenter = new PagePresenter();
			presenter.ChildPage = this;
			presenter.OnRelease += delegate(IPagePresenter target) { _pagePresenters.Remove(target); };
			_pagePresenters.Add(presenter);
			return presenter;
		}

		#region Overrideables
		public virtual double GetMaxHeight()
		{
			// Measuring with infinite space makes DesiredSize report the content's natural size;
			// it is measured again on every call.
			Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			return DesiredSize.Height;
		}

		public virtual double GetMaxWidth()
		{
			Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			return DesiredSize.Width;
		}

		public virtual string GetId()
		{
			return "HandsPage";
		}

		public virtual void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource)DataContext;
			if (!ds.IsValidLicense)
			{
				if (ds.IsTBXEnabled)
				{
					ds.BioFrame.IsTBXEnabled = false;
					ds.IsTBXEnabled = false;
				}
				if (ds.IsPOAEnabled)
				{
					ds.BioFrame.IsPOAEnabled = false;
					ds.IsPOAEnabled = false;
				}
			}
            // In simple view, presenters held by the DataSource are cleared and this page's own
            // are marked as activated.
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("NextPageName"));
                foreach (PagePresenter p in ds.Presenters)
                    p.WasActivated = false;
                foreach (PagePresenter p in _pagePresenters)
                    p.WasActivated = true;
                if (!_tutorRun)
                {
                    ds.CurrentPage = ds.GetPage("WhereAre");    // show basic tutorial when enrolled first time
                    _tutorRun = true;
                }
            }

			#region Patch navigator so if you can advance to the next page
			// Under most conditions, if the user finished enrollment, then the navigator stack will
			// contain the pages the user has visited. but if the user has an existing template, then
			// the enrollment page will be summarily skipped. This has the effect of putting
			// the Hands page into the Navigator stack (GetName string). With no possibility of
			// advancing from the Hands page, then
			// the user is now stuck at the Hands page with no way of going Back OR Forward.
			// What we do here is, when the user advances to the Hands page, we also check to see if
			// the user was already enrolled. If so, then the enrollment page was skipped (because the user
			// already has a template), so we fix the Navigator stack, to contain the last page visited.
			List<IPage> newNavigatorList = new List<IPage>();
			// The navigator list is rebuilt up to this page. Meeting EnrollPage puts StartPage in
			// its place and ends the walk, and it is assigned only in that case. Example:
			// [Welcome, EnrollPage, Hands] with LastPage EnrollPage becomes [Welcome, StartPage].
			bool skippedTry = false;
			foreach (IPage page in ds.NavigatorList)
			{
				IPage proxylessPage = ProxyPage.NoProxy(page);
                if (proxylessPage is EnrollPage)
				{
					skippedTry = true;
					IPage start = ds.GetPageNoProxy("StartPage");
					if (!newNavigatorList.Contains(start))
						newNavigatorList.Add(start);
					break;
				}
				if (proxylessPage == this)
				{
					break;
				}
				newNavigatorList.Add(proxylessPage);
			}
            // LastPage is appended after the walk, and EnrollPage is again mapped to StartPage
            // without duplicates.
            IPage lastPageNoProxy = ProxyPage.NoProxy(ds.LastPage);
            if (lastPageNoProxy != null && lastPageNoProxy != this)
			{
                if (lastPageNoProxy is EnrollPage)
				{
					skippedTry = true;
					IPage start = ds.GetPageNoProxy("StartPage");
					if (!newNavigatorList.Contains(start))
						newNavigatorList.Add(start);
				}
				else
				{
                    if (!newNavigatorList.Contains(lastPageNoProxy))
                        newNavigatorList.Add(lastPageNoProxy);
				}
			}
			if (skippedTry)
				ds.NavigatorList = newNavigatorList;
			#endregion

			// load template
			LoadFingerData(ds);
			OnPropertyChanged(new PropertyChangedEventArgs("ImportFingersNeeded"));

			ds.Instructions = InfraTools.GetString("HandsInstr");
			UpdateLinks(ds);
			AddFingerIdle = true;

            _isDirty = false;

			_initialFingerCount = Fingers.Count;

            // Either branch sends a user not yet prepared to EnrollPage.
            if (!ds.IsUserPrepared)
            {
                if (ds.IsUserEnrolled)
                    ds.CurrentPage = ds.GetPage("EnrollPage");
                else
                    ds.CurrentPage = ds.GetPage("EnrollPage");
            }

            // if backup.vtp exists and no fingers exist in database, then 
            // Backup the file.
            if (Fingers.Count == 0 && (ds.IdentifiedUser != null && ds.IdentifiedUser.UserIdentity == ds.BioFrame.CurrentUser))
            {
                try
                {
                    FileInfo backupInfo = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\backup.vtp");
                    if (backupInfo.Exists)
                    {
                        backupInfo.MoveTo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                            "\\backup" + DateTime.Now.ToString("MMddyyyyHHmm") + ".vtp");
                    }
                }
                catch (Exception)
                {
                }
            }

            FocusHelper.Focus(FocusHelperButton);
            // Taken last, after the page is set up; IsChangePossible releases it when navigation
            // away is allowed.
            _bioNotificationHolder = ds.BioFrame.PauseBioNotification();
            w7Warning.Refresh();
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

		void TBXFingerAdded(object sender, RoutedPropertyChangedEventArgs<byte> e)
		{
			// The slot has already been added to TBXFingers; if the store fails, the catch removes
			// it again so that the list matches the store.
			try
			{
				DataSource ds = DataContext as DataSource;
				WaitWindow.WaitFor(delegate
				{
					ds.IdentifiedUser.AddPBAFinger(e.NewValue);
				}, null);

                if (IsWinBio || ds.SimpleView)
                    Apply();
                else
				    _isDirty = true;
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
				TBXFingers.Remove(e.NewValue);
			}
		}

		void TBXFingerRemoved(object sender, RoutedPropertyChangedEventArgs<byte> e)
		{
			// The reverse of TBXFingerAdded: on failure the slot is put back into TBXFingers.
			try
			{
				DataSource ds = DataContext as DataSource;
				WaitWindow.WaitFor(delegate
				{
					ds.IdentifiedUser.DeletePBAFinger(e.NewValue);
				}, null);

                if (IsWinBio || ds.SimpleView)
				    Apply();
                else
                    _isDirty = true;
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
				TBXFingers.Add(e.NewValue);
			}
		}


		#endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }


        #endregion

        #region Fingers

        public void LoadFingerData(DataSource ds)
        {
            // Pending operations are discarded before reading, so the lists show what is stored.
            // This runs on activation, after manual enroll, and when a commit fails.
            if (ds.IdentifiedUser != null && ds.CurrentUserId.IsEnrolled)
                ds.IdentifiedUser.FinishEnrollmentOperations(false);

            ObservableCollection<byte> fl = new ObservableCollection<byte>();

            // Populate fp with stored fingers from template file on record
            List<uint> fps = (ds.IdentifiedUser != null && ds.CurrentUserId.IsEnrolled) ? ds.IdentifiedUser.EnrolledFingers : new List<uint>();

            foreach (uint id in fps)
            {
                fl.Add((byte)id);
            }
            // Assigning a new collection fires Fingers_changed, which refreshes every derived
            // visibility flag.
            Fingers = fl;

            for (byte i = 0; i < 10; i++)
                if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                    ToolTips[i] = fl.Contains(i) ? InfraTools.GetString("DeleteTTSim") : InfraTools.GetString("HowToEnrollSim");
                else
                    ToolTips[i] = fl.Contains(i) ? InfraTools.GetString("DeleteTT") : InfraTools.GetString("HowToEnroll");

            fl = new ObservableCollection<byte>();
            // TBX fingers are loaded only while TBX is visible; otherwise the list is empty.
            fps = (ds.IdentifiedUser != null && ds.IsTBXVisible) ? ds.IdentifiedUser.EnrolledPBAFingers : new List<uint>();

            foreach (uint id in fps)
            {
                fl.Add((byte)id);
            }
            TBXFingers = fl;

            AppLaunchFingers.Clear();
            if (ds.IdentifiedUser != null && ds.CurrentUserId.IsEnrolled)
            {
            Dictionary<uint, ArrayList> aps = ds.IdentifiedUser.Applications;
            foreach (KeyValuePair<uint, ArrayList> ap in aps)
            {
                AppLaunchFingers.Add(ap.Key);
            }
            }
        }
        #endregion

		#region Manual Enroll

		void EnrollBtn_Click(object sender, RoutedEventArgs e)
		{
			// Enrolls the user without capturing a finger. Unlike PreviewFingerAdded, it does not
			// mark the page dirty.
			DataSource ds = DataContext as DataSource;

		    try
		    {
				QlClr.User user = null;
				WaitWindow.WaitFor(delegate
				{
				user = ds.CurrentUserId.Enroll();
				}, null);
				ds.IdentifiedUser = user;
				ds.OnPropertyChanged(new PropertyChangedEventArgs("IsUserEnrolled"));
				OnPropertyChanged(new PropertyChangedEventArgs("ImportFingersNeeded"));
				LoadFingerData(ds);

				IntPtr pSecretIn = Marshal.SecureStringToBSTR(ds.WindowsPassword);
				try
				{
					user.WindowsPassword = Marshal.PtrToStringBSTR(pSecretIn);
				}
				finally
				{
					Marshal.ZeroFreeBSTR(pSecretIn);
				}
                UpdateLinks(ds);
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
		}
		}

         #endregion

		#region helpers

		void UpdateLinks(DataSource ds)
		{
            // Builds "/Name|PageId/" entries separated by \r, with a double \r for a blank line.
            // When Applications will not activate, its segment is empty and the next text is "/"
            // followed by the Settings name and "|Settings/".
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" + "\r/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
                "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName()+ "|Applications/\r/" : "") +
                ds.GetPage("Settings").GetName() + "|Settings/\r" + "/"+ ds.GetPage("Help").GetName() + "|Help/\r" + "\r";
            // This is needed by login password reset utility to move users to the tutorial during their first log-on.
            if (ds.GetPage("HelpTutorial") != null)
                ds.Links += "/" + ds.GetPage("HelpTutorial").GetName() + "|HelpTutorial/";
		}

		void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
		{
		    FocusHelper.Focus(FocusHelperButton);
		}

		bool Apply()
		{
			// In simple view a fully emptied user is deleted through the DeleteUser command and
			// counted as success. Otherwise a warning is shown and false keeps the caller on the
			// page.
			if (DeletedFingers)
			{
				if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
				{
					// Kiosk mode does not have a Save button. User opted to delete User and exit.
					if (MainWindow.DeleteUser.CanExecute(null))
						MainWindow.DeleteUser.Execute(this);
					return true;
				}

				// This happens when user removes his last finger individually
				MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("ApplyDeleted"), 
					InfraTools.GetString("Caption"), 
					MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}

			DataSource ds = DataContext as DataSource;

			try
			{
				WaitWindow.WaitFor(delegate
				{
					// Commits pending operations, removes a user with no fingers, runs
					// AutoExportUser when it can execute, and clears the dirty flag.
					ds.IdentifiedUser.FinishEnrollmentOperations(true);
				}, null);
                DeleteUserWithNoFinger(ds);
				if (MainWindow.AutoExportUser.CanExecute(null))
					MainWindow.AutoExportUser.Execute(null);
				_isDirty = false;
				return true;
			}
			catch (Exception ex)
			{
                // On failure the error is shown only when DeviceBio is non-zero or TBX is enabled;
                // the lists are reloaded from the store and the result still counts as success.
                if (ds.BioFrame.DeviceBio != 0 || ds.BioFrame.IsTBXEnabled)
					InfraTools.ShowError(Application.Current.MainWindow, ex);
                LoadFingerData(ds);
                DeleteUserWithNoFinger(ds);
				if (MainWindow.AutoExportUser.CanExecute(null))
					MainWindow.AutoExportUser.Execute(null);
				_isDirty = false;
                return true;
			}
		}

        private void DeleteUserWithNoFinger(DataSource ds)
        {
            // Delete the user template if there are no more fingers.
            // Do not process under the following condition -
            // User was enrolled, but removed all fingers before Apply was pressed. In this case, the final operation
            // persisted to database is finger deletion.  _initialFingerCount tells us if we started off with fingers and 
            // ended up with none. If we started off with none and ended up with none, then continue.
            if (ds.IdentifiedUser.EnrolledFingers.Count == 0 && _initialFingerCount == 0)
            {
                // The Windows password is copied into a new SecureString before the delete and put
                // back on the DataSource afterwards, so it survives the cleared user.
                SecureString secPass = new SecureString();
                // preserve the windows password
                if (ds.IdentifiedUser != null)
                {
                    string sStr = ds.IdentifiedUser.WindowsPassword;
                    foreach (char cr in sStr)
                        secPass.AppendChar(cr);
                }
                WaitWindow.WaitFor(delegate
                {
                    ds.CurrentUserId.Delete();
                }, null);

                ds.IsUserEnrolled = false;
                ds.IdentifiedUser = null;
                ds.IsUserPrepared = true;
                ds.WindowsPassword = secPass;
                UpdateLinks(ds);
            }
        }

		void OnSaveAndContinue(object sender, RoutedEventArgs e)
		{
			DataSource ds = DataContext as DataSource;
			// Apply runs only when something is pending; if it returns false the page stays.
			if (!_isDirty || Apply())
			{
                if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                {
                    // We must never view the Status screen.
                    ds.CurrentPage = ds.GetPage("StartPage"); // put up the begin/verify page 
                }
                else
                {
				IPage statusPage = ds.GetPage("Status");
					ds.CurrentPage = (statusPage != null) ? statusPage : ds.GetPage("StartPage"); // put up the begin/verify page 
                }
			}
		}

		void Next_Click(object sender, RoutedEventArgs e)
		{
			DataSource ds = DataContext as DataSource;

			// With exactly one finger, answering Yes to the prompt stays on the page to enroll
			// more.
			if (OneFinger)
			{
				if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("MoreFingerQ"), 
                    InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
					return;
			}

			IPage page = ds.GetPage("PasswordBank");
			if (page != null)
			{
			    // Before navigating, PasswordBank is told to take up the user whenever that page
			    // exists, even when NextPageName leads elsewhere.
			    page.CustomAction("SetUser");
			}
			ds.CurrentPage = ds.GetPage(NextPageName);
		}

		#endregion
	}
}
