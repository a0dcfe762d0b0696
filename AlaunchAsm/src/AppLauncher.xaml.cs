using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ControlCenter;
using ControlCenter.DragDrop;
using QlClr;

namespace AlaunchAsm
{
    /// <summary>
    /// The application launcher: which application each enrolled finger of the identified user
    /// starts (User.Applications). An entry comes from the palette (the actions, the saved web
    /// registrations and the templates, dropped on a finger's row), from WebRegList or from
    /// FileInput (for the selected finger), and is removed again with Remove or FileInput's Delete.
    /// </summary>
    public partial class AppLauncher : UserControl, IPage, IDropTargetAdvisor
    {
        /// <summary>
        /// Opens the password bank's registration page for the registration whose guid is the
        /// parameter (the Edit menu of the palette's web registrations).
        /// </summary>
        public static RoutedCommand EditRegistrationCmd = new RoutedCommand("EditRegistration", typeof(AppLauncher));

        // The actions AppLaunchDragDropAdvisor maps to a record type, besides the web registrations.
        static readonly string[] _actions = { "Lock", "Logoff", "ControlCenter", "Hibernate", "Startmenu", "Biomenu" };

        internal DataSource _dataSource;
        // The password bank's store and types, loaded by reflection so that this module needs no
        // reference to PasswordBankClr (WebRegList and AppLaunchPbStuff read them).
        internal object _pbClrImpl;
        internal Type _pbClrImplType;
        internal Type _registrationFolderType;
        internal Type _registrationType;
        internal Type _webRegistrationType;

        WebRegList _webRegList;
        UIElement _targetUI;
        // The finger of each row of _fingerList.
        List<uint> _fingerIds = new List<uint>();
        List<DragIcon> _actionIcons = new List<DragIcon>();
        ObservableCollection<DragIcon> _palette = new ObservableCollection<DragIcon>();

        public ObservableCollection<DragIcon> Palette
        {
            get { return _palette; }
        }

        public AppLauncher()
        {
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(EditRegistrationCmd, OnEditRegistration));
            DragDropManager.SetDropTargetAdvisor(this, this);
        }

        public bool NeedsUserVerified()
        {
            return true;
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            _dataSource = ds;
            _pbClrImplType = Type.GetType("PasswordBankClr.PbClrImpl, PasswordBankClr", true);
            _registrationFolderType = Type.GetType("PasswordBankClr.RegistrationFolder, PasswordBankClr", true);
            _registrationType = Type.GetType("PasswordBankClr.Registration, PasswordBankClr", true);
            _webRegistrationType = Type.GetType("PasswordBankClr.WebRegistration, PasswordBankClr", true);
            _pbClrImpl = Activator.CreateInstance(_pbClrImplType);
            dragIconDesc.Text = InfraTools.GetString("AppLaunchDragDesc");

            foreach (string action in _actions)
            {
                DragIcon icon = new DragIcon();
                icon.Action = action;
                icon.Text = icon.Description = InfraTools.GetString("AppLaunch" + action);
                icon.Cursor = Cursors.Hand;
                icon.ToolTip = dragIconDesc.Text;
                icon.Image = LoadSkinImage(action + ".png");
                _actionIcons.Add(icon);
            }
        }

        /// <summary>
        /// Reads the fingers, their applications and the password bank's registrations again.
        /// </summary>
        private void MakePageContent()
        {
            int selected = Math.Max(0, _fingerList.SelectedIndex);
            _fingerList.Items.Clear();
            _fingerIds.Clear();
            Dictionary<uint, ArrayList> apps = _dataSource.IdentifiedUser.Applications;
            foreach (uint finger in _dataSource.IdentifiedUser.EnrolledFingers)
            {
                string title = InfraTools.GetString("AppLaunchFree");
                ArrayList records;
                if (apps.TryGetValue(finger, out records) && records.Count > 0)
                    title = ((ApplicationRecord)records[0]).mTitle;
                // ListBoxItems of their own are logical children of the list, so a click on a row
                // finds this page as the drop target of an icon picked up by a click (DragIcon).
                _fingerList.Items.Add(new ListBoxItem() { Content = String.Format(InfraTools.GetString("AppLaunchFinger"), finger, title) });
                _fingerIds.Add(finger);
            }
            if (_fingerIds.Count > 0)
                _fingerList.SelectedIndex = Math.Min(selected, _fingerIds.Count - 1);

            // The list is a window that is never shown; the one it replaces is closed, or the
            // application would keep it.
            if (_webRegList != null)
                _webRegList.Close();
            _webRegList = new WebRegList(this);
            _palette.Clear();
            foreach (DragIcon icon in _actionIcons)
                _palette.Add(icon);
            foreach (DragIcon icon in _webRegList.Registrations)
                _palette.Add(icon);
            foreach (DragIcon icon in _webRegList.Templates)
                _palette.Add(icon);
        }

        /// <summary>
        /// The finger's one application is replaced by record.
        /// </summary>
        private void Assign(uint finger, ApplicationRecord record)
        {
            _dataSource.IdentifiedUser.Applications[finger] = new ArrayList() { record };
            MakePageContent();
        }

        /// <summary>
        /// Assigns the saved web registration with that guid, or the one chosen in WebRegList when
        /// guid is null or unknown; a template is first copied into the password bank.
        /// </summary>
        private void AssignWebReg(uint finger, string guid)
        {
            WebRegList dlg = new WebRegList(_webRegList);
            dlg.Owner = Application.Current.MainWindow;
            bool? ok = dlg.ShowDialog(guid);
            // A known guid resolves without showing the list; it is closed, or the application
            // would keep it.
            dlg.Close();
            if (ok != true)
                return;
            ApplicationRecord ar = new ApplicationRecord(ApplicationRecordType.ActionWebReg);
            ar.mApplication = "WebReg";
            ar.mRecordTypeParameter = (string)_registrationType.InvokeMember("mGuid", BindingFlags.GetField, null, dlg._selected._content, null);
            ar.mParameters = ar.mTitle = (string)_registrationType.InvokeMember("mName", BindingFlags.GetField, null, dlg._selected._content, null);
            Assign(finger, ar);
        }

        private void OnWebReg(object sender, RoutedEventArgs e)
        {
            if (_fingerList.SelectedIndex >= 0)
                AssignWebReg(_fingerIds[_fingerList.SelectedIndex], null);
        }

        /// <summary>
        /// Edits the selected finger's program, or enters a new one when it has none; a new
        /// program starts in the user's documents folder unless another one is given.
        /// </summary>
        private void OnProgram(object sender, RoutedEventArgs e)
        {
            if (_fingerList.SelectedIndex < 0)
                return;
            uint finger = _fingerIds[_fingerList.SelectedIndex];
            ArrayList records;
            ApplicationRecord ar = null;
            if (_dataSource.IdentifiedUser.Applications.TryGetValue(finger, out records) && records.Count > 0)
                ar = (ApplicationRecord)records[0];
            bool isNew = ar == null || ar.mRecordType != ApplicationRecordType.Custom;

            FileInput fi = new FileInput(isNew);
            fi.Owner = Application.Current.MainWindow;
            if (isNew)
                fi.AppDirectory = SpecialFolder.GetSpecialFolder(SpecialFolders.Personal);
            else
            {
                fi.AppTitle = ar.mTitle;
                fi.AppFile = ar.mApplication;
                fi.AppParameters = ar.mParameters;
                fi.AppDirectory = ar.mRecordTypeParameter;
            }
            if (fi.ShowDialog() != true)
                return;
            if (fi.WantDelete)
            {
                OnRemove(sender, e);
                return;
            }
            ar = new ApplicationRecord(ApplicationRecordType.Custom);
            ar.mTitle = fi.AppTitle;
            ar.mApplication = fi.AppFile;
            ar.mParameters = fi.AppParameters;
            ar.mRecordTypeParameter = fi.AppDirectory;
            Assign(finger, ar);
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            if (_fingerList.SelectedIndex < 0)
                return;
            _dataSource.IdentifiedUser.Applications.Remove(_fingerIds[_fingerList.SelectedIndex]);
            MakePageContent();
        }

        private void OnEditRegistration(object sender, ExecutedRoutedEventArgs e)
        {
            IPage page = _dataSource.GetPage("PasswordBankRegistration");
            if (page == null)
                return;
            _dataSource.CurrentPage = page;
            page.CustomAction((string)e.Parameter);
        }

        private BitmapSource LoadSkinImage(string file)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(Skin.GetSkinPath() + "/" + file, UriKind.RelativeOrAbsolute);
            img.EndInit();
            return img;
        }

        #region IDropTargetAdvisor Members

        public UIElement TargetUI
        {
            get { return _targetUI; }
            set { _targetUI = value; }
        }

        public bool IsValidDataObject(IDataObject obj)
        {
            return obj.GetDataPresent("AppLaunchDnD");
        }

        /// <summary>
        /// An icon dropped on a finger's row is assigned to that finger; web registrations and
        /// templates go through WebRegList, which resolves their guid without showing itself.
        /// </summary>
        public bool OnDropCompleted(IDataObject obj, Point dropPoint)
        {
            ListBoxItem row = InfraTools.FindParentElement<ListBoxItem>(InputHitTest(dropPoint) as FrameworkElement);
            int index = row == null ? -1 : _fingerList.Items.IndexOf(row);
            if (index < 0)
                return false;
            ApplicationRecord ar = (ApplicationRecord)obj.GetData("AppLaunchDnD");
            if (ar.mRecordType == ApplicationRecordType.ActionWebReg || ar.mRecordType == ApplicationRecordType.ActionWebRegTempl)
                AssignWebReg(_fingerIds[index], ar.mRecordTypeParameter);
            else
                Assign(_fingerIds[index], ar);
            return true;
        }

        #endregion

        #region IPage Members

        public void LinkFired(byte number)
        {
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("ApplicationLauncher");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("ApplicationLauncherDesc");
        }

        public Array GetLinks()
        {
            return new string[10];
        }

        public BitmapSource GetIcon()
        {
            return LoadSkinImage("calaunch.png");
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            return new PagePresenter { ChildPage = this };
        }

        public virtual double GetMaxHeight()
        {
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
            return "AppLauncher";
        }

        public virtual void OnActivated(IPage lastPage)
        {
            MakePageContent();

            DataSource ds = (DataSource)DataContext;
            ds.Instructions = InfraTools.GetString("AppLaunchInstructions");
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                       "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" +
                       "\r/" + ds.GetPage("Applications").GetName() + "|Applications/" +
                       "\r/" + ds.GetPage("Settings").GetName() + "|Settings/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|Help/";
        }

        /// <summary>
        /// Shown once the user has enrolled fingers.
        /// </summary>
        public virtual bool WillActivate()
        {
            return ((DataSource)DataContext).IsUserEnrolled;
        }

        public virtual void CustomAction(string param)
        {
        }

        public virtual bool IsAvailable()
        {
            return true;
        }

        #endregion

        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(_fingerList);
        }
    }
}
