/*
 * Edits one password-bank registration, a web-form or dialog login entry, and saves it back.
 * CustomAction opens the page: after optional user verification it creates a PbClrImpl bound to
 * the current passport, loads the registration named by its parameter, wraps it in a
 * PbRegistration under its folder, and makes the page current. The bound properties read and write
 * fields of the shared _registration object directly, raise PropertyChanged and set IsDirty, while
 * the radio-button handlers and OnRegistrationChanged keep the derived flags in step. OnApply
 * commits through RegistrationItem and _pbclr, so CustomAction must have run first.
 * IsChangePossible asks the user before unsaved edits are left.
 */
namespace PasswordBankAsm
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ControlCenter;
    using PasswordBankClr;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Text;

    public partial class PasswordBankRegistration : UserControl, ControlCenter.IPage, System.ComponentModel.INotifyPropertyChanged
    {
        public static readonly ICommand SelectCmd = new RoutedCommand("Select", typeof(PasswordBankRegistration));
        public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(PasswordBankRegistration));

        public bool NeedsUserVerified()
        {
            return true; // makes no sense to import it without verification
        }

        public PasswordBankRegistration()
        {
            InitializeComponent();
            IsDirty = false;
            RegisterCommands();
        }

        private void RegisterCommands()
        {
            // activate the link
            this.CommandBindings.Add(new CommandBinding(SelectCmd, OnSelect, CanSelect));
            // apply changes
            this.CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply, CanApply));
        }


        private void OnSelect(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Enabled only when mAutoSubmit is neither No nor Default, for example NoWithDesktopFocus.
        /// If an exception is swallowed, CanExecute keeps its default of false.
        /// </summary>
        private void CanSelect(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = IsAutoSubmit && !IsAutoSubmitUsingEnter;
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Applying always clears IS_TEMPLATE before the item is updated. The in-memory item is
            // updated before _pbclr writes the changes out.
            Registration.mFlags &= ~RegFlags.IS_TEMPLATE;
            RegistrationItem.Update(Registration);
            _pbclr.WriteChanges();

            // Auto-export runs only when the main window's command reports that it can execute.
            if (MainWindow.AutoExportUser.CanExecute(null))
            {
                MainWindow.AutoExportUser.Execute(null);
            }

            // Cleared before focusing and navigating back, so the page no longer reports pending
            // edits.
            IsDirty = false;
            FocusHelper.Focus(txtRegName);

            if (MainWindow.BackPageCmd.CanExecute(null))
                MainWindow.BackPageCmd.Execute(null);
        }

        private void CanApply(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsDirty;
        }

        public void LinkFired(byte number)
        {

        }


        /// <summary>
        /// Yes saves through OnApply, which ignores its null arguments. No discards the edits.
        /// Cancel or closing the box returns false and keeps this page.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            if (IsDirty)
            {
                //store
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        IsDirty = false;
                        return true;
                    case MessageBoxResult.Yes:
                        // OnApply also clears the flag, so the edits are applied once and the page
                        // reads as clean afterwards.
                        IsDirty = false;
                        OnApply(null, null);
                        return true;
                    default:
                        return false;
                }
            }
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("PbRegistrationName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("PbRegistrationDescription");
        }


        public Array GetLinks()
        {
            // Ten entries, all null, so the page adds no links of its own.
            const byte count = 10;
            string[] linkArray = new string[count];
            return linkArray;
        }


        public BitmapSource GetIcon()
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            // The icon path is built from the current skin path and may resolve as relative or
            // absolute.
            bmp.UriSource = new Uri(Skin.GetSkinPath() + "/cslogon.png", UriKind.RelativeOrAbsolute);
            bmp.EndInit();
            return bmp;
        }


        public BitmapSource GetIcon2()
        {
            return null;
        }


        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }

        public virtual double GetMaxHeight()
        {
            // Measuring against an unbounded size yields the control's natural size, so the
            // returned height is unconstrained by its container.
            this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "PasswordBankRegistration";
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {
            DataSource ds = (DataSource)DataContext;

            // verify the user first if the policy demands it
            if (InfraTools.GetUserPolicy("VerifyUserAlways") == 1)
            {
                if (!ds.CheckEnrolledFingers() || !InfraTools.VerifyUser(ds.CurrentUserId))
                    return;
            }

            // A new PbClrImpl is created on each call and bound to the passport of the current
            // data source.
            PbClr = new PbClrImpl();
            IntPtr passport = PasswordBank.GetCurrentPassport(ds);
            _pbclr.SetPassport(passport);

            // This value is replaced when RegistrationItem is set below. When it is null the page
            // is not shown.
            Registration = _pbclr.GetRegistration(param);
            if (Registration is null)
                return;

            // A separate PbHelper, with its own _pbclr set to the same passport, uses the
            // PasswordBank page's resources so the item tree built below can be created.
            PasswordBank bankPage = (PasswordBank)ds.GetPageNoProxy("PasswordBank");
            PbHelper helper = new PbHelper(this, bankPage.Resources);
            helper._pbclr.SetPassport(passport);

            PbItems items = new PbItems(helper, Dispatcher);
            // The registration is looked up again by the same param in a freshly built item tree,
            // only to find its parent folder. The new item wraps _registration, not the found
            // entry, and sits one level below that folder.
            PbRegistration found = items.Root.FindRegistration(param);
            PbFolder folder = (PbFolder)found.Parent;
            RegistrationItem = new PbRegistration(helper, items, _registration, folder, folder.Level + 1);

            ds.CurrentPage = this;
        }

        public virtual bool IsAvailable()
        {
            return true;
        }

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            try
            {
                // Each entry has the form "/name|PageId/", with entries separated by \r and a
                // blank line after the start page. If any GetPage call throws, the whole
                // assignment is skipped and ds.Links keeps its old value.
                ds.Links = "/" +
                    ds.GetPage("StartPage").GetName() + "|StartPage/\r\r" +             // jump to main menu
                    "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +           // navigate links
                    "/" + ds.GetPage("Applications").GetName() + "|Applications/\r" +
                    "/" + ds.GetPage("Settings").GetName() + "|Settings/\r" +
                    "/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            catch (Exception)
            {
            }
            // The child field editor gets the same registration object on every activation, and
            // activation itself is not counted as an edit.
            regfields.Registration = _registration;
            IsDirty = false;
        }

        public bool IsDirty
        {
            get { return _dirty; }
            set { _dirty = value; OnPropertyChanged("IsDirty"); }
        }

        /// <summary>
        /// Every derived property reads _registration, so a change notification is raised for each
        /// of them. The radio buttons are then set to match the new values.
        /// </summary>
        public Registration Registration
        {
            get { return _registration; }
            set
            {
                _registration = value;
                OnPropertyChanged("RegistrationName");
                OnPropertyChanged("IsWebRegistration");
                OnPropertyChanged("IsDlgRegistration");
                OnPropertyChanged("IsAutoSubmit");
                OnPropertyChanged("IsAutoSubmitUsingEnter");
                OnPropertyChanged("WebformName");
                OnPropertyChanged("WebformUrl");
                OnPropertyChanged("FramesetUrl");
                OnPropertyChanged("DlgCaption");
                OnPropertyChanged("IsFramesetWebRegistration");
                OnPropertyChanged("UseFramesetForSubmit");
                OnPropertyChanged("IsVisibleInBm");
                OnPropertyChanged("HasNoPwdFields");

                if (UseFramesetForSubmit)
                    radioFramesetBtn.IsChecked = true;
                else
                    radioFrameBtn.IsChecked = true;
                if (IsAutoSubmitUsingEnter)
                    radioEnterBtn.IsChecked = true;
                else
                    radioCustomBtn.IsChecked = true;
            }
        }

        public PbRegistration RegistrationItem
        {
            get { return _registrationItem; }
            // A null item gives a null Registration, and the derived getters then return empty
            // strings or false.
            set { _registrationItem = value; Registration = _registrationItem is null ? null : _registrationItem.PbClrRegistration; OnPropertyChanged("RegistrationItem"); }
        }

        public PbClr PbClr
        {
            set { _pbclr = value; }
        }

        public string RegistrationName
        {
            get
            {
                return _registration is null ? "" : _registration.mName;
            }
            set
            {
                // A missing registration or an unchanged name is ignored.
                if (_registration is null || value == _registration.mName)
                    return;

                string legalname = value;

                // The current name is checked against the parent folder's GUID. legalname may come
                // back replaced by a corrected name.
                PasswordBankClr.ValidationResult rc = _pbclr.GetValidRegistrationName(RegistrationItem.ParentGuid, _registration.mName, ref legalname);

                // If accepted, the corrected name is stored and shown in the text box when it
                // differs from the typed one. If rejected, the text box shows the stored name
                // again.
                if (PbHelper.ProcessValidationResult(rc, null, value, legalname))
                {
                    _registration.mName = legalname;
                    OnPropertyChanged("RegistrationName");
                    IsDirty = true;

                    if (legalname != value)
                        txtRegName.Text = legalname;
                }
                else
                    txtRegName.Text = _registration.mName; // revert
            }
        }

        public bool IsWebRegistration
        {
            get { return _registration is WebRegistration; }
        }

        public bool IsDlgRegistration
        {
            get { return _registration is DlgRegistration; }
        }

        public bool IsFramesetWebRegistration
        {
            // A web registration counts as frameset-based as soon as its frameset URL is
            // non-empty.
            get { return IsWebRegistration && ((WebRegistration)_registration).mFrameSetUrl.Length > 0; }
        }

        public bool UseFramesetForSubmit
        {
            get { return IsWebRegistration && ((WebRegistration)_registration).mUrl == FrameUsage.FRAMESET; }
            // The mUrl field holds a FrameUsage value: true stores FRAMESET and false stores
            // IFRAME. For non-web registrations the value is ignored and nothing is marked dirty.
            set { if (IsWebRegistration) { ((WebRegistration)_registration).mUrl = (value) ? FrameUsage.FRAMESET : FrameUsage.IFRAME; OnPropertyChanged("UseFramesetForSubmit"); IsDirty = true; } }
        }


        public string WebformName
        {
            get { return IsWebRegistration ? ((WebRegistration)_registration).mFormName : ""; }
        }

        public string WebformUrl
        {
            get { return IsWebRegistration ? ((WebRegistration)_registration).mFrameUrl : ""; }
            set { if (IsWebRegistration) { ((WebRegistration)_registration).mFrameUrl = value; OnPropertyChanged("WebformUrl"); IsDirty = true; } }
        }

        public string FramesetUrl
        {
            get { return IsWebRegistration ? ((WebRegistration)_registration).mFrameSetUrl : ""; }
            set { if (IsWebRegistration) { ((WebRegistration)_registration).mFrameSetUrl = value; OnPropertyChanged("FramesetUrl"); IsDirty = true; } }
        }

        public bool IsVisibleInBm
        {
            get { return IsWebRegistration && ((WebRegistration)_registration).mIsVisible; }
            set { if (IsWebRegistration) { ((WebRegistration)_registration).mIsVisible = value; OnPropertyChanged("IsVisibleInBm"); IsDirty = true; } }
        }


        public string DlgCaption
        {
            get { return IsDlgRegistration ? ((DlgRegistration)_registration).mCaption : ""; }
        }


        public bool IsAutoSubmit
        {
            get { return _registration is null ? false : _registration.mAutoSubmit != AutoSubmitType.No; }
            set
            {
                // True stores Default, meaning submit by Enter, and false stores No. Turning
                // auto-submit on therefore replaces any earlier NoWithDesktopFocus choice with
                // Default.
                _registration.mAutoSubmit = value ? AutoSubmitType.Default : AutoSubmitType.No; OnPropertyChanged("IsAutoSubmit"); IsDirty = true;
            }
        }

        public bool IsAutoSubmitUsingEnter
        {
            get { return (_registration is null) ? false : _registration.mAutoSubmit == AutoSubmitType.Default; }
            set
            {
                // A three-way mapping. When auto-submit is off, No is kept whatever the value.
                // Otherwise true gives Default and false gives NoWithDesktopFocus. For example,
                // Default set to false yields NoWithDesktopFocus.
                _registration.mAutoSubmit = !IsAutoSubmit ? AutoSubmitType.No : value ? AutoSubmitType.Default : AutoSubmitType.NoWithDesktopFocus;
                OnPropertyChanged("IsAutoSubmitUsingEnter");
                IsDirty = true;
            }
        }

        public bool HasNoPwdFields
        {
            // True only when the NO_PWDVALUE bit is set in the flags.
            get { return _registration is null ? false : ((_registration.mFlags & RegFlags.NO_PWDVALUE) != 0); }
            set
            {
                if (value)
                    _registration.mFlags |= RegFlags.NO_PWDVALUE;
                else
                    _registration.mFlags &= ~RegFlags.NO_PWDVALUE;

                OnPropertyChanged("HasNoPwdFields");
            }
        }

        public BitmapSource NopwdIcon
        {
            get
            {
                return VistaBridge.UI.StockIcons.Warning;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }


        /// <summary>
        /// Recomputes the flags from every field. IS_OTP is set if any field fills by OTP or prompt
        /// OTP. hasPasswdValue starts true and turns false only while NO_PWDVALUE is set and a
        /// unique-fill text, password or combo-box field has empty text.
        /// </summary>
        private void OnRegistrationChanged(object sender, EventArgs e)
        {
            IsDirty = true;

            // check for OTP fields
            bool hasOtp = false;
            bool hasPasswdValue = true;
            foreach (RegistrationField pc in Registration.mFields)
            {
                if (pc.mFillType == FillType.FILL_OTP || pc.mFillType == FillType.FILL_PROMPT_OTP)
                    hasOtp = true;

                // Except NO_PWDVALUE
                if (HasNoPwdFields &&
                    pc.mFillType == FillType.FILL_UNIQUE)
                {
                    if (pc.mFieldType == FieldType.FT_TEXT ||
                        pc.mFieldType == FieldType.FT_PASSWORD ||
                        pc.mFieldType == FieldType.FT_IECOMBOBOX)
                    {
                        if (String.IsNullOrEmpty(pc.mFieldText))
                            hasPasswdValue = false;
                    }

                }
            }

            // set flag accordingly
            if (hasOtp)
                Registration.mFlags |= RegFlags.IS_OTP;
            else
                Registration.mFlags &= ~RegFlags.IS_OTP;

            // HasNoPwdFields is set but the plain text inputs all hold a value - drop the option
            if (HasNoPwdFields)
            {
                if (hasPasswdValue)
                    HasNoPwdFields = false;
            }

        }

        private void OnFrameGroupChange(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so a null state counts as the frame button being chosen.
            UseFramesetForSubmit = radioFramesetBtn.IsChecked == true;
            OnRegistrationChanged(sender, e);
        }

        private void OnSubmitGroupChange(object sender, RoutedEventArgs e)
        {
            // If the custom button is unchecked, Enter submission is stored. If it is checked or
            // null, false is passed, which yields NoWithDesktopFocus while auto-submit is on.
            IsAutoSubmitUsingEnter = radioCustomBtn.IsChecked == false;
            OnRegistrationChanged(sender, e);
        }

        /// <summary>
        /// Loading the control is not an edit, so the dirty flag is reset.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            IsDirty = false;
        }

        /// <summary>
        /// Runs on every visibility change, whether the page is shown or hidden.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            ControlCenter.FocusHelper.Focus(txtRegName);
        }

        /// <summary>
        /// Null until CustomAction assigns it through the PbClr property. OnApply and the
        /// RegistrationName setter depend on it.
        /// </summary>
        PasswordBankClr.PbClr _pbclr;
        Registration _registration;
        PbRegistration _registrationItem;
        bool _dirty;

    }
}
