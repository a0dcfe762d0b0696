/*
 * Shows the password slots whose status is Available for the identified user and lets the user
 * assign or unassign each one through a check box. Initialize stores the DataSource as
 * DataContext, which every other member casts back and reads. OnActivated and OnReset call
 * ResetData, which reads slot statuses and assignments and rebuilds the bound TBXPasswordItem
 * array. The check box handlers ask for a password or a confirmation, then mark the item and the
 * page dirty. Apply writes the dirty items, and IsChangePossible offers to save them before the
 * user leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using QlClr;

namespace ControlCenter
{
    public partial class TBXPassword : UserControl, IPage, INotifyPropertyChanged
    {
        public bool NeedsUserVerified()
        {
            // Always true, so this page requires a verified user.
            return true; 
        }

        public TBXPasswordItem[] TBXPasswordList
        {
            get { return (TBXPasswordItem[]) GetValue(TBXPasswordListProperty); }
            // ResetData replaces the whole array; it is never edited in place, so bindings see the
            // change.
            set { SetValue(TBXPasswordListProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TBXPasswordList.  This enables animation, styling, binding, etc...
        public static DependencyProperty TBXPasswordListProperty =
            DependencyProperty.Register("TBXPasswordList", typeof(TBXPasswordItem[]), typeof(TBXPassword), new PropertyMetadata(new TBXPasswordItem[0]));

        private bool _isDirty = false;
        public bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; OnPropertyChanged(new PropertyChangedEventArgs("IsDirty")); }
        }

        /// <summary>
        /// Recomputed on every read; any exception, such as a DataContext that is not a DataSource,
        /// yields false.
        /// </summary>
        public bool IsElevated
        {
            get
            {
                try
                {
                    DataSource ds = (DataSource)DataContext;
                    // && binds tighter than ||, so an administrator is elevated even when no
                    // DataSource is set.
                    return (InfraTools.IsAdministrator || ds != null && ds.Settings.IsElevated);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            // The assigned value is ignored; setting it only raises the notification so bindings
            // read the getter again.
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            }
        }

        public TBXPassword()
        {
            InitializeComponent();
        }

        public void LinkFired(byte number) { }
        /// <summary>
        /// Leaving is allowed when nothing is pending. No discards the edits, Yes allows leaving
        /// only if Apply succeeds, and Cancel or closing the box keeps the page.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            DataSource ds = (DataSource)DataContext;
            if (this.IsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                {
                    case MessageBoxResult.No:
                        this.IsDirty = false;
                        return true;

                    case MessageBoxResult.Yes:
                        this.IsDirty = !Apply();
                        return !this.IsDirty;

                    default:
                        return false;
                }
            }
            return true;
        }
        public string GetName() { return InfraTools.GetString("TBXPassword"); }
        public string GetDescription() { return InfraTools.GetString("TBXPasswordDesc"); }
        /// <summary>
        /// Ten null entries, because PagePresenter reads link indexes 0 to 9 from this array.
        /// </summary>
        public Array GetLinks()
        {
            return new string[10];
        }

        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            System.Windows.Media.Imaging.BitmapImage result = new System.Windows.Media.Imaging.BitmapImage();
            result.BeginInit();
            // The icon is loaded from the current skin folder; the path may be relative or
            // absolute.
            result.UriSource = new Uri(Skin.GetSkinPath() + "/cident.png", UriKind.RelativeOrAbsolute);
            result.EndInit();
            return result;
        }

        public System.Windows.Media.Imaging.BitmapSource GetIcon2() { return null; }
        /// <summary>
        /// Setting ChildPage runs PagePresenter's change callback, which copies this page's name,
        /// description, icons and links into the presenter.
        /// </summary>
        public PagePresenter GetPresenter()
        {
            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            return presenter;

        }
        /// <summary>
        /// Must run before any member that casts DataContext to DataSource.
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
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Measuring with unlimited space yields the control's natural size.
        /// </summary>
        public virtual double GetMaxHeight() { this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return this.DesiredSize.Height; }
        public virtual double GetMaxWidth() { this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return this.DesiredSize.Width; }
        public virtual string GetId() { return "TBXPassword"; }
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            ds.Instructions = String.Empty;
            // Navigation links list the start page first with a blank line after it; the
            // Applications entry appears only when that page would activate.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") + ds.GetPage("Settings").GetName() + "|Settings/\r/" + ds.GetPage("Help").GetName() + "|Help/";
            IsElevated = false;
            // Reloading from the device drops any edits that were not applied.
            ResetData(ds.IdentifiedUser, ds.BioFrame);
        }

        private void ResetData(User user, BioFrame bio)
        {
            System.Collections.Generic.List<TBXPasswordItem> list = new System.Collections.Generic.List<TBXPasswordItem>();

            System.Collections.Generic.List<TBXPasswordStatus> passwordList = null;
            System.Collections.Generic.List<bool> assignedPasswords = null;

            // The loop below reads both lists after WaitFor returns, so both must have been filled
            // by then.
            WaitWindow.WaitFor((sender, e) =>
            {
                passwordList = bio.TBXPasswordStatuses;
                assignedPasswords = user.AssignedPBAPasswords;
            }, null);

            // Only Available slots get items, and Index keeps the slot position; statuses
            // [Unassigned, Available, Available] give items with Index 1 and 2, and a slot past
            // the end of assignedPasswords shows as unassigned.
            for (int i = 0; i < passwordList.Count; i++)
                if (passwordList[i] == TBXPasswordStatus.Available)
                {
                    TBXPasswordItem tbxitem = new TBXPasswordItem();
                    tbxitem.Index = i;
                    tbxitem.IsAssigned = i < assignedPasswords.Count ? assignedPasswords[i] : false;
                    tbxitem.Description = TBXPasswordItem.GetPasswordCaption(i, passwordList[0] == TBXPasswordStatus.Unassigned);
                    list.Add(tbxitem);
                }

            TBXPasswordList = list.ToArray();
            // New items start with IsDirty false, so the page starts clean.
            IsDirty = false;
        }

        private void item_IsAssignedChanged(object sender, EventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// The page is offered only to enrolled users.
        /// </summary>
        public virtual bool WillActivate()
        {
            DataSource ds = (DataSource)DataContext;
            return ds.IsUserEnrolled;
        }

        public virtual void CustomAction(string param) { }

        public virtual bool IsAvailable()
        {
            DataSource ds = (DataSource)DataContext;
            return ds.IsTBXPassword;
        }

        /// <summary>
        /// Only items marked dirty are sent: a checked item sends its stored password and an
        /// unchecked one sends an empty string. The values are copied to locals before the lambda
        /// runs. The first exception stops the loop and shows an error; items already sent have
        /// been cleared, so a retry sends only the rest.
        /// </summary>
        private bool Apply()
        {
            DataSource ds = (DataSource)this.DataContext;
            try
            {
                foreach (TBXPasswordItem tbxitem in TBXPasswordList)
                {
                    if (!tbxitem.IsDirty)
                        continue;

                    bool isAssigned = tbxitem.IsAssigned;
                    int index = tbxitem.Index;
                    string pwd = tbxitem.PasswordToAssign;
                    User user = ds.IdentifiedUser;
                    WaitWindow.WaitFor((sender2, e2) =>
                    {
                        if (isAssigned)
                            user.AssignPBAPassword(index, pwd);
                        else
                            user.AssignPBAPassword(index, String.Empty);
                    }, null);

                    tbxitem.IsDirty = false;
                }
            }
            catch (Exception exc)
            {
                InfraTools.ShowError(Application.Current.MainWindow, exc);
                return false;
            }
            return true;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            this.IsDirty = !Apply();
        }

        /// <summary>
        /// Reloads from the device, discarding unapplied check box changes.
        /// </summary>
        private void OnReset(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
            ResetData(ds.IdentifiedUser, ds.BioFrame);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;

            DataSource ds = (DataSource)DataContext;
            TBXPasswordItem item = checkbox.DataContext as TBXPasswordItem;
            if (item == null)
                return;

            // Code sets SilentUpdate just before it reverts IsAssigned, so the event that revert
            // raises is skipped exactly once.
            if (item.SilentUpdate)
            {
                item.SilentUpdate = false;
                return;
            }

            List<TBXPasswordStatus> passwordList = null;
            // The statuses are read again so the dialog can name the slot the same way ResetData
            // does.
            WaitWindow.WaitFor((sender2, e2) =>
            {
                passwordList = ds.BioFrame.TBXPasswordStatuses;
            }, null);

            PasswordDlg dlg = new PasswordDlg(false, String.Format(InfraTools.GetString("TBXPasswordEnterDesc"), TBXPasswordItem.GetPasswordCaption(item.Index, passwordList[0] == TBXPasswordStatus.Unassigned)));
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();

            if (dlg.DialogResult == false)
            {
                // A cancelled dialog unchecks the box silently, and nothing is marked dirty.
                item.SilentUpdate = true;
                item.IsAssigned = false;
                return;
            }

            try
            {
                bool pwdIsVerified = false;
                int index = item.Index;
                string pwd = dlg.Password;
                WaitWindow.WaitFor((sender2, e2) =>
                {
                    // The password is tested against the slot first; a rejected password and a
                    // thrown error both go to the catch, which unchecks the box.
                    pwdIsVerified = BioFrame.GetBioFrame().TestPBAPassword(index, pwd);
                }, null);
                if (pwdIsVerified)
                    item.PasswordToAssign = dlg.Password;
                else
                    throw new Exception("pwd-verify-fail");
            }
            catch (Exception)
            {
                MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("TBXPasswordBadPwd"), InfraTools.GetString("TBXPassword"), MessageBoxButton.OK, MessageBoxImage.Error);
                item.SilentUpdate = true;
                item.IsAssigned = false;
                return;
            }

            // Nothing reaches the device until Apply; the item keeps the password in
            // PasswordToAssign until then.
            item.IsDirty = true;
            this.IsDirty = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;

            TBXPasswordItem item = checkbox.DataContext as TBXPasswordItem;
            if (item == null)
                return;

            if (item.SilentUpdate)
            {
                item.SilentUpdate = false;
                return;
            }

            // Answering No checks the box again silently; Yes leaves the item unassigned, so Apply
            // sends an empty password for it.
            if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("TBXPasswordUnassignConfirm"), InfraTools.GetString("TBXPassword"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                item.SilentUpdate = true;
                item.IsAssigned = true;
                return;
            }

            item.IsDirty = true;
            this.IsDirty = true;
        }

        private void OnManage(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
            // Assigning IsElevated only refreshes bindings; the check below reads the getter
            // again, so the manager opens only if Elevate really elevated.
            if (!IsElevated)
            {
                ds.Elevate();
                IsElevated = true;
            }

            if (IsElevated)
            {
                TBXPasswordManager manager = new TBXPasswordManager();
                manager.Owner = Application.Current.MainWindow;
                manager.ShowDialog();
                // Reloading after the manager closes also drops any unapplied check box changes.
                ResetData(ds.IdentifiedUser, ds.BioFrame);
            }
        }
    }

    /// <summary>
    /// The dependency properties are shown through bindings; the plain fields are bookkeeping for
    /// the page's handlers.
    /// </summary>
    public class TBXPasswordItem : DependencyObject
    {
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(TBXPasswordItem));
        public static readonly DependencyProperty IsAssignedProperty = DependencyProperty.Register("IsAssigned", typeof(bool), typeof(TBXPasswordItem));
        public static readonly DependencyProperty IndexProperty = DependencyProperty.Register("Index", typeof(int), typeof(TBXPasswordItem));

        public string Description
        {
            get { return (string) GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool IsAssigned
        {
            get { return (bool) GetValue(IsAssignedProperty); }
            set { SetValue(IsAssignedProperty, value); }
        }

        public int Index
        {
            get { return (int) GetValue(IndexProperty); }
            set { SetValue(IndexProperty, value); }
        }

        public string PasswordToAssign;
        public bool SilentUpdate;
        public bool IsDirty;

        /// <summary>
        /// Index 0 is the supervisor slot, and index 1 is power-on when the supervisor slot is
        /// unassigned, otherwise user. Higher indexes are disks numbered from 1, so index 2 gives
        /// disk 1.
        /// </summary>
        public static string GetPasswordCaption(int index, bool isSupervisorUnassigned)
        {
            switch (index)
            {
                case 0:
                    return InfraTools.GetString("TBXPasswordPwdSupervisor");
                case 1:
                    return isSupervisorUnassigned ? InfraTools.GetString("TBXPasswordPwdPowerOn") : InfraTools.GetString("TBXPasswordPwdUser");
                default:
                    return String.Format(InfraTools.GetString("TBXPasswordPwdDisk"), index - 1);
            }
        }
    }
}
