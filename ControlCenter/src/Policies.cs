/*
 * Presents security policies as a tree with an admin column and a user column, and writes edited
 * choices back either as bit masks or as individually named policies. On activation the page loads
 * localized texts and the policy layout from policies.xml beside the assembly. FillStructures
 * builds the flat _items list from them, and FillListBox mirrors that list into the bound category
 * tree, where each Policy carries its _items index. Combo-box edits record pending values in
 * _items and set IsDirty. SaveSettings folds those values into the stored masks when the user has
 * elevation. The file also holds the row view models, a helper that enumerates domain trusts
 * through Netapi32, and a user entry that looks up an account picture.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

using System.Collections.ObjectModel;
using ControlCenter.Controls.TreeList;

namespace ControlCenter {
    /// <summary>
    /// Interaction logic for Policies.xaml
    /// </summary>
    public partial class Policies : UserControl, IPage, System.ComponentModel.INotifyPropertyChanged {

        /// <summary>
        /// Same collection instance as TreeListCtrl.ItemsSource; FillListBox clears and refills it
        /// in place rather than replacing it.
        /// </summary>
        PolicyCategories _policyCategories;
        /// <summary>
        /// Admin and user security bit masks read from settings on activation. SaveSettings sets
        /// and clears bits on a copy of them, then stores the result back here as the new baseline.
        /// </summary>
        private UInt32 mAdmin;
        private UInt32 mUser;
        /// <summary>
        /// Flat list in file order, with each category entry followed by its policies. Its
        /// positions are the Policy.Index values given to the tree, so it must keep its order
        /// between FillListBox and the change handlers.
        /// </summary>
        public List<TItem> _items;
        /// <summary>
        /// Translated name and description per id, taken from the XML translations section;
        /// FillStructures looks up every category and policy id here.
        /// </summary>
        public Dictionary<string, TTextItem> _textItems;
        private bool _isDirty;
        private List<string> _policyStates;

        public bool NeedsUserVerified() {
            return false;
        }

        public bool IsDirty {
            get { return _isDirty; }
            set {
                _isDirty = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsDirty"));
            }
        }

        /// <summary>
        /// True when the process runs as administrator or the settings report elevation. Any
        /// exception, such as a DataContext that is not a DataSource, yields false.
        /// </summary>
        public bool IsElevated {
            get {
                try {
                    DataSource ds = (DataSource)this.DataContext;
                    return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
                } catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Choices offered in each state combo box, disable first and then enable, as localized
        /// texts that the change handlers compare against.
        /// </summary>
        public List<string> PolicyStates {
            get { return _policyStates; }
        }

        public Policies() {
            _items = new List<TItem>();
            _textItems = new Dictionary<string, TTextItem>();
            _policyStates = new List<string>();
            _policyStates.Add(InfraTools.GetString("PolicyDisable"));
            _policyStates.Add(InfraTools.GetString("PolicyEnable"));
            InitializeComponent();
        }

        #region IPage members

        public void LinkFired(byte number) {
        }

        /// <summary>
        /// With unsaved edits, asks whether to save. No drops the edits and allows leaving. Yes
        /// allows leaving only when SaveSettings succeeds. Cancel, or any other result, keeps the
        /// page.
        /// </summary>
        public bool IsChangePossible(ref object page) {

            if(_isDirty) {
                switch(MessageBox.Show(System.Windows.Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel)) {
                    case MessageBoxResult.No: {
                            IsDirty = false;
                            return true;
                        }
                    case MessageBoxResult.Yes: {
                            IsDirty = !SaveSettings();
                            return !IsDirty;
                        }
                    case MessageBoxResult.Cancel: {
                            return false;
                        }
                    default: {
                            return false;
                        }
                }
            } else {
                return true;
            }
        }

        public string GetName() {
            return InfraTools.GetString("Policies");
        }

        public string GetDescription() {
            return InfraTools.GetString("PoliciesDesc");
        }

        /// <summary>
        /// Ten empty slots; the page supplies no link texts of its own.
        /// </summary>
        public Array GetLinks() {
            return new string[10];
        }

        public BitmapSource GetIcon() {
            BitmapImage imgIcon = new BitmapImage();
            imgIcon.BeginInit();
            imgIcon.UriSource = new Uri(Skin.GetSkinPath() + "/cssecmod.png", UriKind.RelativeOrAbsolute);
            imgIcon.EndInit();
            return imgIcon;
        }

        public BitmapSource GetIcon2() {
            return null;
        }

        public PagePresenter GetPresenter() {
            PagePresenter result = new PagePresenter
            {
                ChildPage = this
            };
            return result;
        }

        public void Initialize(DataSource ds) {

            this.DataContext = ds;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e) {
            if(PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

        /// <summary>
        /// Measuring with unbounded space makes DesiredSize the control's natural size; GetMaxWidth
        /// works the same way.
        /// </summary>
        public virtual double GetMaxHeight() {
            this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth() {
            this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId() {
            return "Policies";
        }

        /// <summary>
        /// One row of the flat list, either a category or a policy. In each array, index 0 is admin
        /// and index 1 is user. In mFixed, 3 means not fixed and any other value locks the choice;
        /// in mNewValue, 3 means no pending edit.
        /// </summary>
        public struct TItem {
            public string mName;
            public string mDesc;
            public UInt32 mFlag;
            public UInt32[] mFixed;
            public bool mCategory;
            public UInt32[] mNewValue;
            public UInt32[] mOldValue;
            public string mSinglePolicy;

            /// <summary>
            /// The parameters put userFixed before adminFixed. For a bit policy, flag is a bit
            /// index: flag 4 gives mFlag 16, and an admin mask of 20 gives admin old value 1
            /// because 20 &amp; 16 is nonzero. For a named policy, flag is the value itself, copied
            /// to both columns, and mFlag stays 0.
            /// </summary>
            public TItem(string name, string desc, int flag, UInt32 userFixed, UInt32 adminFixed, bool category, UInt32 admin, UInt32 user, string singlePolicy) {
                mFixed = new UInt32[2];
                mNewValue = new UInt32[2];
                mOldValue = new UInt32[2];
                mName = name;
                mDesc = desc;
                mFixed[0] = adminFixed;
                mFixed[1] = userFixed;
                mCategory = category;
                // Both columns start with no pending edit.
                mNewValue[0] = 3;
                mNewValue[1] = 3;

                if (String.IsNullOrEmpty(singlePolicy)) {
                    mFlag = (UInt32)(1 << flag);
                    mOldValue[0] = (admin & mFlag) != 0 ? (UInt32)1 : (UInt32)0;
                    mOldValue[1] = (user & mFlag) != 0 ? (UInt32)1 : (UInt32)0;
                }
                else {
                    mFlag = 0;
                    mOldValue[0] = (UInt32)flag;
                    mOldValue[1] = (UInt32)flag;
                }
                mSinglePolicy = singlePolicy;
            }
        };

        /// <summary>
        /// Localized name and description for one id from the translations section.
        /// </summary>
        public struct TTextItem {
            public string mName;
            public string mDesc;

            public TTextItem(string name, string desc) {
                mName = name;
                mDesc = desc;
            }
        };

        /// <summary>
        /// Rebuilds the page on every activation, so _items starts again from the stored settings
        /// with no pending edits.
        /// </summary>
        public virtual void OnActivated(IPage lastPage) {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = String.Empty;
            // Navigation links are written as /text|PageId/ entries separated by carriage returns;
            // the Applications link is left out when that page will not activate.
            ds.Links =
                "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" + "\r" +
                "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" + "/" +
                (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r" + "/" : "") +
                ds.GetPage("Settings").GetName() + "|Settings/\r" + "/" +
                ds.GetPage("Help").GetName() + "|Help/";

            XmlReaderSettings set = new XmlReaderSettings();
            set.IgnoreComments = true;
            set.IgnoreProcessingInstructions = true;
            set.IgnoreWhitespace = true;
            // The resolver passes the current user's default credentials when fetching any
            // external resources the XML refers to.
            XmlUrlResolver resolver = new XmlUrlResolver();
            resolver.Credentials = CredentialCache.DefaultCredentials;
            set.XmlResolver = resolver;
            // policies.xml is read from the folder of the executing assembly's first module.
            string folderName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            XmlReader reader = XmlReader.Create(folderName + @"\policies.xml", set);
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            reader.Close();

            // The translations child is named by formatting the localized PoliciesLang pattern
            // with the frame's language id. A node without children falls back to a fixed node
            // name.
            string translations = string.Format(InfraTools.GetString("PoliciesLang"), ds.BioFrame.LanguageId);
            XmlNodeList translationNodes = doc.DocumentElement.SelectSingleNode("translations").SelectSingleNode(translations).ChildNodes;
            if (translationNodes.Count == 0) {
                translations = "L0409";
                translationNodes = doc.DocumentElement.SelectSingleNode("translations").SelectSingleNode(translations).ChildNodes;
            }
            // Each child needs id, value and desc attributes; when an id repeats, the last entry
            // wins.
            foreach (XmlNode node in translationNodes) {
                _textItems[node.Attributes["id"].Value] = new TTextItem(node.Attributes["value"].Value, node.Attributes["desc"].Value);
            }

            mAdmin = ds.Settings.AdminSecurity;
            mUser = ds.Settings.UserSecurity;
            // FillStructures needs _textItems filled above and the masks read here; FillListBox
            // then needs the filled _items.
            FillStructures(mAdmin, mUser);
            FillListBox();
            // Lets bindings re-read IsElevated, which depends on the settings just loaded.
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsElevated"));
            // Rebuilding the list raises SelectionChanged on the combo boxes, which can set IsDirty,
            // so it is cleared last.
            IsDirty = false;
        }

        /// <summary>
        /// Rebuilds _items from the policies section. A category uses its value attribute as a bit
        /// index, defaulting to 0, and its user and admin fixed attributes default to 3. Every
        /// category and policy id must exist in _textItems, or the dictionary indexer throws.
        /// </summary>
        private void FillStructures(UInt32 admin, UInt32 user) {
            _items.Clear();

            // The file is parsed again here with the same reader settings as in OnActivated.
            XmlReaderSettings set = new XmlReaderSettings();
            set.IgnoreComments = true;
            set.IgnoreProcessingInstructions = true;
            set.IgnoreWhitespace = true;
            XmlUrlResolver resolver = new XmlUrlResolver();
            resolver.Credentials = CredentialCache.DefaultCredentials;
            set.XmlResolver = resolver;
            string folderName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            XmlReader reader = XmlReader.Create(folderName + @"\policies.xml", set);
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            reader.Close();

            XmlNodeList categories = doc.DocumentElement.SelectSingleNode("policies").ChildNodes;
            foreach (XmlNode category in categories) {
                // Children of the policies section that are not category elements are skipped, so
                // every policy added afterwards follows its category entry.
                if (category.Name == "category") {
                    string id = GetAttributeDefault(category, "id", "");
                    _items.Add(new TItem(_textItems[id].mName, _textItems[id].mDesc, 
                        Int32.Parse(GetAttributeDefault(category, "value", "0")), 
                        UInt32.Parse(GetAttributeDefault(category, "user", "3")), 
                        UInt32.Parse(GetAttributeDefault(category, "admin", "3")), true, admin, user, ""));
                    XmlNodeList policies = category.ChildNodes;
                    foreach (XmlNode policy in policies) {
                        id = GetAttributeDefault(policy, "id", "");
                        string value = GetAttributeDefault(policy, "value", "0");
                        bool singlePolicy = false;
                        int itemValue;
                        // A value starting with a digit is a bit index. Otherwise it names a
                        // single policy whose current value comes from GetPolicy. The default
                        // passed is the user fixed value, or the admin one when the user value is
                        // 3.
                        if (Char.IsDigit(value, 0)) {
                            itemValue = int.Parse(value);
                        } else {
                            singlePolicy = true;
                            UInt32 defaultValue = UInt32.Parse(GetAttributeDefault(policy, "user", "3"));
                            if (defaultValue == 3) defaultValue = UInt32.Parse(GetAttributeDefault(policy, "admin", "3"));
                            itemValue = InfraTools.GetPolicy<Int32>(value, (int)defaultValue);
                        }
                        // For a named policy, the name is kept in mSinglePolicy, which makes TItem
                        // skip bit handling.
                        _items.Add(new TItem(_textItems[id].mName, _textItems[id].mDesc, itemValue, 
                            UInt32.Parse(GetAttributeDefault(policy, "user", "3")), 
                            UInt32.Parse(GetAttributeDefault(policy, "admin", "3")), false, admin, user, singlePolicy ? value : ""));
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors _items into the tree. A category opens a new PolicyCategory, and the policies
        /// after it go into the most recent one. index counts every entry, categories included, so
        /// each Policy.Index points back at its own _items slot.
        /// </summary>
        private void FillListBox() {

            _policyCategories = TreeListCtrl.ItemsSource as PolicyCategories;
            _policyCategories.Clear();

            DataSource ds = (DataSource)this.DataContext;
            // Override masks from the frame, true for admin and false for user; a set bit marks
            // the policy as overridden in that column.
            uint admin = ds.BioFrame.GetSecurityOverride(true);
            uint user = ds.BioFrame.GetSecurityOverride(false);

            PolicyCategory category = null;
            int index = 0;
            foreach (TItem item in _items) {
                string name;
                string adminState;
                string userState;
                bool canChangeAdmin;
                bool canChangeUser;



                if (item.mCategory) {
                    category = new PolicyCategory(item.mName);
                    _policyCategories.Add(category);
                    canChangeAdmin = false;
                    canChangeUser = false;
                } else {
                    UInt32 adminFixed = item.mFixed[0];
                    UInt32 userFixed = item.mFixed[1];
                    if (String.IsNullOrEmpty(item.mSinglePolicy)) {
                        name = item.mName;
                        // A fixed value shows an always-on or always-off text and locks the
                        // column. Otherwise a pending edit wins over the loaded value.
                        if (adminFixed != 3) {
                            adminState = InfraTools.GetString(adminFixed == 1 ? "PolicyEnableAlways" : "PolicyDisableAlways");
                            canChangeAdmin = false;
                        } else {
                            UInt32 newState = item.mNewValue[0];
                            if (newState != 3) {
                                adminState = InfraTools.GetString(newState == 1 ? "PolicyEnable" : "PolicyDisable");
                            } else {
                                adminState = InfraTools.GetString(item.mOldValue[0] == 1 ? "PolicyEnable" : "PolicyDisable");
                            }
                            canChangeAdmin = true;
                        }
                        if (userFixed != 3) {
                            userState = InfraTools.GetString(userFixed == 1 ? "PolicyEnableAlways" : "PolicyDisableAlways");
                            canChangeUser = false;
                        } else {
                            UInt32 newState = item.mNewValue[1];
                            if (newState != 3) {
                                userState = InfraTools.GetString(newState == 1 ? "PolicyEnable" : "PolicyDisable");
                            } else {
                                userState = InfraTools.GetString(item.mOldValue[1] == 1 ? "PolicyEnable" : "PolicyDisable");
                            }
                            canChangeUser = true;
                        }
                        // Example: mFlag 8 and an admin override mask of 12 give 12 & 8 = 8, so
                        // the admin column is shown as overridden.
                        bool overridenAdmin = (((admin & item.mFlag) != 0) ? (uint)1 : (uint)0) != 0;
                        bool overridenUser = (((user & item.mFlag) != 0) ? (uint)1 : (uint)0) != 0;
                        Policy policy = new Policy(index, name, item.mDesc, adminState, userState, canChangeAdmin, canChangeUser, overridenAdmin, overridenUser, "");
                        category.Policies.Add(policy);
                    } else {
                        // A named policy shows the same loaded user value in both columns and is
                        // never marked overridden. Each column is editable only when its fixed
                        // value is 3.
                        userState = InfraTools.GetString(item.mOldValue[1] == 1 ? "PolicyEnable" : "PolicyDisable");
                        Policy policy = new Policy(index, item.mName, item.mDesc, userState, userState, adminFixed == 3, userFixed == 3, false, false, item.mSinglePolicy);
                        category.Policies.Add(policy);
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// Returns the attribute's text, or defVal when the node lacks that attribute.
        /// </summary>
        private string GetAttributeDefault(System.Xml.XmlNode node, string attrName, string defVal) {
            XmlAttribute attr = node.Attributes[attrName];
            return (attr != null) ? attr.Value : defVal;
        }

        public virtual bool WillActivate() {
            return true;
        }

        public virtual void CustomAction(string param) {
        }

        public virtual bool IsAvailable() {
            return true;
        }

        /// <summary>
        /// The page stays dirty only if saving fails; focus then returns to the tree.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e) {
            IsDirty = !SaveSettings();
            FocusHelper.Focus(TreeListCtrl);
        }

        /// <summary>
        /// Without elevation nothing is written and true is returned, so callers clear IsDirty.
        /// Otherwise each pending bit edit sets or clears mFlag in a copy of the masks, and named
        /// policies go to SetCustomPolicy.
        /// </summary>
        private bool SaveSettings() {

            if (!IsElevated)
                return true;

            uint newValueAdmin = mAdmin;
            uint newValueUser = mUser;
            DataSource ds = (DataSource)this.DataContext;
            SettingsStorage ss = ds.Settings;
            foreach (TItem item in _items) {
                if (String.IsNullOrEmpty(item.mSinglePolicy)) {
                    // Example: admin mask 5 and mFlag 4 with pending 0 give 5 & ~4 = 1; pending 1
                    // gives 5 | 4 = 5. A pending value of 3 leaves the bit as loaded.
                    if (item.mNewValue[0] != 3) {
                        if (item.mNewValue[0] != 0) {
                            newValueAdmin |= item.mFlag;
                        } else {
                            newValueAdmin &= ~item.mFlag;
                        }
                    }
                    if (item.mNewValue[1] != 3) {
                        if (item.mNewValue[1] != 0) {
                            newValueUser |= item.mFlag;
                        } else {
                            newValueUser &= ~item.mFlag;
                        }
                    }
                } else {
                    // Pending user and admin values are each passed to SetCustomPolicy under the
                    // same policy name, the user value first.
                    if (item.mNewValue[1] != 3)
                        ss.SetCustomPolicy(item.mSinglePolicy, (int)item.mNewValue[1]);
                    if (item.mNewValue[0] != 3)
                        ss.SetCustomPolicy(item.mSinglePolicy, (int)item.mNewValue[0]);
                }
            }
            // The new masks become the baseline for later saves before they are written to
            // settings and saved.
            mAdmin = newValueAdmin;
            mUser = newValueUser;
            ss.AdminSecurity = mAdmin;
            ss.UserSecurity = mUser;
            ss.Save();
            return true;
        }

        /// <summary>
        /// Requests elevation, then makes bindings re-read IsElevated.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e) {
            DataSource ds = (DataSource)this.DataContext;
            ds.Elevate();
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsElevated"));
            FocusHelper.Focus(TreeListCtrl);
        }

        public bool IsVista {
            get { return onlyconnect.VistaTools.IsVista(); }
        }
        /// <summary>
        /// Takes the row from the tree's selection rather than from the sender, which is why
        /// OnComboBoxFocus selects the row first. Any text other than the localized enable string
        /// is stored as 0. TItem is a struct, but mNewValue is an array, so writing through the
        /// list's copy still changes the stored item.
        /// </summary>
        private void OnAdminPolicyStateChanged(object sender, SelectionChangedEventArgs e) {

            Policy policy = TreeListCtrl.SelectedItem as Policy;
            if (policy != null && e.AddedItems.Count == 1) {
                _items[policy.Index].mNewValue[0] = (UInt32)((e.AddedItems[0].ToString() == InfraTools.GetString("PolicyEnable")) ? 1 : 0);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Works like the admin handler, but for the user column at index 1.
        /// </summary>
        private void OnUserPolicyStateChanged(object sender, SelectionChangedEventArgs e) {
            Policy policy = TreeListCtrl.SelectedItem as Policy;
            if (policy != null && e.AddedItems.Count == 1) {
                _items[policy.Index].mNewValue[1] = (UInt32)((e.AddedItems[0].ToString() == InfraTools.GetString("PolicyEnable")) ? 1 : 0);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Selects the tree row that holds the focused combo box, so the change handlers act on
        /// that row.
        /// </summary>
        private void OnComboBoxFocus(object sender, RoutedEventArgs e) {
            TreeListViewItem item = GetAncestorByType(e.OriginalSource as DependencyObject, typeof(TreeListViewItem)) as TreeListViewItem;
            if (item != null) {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Walks visual parents recursively. The type must match exactly, so derived types are not
        /// found, and null is returned once past the root.
        /// </summary>
        public static DependencyObject GetAncestorByType(DependencyObject element, Type type) {
            if (element == null)
                return null;
            if (element.GetType() == type)
                return element;
            return GetAncestorByType(VisualTreeHelper.GetParent(element), type);
        }

        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e) {
            FocusHelper.Focus(TreeListCtrl);
        }
    }

    /// <summary>
    /// Row view model for one policy. Index is its slot in Policies._items, Admin and User are the
    /// state texts shown, and the flags lock or mark each column.
    /// </summary>
    public class Policy {
        private int _index;
        private string _name;
        private string _desc;
        private string _admin;
        private string _user;
        private bool _canChangeAdmin;
        private bool _canChangeUser;
        private bool _overridenAdmin;
        private bool _overridenUser;
        private string _singlePolicy;

        public int Index {
            get { return _index; }
        }

        public string Name {
            get { return _name; }
        }

        public string Desc {
            get { return _desc; }
        }

        /// <summary>
        /// True when there is a description to show.
        /// </summary>
        public bool IsDesc {
            get { return !String.IsNullOrEmpty(_desc); }
        }

        public string Admin {
            get { return _admin; }
            set { _admin = value; }
        }

        public string User {
            get { return _user; }
            set { _user = value; }
        }

        public bool CanChangeAdmin {
            get { return _canChangeAdmin; }
        }

        public bool CanChangeUser {
            get { return _canChangeUser; }
        }

        public bool OverridenAdmin {
            get { return _overridenAdmin; }
        }

        public bool OverridenUser {
            get { return _overridenUser; }
        }

        public Policy(int index, string name, string desc, string admin, string user, bool canChangeAdmin, bool canChangeUser, bool overridenAdmin, bool overridenUser, string singlePolicy) {
            _index = index;
            _name = name;
            _desc = desc;
            _admin = admin;
            _user = user;
            _canChangeAdmin = canChangeAdmin;
            _canChangeUser = canChangeUser;
            _overridenAdmin = overridenAdmin;
            _overridenUser = overridenUser;
            _singlePolicy = singlePolicy;
        }
    }

    /// <summary>
    /// Tree node grouping policies under one category name; its IsDesc is always false.
    /// </summary>
    public class PolicyCategory {
        private string _name;
        private ObservableCollection<Policy> _policies;
        public PolicyCategory(string name) {
            _name = name;
            _policies = new ObservableCollection<Policy>();
        }
        public string Name { get { return _name; } }
        public bool IsDesc { get { return false; } }
        public ObservableCollection<Policy> Policies { get { return _policies; } }
    }

    public class PolicyCategories : ObservableCollection<PolicyCategory> {
        public PolicyCategories() { }
    }

    /// <summary>
    /// Lists the domain trusts seen from the local machine through Netapi32.
    /// </summary>
    public class DomainLister {



        [Flags]
        private enum DS_DOMAIN_TRUST_TYPE : uint {
            DS_DOMAIN_IN_FOREST = 0x0001,   // Domain is a member of the forest
            DS_DOMAIN_DIRECT_OUTBOUND = 0x0002,   // Domain is directly trusted
            DS_DOMAIN_TREE_ROOT = 0x0004,   // Domain is root of a tree in the forest
            DS_DOMAIN_PRIMARY = 0x0008,   // Domain is the primary domain of queried server
            DS_DOMAIN_NATIVE_MODE = 0x0010,   // Primary domain is running in native mode 
            DS_DOMAIN_DIRECT_INBOUND = 0x0020    // Domain is directly trusting 
        }

        /// <summary>
        /// Field order and types must match the native record, because entries are read from raw
        /// memory by layout.
        /// </summary>
        public struct DS_DOMAIN_TRUSTS {
            [MarshalAs(UnmanagedType.LPTStr)]
            public String NetbiosDomainName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public String DnsDomainName;
            public UInt32 Flags;
            public UInt32 ParentIndex;
            public UInt32 TrustType;
            public UInt32 TrustAttributes;
            public IntPtr DomainSid;
            public Guid DomainGuid;
        };

        [DllImport("Netapi32.dll", SetLastError = true, CharSet=CharSet.Auto)]
        static extern uint DsEnumerateDomainTrusts(string ServerName, uint Flags, out IntPtr Domains, out uint DomainCount);

        [DllImport("Netapi32.dll")]
        static extern uint NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Passing null as the server queries the local machine. On success the buffer holds
        /// domainCount records back to back, read one by one by stepping the pointer by the managed
        /// structure size. The buffer is released in finally. On a nonzero status or a zero count,
        /// an empty array is returned.
        /// </summary>
        public static DS_DOMAIN_TRUSTS[] GetTrustedDomains() {
            UInt32 flags = 42;

            IntPtr domains = new IntPtr();
            uint domainCount = 0;

            DS_DOMAIN_TRUSTS[] trustedDomains = new DS_DOMAIN_TRUSTS[0];
            uint status = DsEnumerateDomainTrusts(null, flags, out domains, out domainCount);

            try {
                if (domainCount > 0 && status == 0) {
                    trustedDomains = new DS_DOMAIN_TRUSTS[domainCount];
                    IntPtr iter = domains;
                    for (int i = 0; i < domainCount; i++) {
                        trustedDomains[i] = (DS_DOMAIN_TRUSTS)Marshal.PtrToStructure(iter, typeof(DS_DOMAIN_TRUSTS));
                        iter = IntPtr.Add(iter, Marshal.SizeOf(typeof(DS_DOMAIN_TRUSTS)));
                    }
                }
            }
            finally {
                NetApiBufferFree(domains);
            }
            return trustedDomains;
        }
    }

    /// <summary>
    /// Account entry for a list of users, with a display name and a picture found on first use.
    /// </summary>
    public class TUsers {
        string _username;
        string _domain;
        BitmapSource _icon;
        public TUsers(string user, string domain) {
            _username = user;
            _domain = domain;
        }

        public String Username {
            get { return _username; }
            set { _username = value; }
        }

        public String Domain {
            get { return _domain; }
            set { _domain = value; }
        }

        public string FullName {
            get { return _domain.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) ? _username : (_domain + "\\" + _username); }
        }

        /// <summary>
        /// Uses the first existing file among: the shared account picture, a temporary-folder file
        /// with the full user name, one with the part before the first dot, and a generic user
        /// picture. The Guest picture is the last choice and is used whether or not it exists. The
        /// result is cached in _icon.
        /// </summary>
        public BitmapSource Icon {
            get {
                if (_icon == null) {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\User Account Pictures\\" + _username + ".bmp";
                    if (!File.Exists(path)) {
                        path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\" + _username + ".bmp";
                        if (!File.Exists(path)) {
                            path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\" + _username.Split('.')[0] + ".bmp";
                            if (!File.Exists(path)) {
                                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\User Account Pictures\\user.bmp";
                                if (!File.Exists(path))
                                    path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\User Account Pictures\\Guest.bmp";
                            }
                        }
                    }
                    _icon = new BitmapImage(new Uri(path, UriKind.Absolute));
                }
                return _icon;
            }
            set { _icon = value; }
        }
    }
}
