/*
 * Shows a modal picker for web registrations, drawn from a tree with the password bank root folder
 * and, when policy allows, a templates folder. It also builds flat lists of drag icons for the
 * same leaf entries. Init loads the password bank assembly by reflection, sets the passport and
 * builds or reuses both root trees. On first run it may seed the root from templates. The tree
 * selection is stored in _selected. Confirming, or calling ShowDialog with an id, runs
 * ResolveTemplates, which turns a chosen template into a new saved registration through
 * AddTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Markup;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using ControlCenter;
using QlClr;
using System.Collections.ObjectModel;

namespace AlaunchAsm
{
    public partial class WebRegList : Window, INotifyPropertyChanged
    {
        private AppLauncher _appLauncher;
        public AppLaunchPbStuff 		_selected;
        private ObservableCollection<Stuff> _stuff;
        private ObservableCollection<DragIcon> _registrations;
        private ObservableCollection<DragIcon> _templates;
        /// <summary>
        /// Cap on registrations under the root, checked by AddTemplate only when the data source is
        /// not the full version; Init replaces the default 3 with the MaxWebRegs policy in that
        /// case.
        /// </summary>
        private int _maxWebRegs = 3;
        private AppLaunchPbStuff _root = null;
        private AppLaunchPbStuff _templRoot = null;
		/// <summary>
		/// Id of the placeholder entry that offers more templates: FillWithDragIcons gives it no
		/// icon, and AddTemplate shows the how-to page instead of cloning it.
		/// </summary>
		private Guid _addMoreGuid;
		private MethodInfo _importTemplates;
		private MethodInfo _cloneRegistration;
		private MethodInfo _howto;
        private ControlCenter.EnhancedListBoxOperation _editOperation;

        public ObservableCollection<Stuff> Stuff
        {
            get { return _stuff; }
        }

        public ObservableCollection<DragIcon> Registrations
        {
            get { return _registrations; }
        }

        public ObservableCollection<DragIcon> Templates
        {
            get { return _templates; }
        }

        /// <summary>
        /// True only for a non-container selection; any exception from the selected item is
        /// swallowed and yields false.
        /// </summary>
        public bool IsWebRegSelected
        {
            get
            {
                try
                {
                    return _selected != null && !_selected.IsContainer;
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Reuses the already built trees of a previous window, so Init sees non-null roots and
        /// skips reloading them; these assignments must precede Init.
        /// </summary>
        public WebRegList(WebRegList oldInstance)
        {
            _root = oldInstance._root;
            _templRoot = oldInstance._templRoot;
            Init(oldInstance._appLauncher);
        }

        public WebRegList(AppLauncher appLauncher)
        {
            Init(appLauncher);
        }

        private void Init(AppLauncher appLauncher)
        {
            InitializeComponent();

            InfraTools.PrepareForDragging(this);

            _appLauncher = appLauncher;
            // Static field shared by every AppLaunchPbStuff, so it is set before the root trees
            // below are built.
            AppLaunchPbStuff._appLauncher = _appLauncher;

            BioFrame frame = BioFrame.GetBioFrame();

            // When the page or resource is not found, _editOperation stays null and registration
            // icons get no context menu.
            UserControl page = ((DataSource)_appLauncher.DataContext).GetPageNoProxy("PasswordBank") as UserControl;
            if (page != null) 
            {
                _editOperation = (EnhancedListBoxOperation)page.Resources["OperationEdit"];
            }

            if (!_appLauncher._dataSource.IsFullVersion)
                _maxWebRegs = InfraTools.GetPolicy<int>("MaxWebRegs", 3);

            // If the signed-in user is the data source's identified user, IntPtr.Zero is passed;
            // otherwise that identified user's passport is passed.
            if (frame.CurrentIdentifiedUser != null &&
                (frame.CurrentIdentifiedUser.UserIdentity == _appLauncher._dataSource.IdentifiedUser.UserIdentity))
                _appLauncher._pbClrImplType.InvokeMember("SetPassport", BindingFlags.InvokeMethod, null,
                                               _appLauncher._pbClrImpl, new object[] { IntPtr.Zero });
            else
                _appLauncher._pbClrImplType.InvokeMember("SetPassport", BindingFlags.InvokeMethod, null,
                                               _appLauncher._pbClrImpl, new object[] { _appLauncher._dataSource.IdentifiedUser.GetPassport() });

            _stuff = new ObservableCollection<Stuff>();

            String pbAssemblyName = PageCache.AssemblyInfo.GetLongAssemblyName(PageCache.AssemblyInfo.AssemblyType.apwdbank);
            Assembly pbAssembly = Assembly.Load(new AssemblyName(pbAssemblyName));
            Type typeOfPasswordBank = pbAssembly.GetType("PasswordBankAsm.PasswordBank");
            _importTemplates = typeOfPasswordBank.GetMethod("ImportTemplatesFolder");
            _howto = typeOfPasswordBank.GetMethod("OnHowto");
            // The add-more id is read from a static field of the loaded type as a string and
            // parsed here.
            _addMoreGuid = new Guid((string)typeOfPasswordBank.GetField("AddMoreGuid").GetValue(null));

            Type typeOfPbHelper = pbAssembly.GetType("PasswordBankAsm.PbHelper");
            _cloneRegistration = typeOfPbHelper.GetMethod("CloneWebRegistration");

            // Templates are shown only when the policy value is exactly 1.
            bool bAllowTemplatesInAppLauncher = 1 == InfraTools.GetPolicy<int>(Constants.Policies.AllowTemplatesInAppLauncher, Constants.Defaults.AllowTemplatesInAppLauncher);

            if (_templRoot == null)
            {
                object o = _importTemplates.Invoke(null, new object[] { true });
                _templRoot = new AppLaunchPbStuff(o, true);
                _templRoot.Name = InfraTools.GetString("PbRegTemplates");
            }
            if (_root == null)
            {
                object o = _appLauncher._pbClrImplType.InvokeMember("GetRootFolder", BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, new object[] { });
                _root = new AppLaunchPbStuff(o, true);
                _root.Name = InfraTools.GetString("PbRootFolder");
            }

            // The flag is cleared before seeding, so this runs once. Seeding happens only if the
            // root is empty and templates exist: the full version copies every template, otherwise
            // only the first. AddTemplate neither saves nor prompts here, so a single WriteChanges
            // follows.
            if (InfraTools.GetLocalPolicy<int>("FirstRun", 0) == 1)
            {
                InfraTools.SetLocalPolicy<int>("FirstRun", 0);
                if (_root.MoreStuff.Count == 0 && _templRoot.MoreStuff.Count > 0)
                {
                    if (_appLauncher._dataSource.IsFullVersion)
                    {
                        foreach (AppLaunchPbStuff stuff in _templRoot.MoreStuff)
                        {
                            object o = AddTemplate(stuff, false, false);
                            if (o != null)
                                _root.MoreStuff.Add(new AppLaunchPbStuff(o, false));
                        }
                    }
                    else
                    {
                        object o = AddTemplate((AppLaunchPbStuff)_templRoot.MoreStuff[0], false, false);
                        if (o != null)
                            _root.MoreStuff.Add(new AppLaunchPbStuff(o, false));
                    }
                    _appLauncher._pbClrImplType.InvokeMember("WriteChanges", BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, null);
                }
            }
            // The root is always the first tree item; the templates root is added second only when
            // allowed.
            _stuff.Add(_root);

            if (bAllowTemplatesInAppLauncher)
                _stuff.Add(_templRoot);

            _registrations = new ObservableCollection<DragIcon>();
            FillWithDragIcons(_registrations, _root, false);

            _templates = new ObservableCollection<DragIcon>();
            if (bAllowTemplatesInAppLauncher)
                FillWithDragIcons(_templates, _templRoot, true);
        }


        /// <summary>
        /// Walks the tree depth first. A non-container entry other than the add-more entry becomes
        /// one icon; anything else is treated as a branch, and its children are visited.
        /// </summary>
        private void FillWithDragIcons(ObservableCollection<DragIcon> list, AppLaunchPbStuff root, bool bTemplateList)
        {
            if (root.IsContainer == false && root.Id != _addMoreGuid)
            {
                DragIcon icon = new DragIcon();
                root._dragIcon = icon;
                // The action tells template icons from registration icons, and Parameter carries
                // the id string that ShowDialog(string) parses back into a Guid.
                icon.Action = bTemplateList ? "WebRegTempl" : "WebReg";
                icon.Text = icon.Description = root.Name;
                icon.Cursor = Cursors.Hand;
                icon.ToolTip = _appLauncher.dragIconDesc.Text;
                icon.Parameter = root.Id.ToString();
                icon.Image = root.Icon;

                // Only registration icons get an Edit menu item, whose parameter is the entry's
                // original guid and whose target is the launcher.
                if (!bTemplateList && _editOperation != null) 
                {
                    ContextMenu menu = new ContextMenu();
                    MenuItem item = new MenuItem();
                    item.Header = _editOperation.Title;
                    item.Command = AppLauncher.EditRegistrationCmd;
                    item.CommandParameter = root._originalGuid;
                    item.CommandTarget = _appLauncher;
                    Image iconPic = new Image();
                    iconPic.Source = _editOperation.Icon;
                    iconPic.MaxHeight = 16;
                    item.Icon = iconPic;
                    menu.Items.Add(item);
                    icon.ContextMenu = menu;
                }


                list.Add(icon);
            }
            else
            {
                foreach (AppLaunchPbStuff branch in root.MoreStuff)
                    FillWithDragIcons(list, branch, bTemplateList);
            }
        }

        /// <summary>
        /// Leaves count 1 and containers count only their descendants. A root holding one leaf and
        /// a folder of two leaves gives 3; an empty root gives 0.
        /// </summary>
        public int CountWebRegs(AppLaunchPbStuff stuff)
        {
            int nWebRegs = 0;
            if (stuff.IsContainer == false)
            {
                nWebRegs = 1;
            }
            else
            {
                foreach (AppLaunchPbStuff child in stuff.MoreStuff)
                    nWebRegs += CountWebRegs(child);
            }

            return nWebRegs;
        }

        /// <summary>
        /// A non-empty parameter must be a Guid string, or the constructor throws. The root is
        /// searched before the templates root. If a match is found, it is resolved without showing
        /// the window; otherwise the dialog is shown modally.
        /// </summary>
        public bool? ShowDialog(string parameter)
        {
            if (!String.IsNullOrEmpty(parameter))
            {
                Guid id = new Guid(parameter);
                AppLaunchPbStuff selected = _root.FindStuff(id) ?? _templRoot.FindStuff(id);
                if (selected != null)
                {
                    _selected = selected;
                    return ResolveTemplates();
                }
            }
            return ShowDialog();
        }

        public virtual double GetMaxHeight()
        {
            // Measuring with unbounded size makes DesiredSize report the height the content wants.
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }


        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (ResolveTemplates())
            {            
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Expects _selected to be set. It climbs to the topmost parent. Outside the templates
        /// tree, the selection is an existing registration and is accepted. A template is cloned,
        /// and the selection's content is replaced with the new record so callers get the
        /// registration, not the template; false means the clone was refused.
        /// </summary>
        private bool ResolveTemplates()
        {
            Stuff pa = _selected;
            while (pa.Parent != null)
            {
                pa = pa.Parent;
            }
            if (pa != _templRoot)
                return true;

            object newrecord = AddTemplate(_selected, true, true);
            if (newrecord == null)
                return false;

            _selected._content = newrecord;
            
            return true;
        }

        private object AddTemplate(AppLaunchPbStuff template, bool save, bool interactive)
        {
            // The template's guid is read from its record field by reflection; the add-more entry
            // never produces a record.
            Guid id = new Guid((string)_appLauncher._webRegistrationType.InvokeMember("mGuid", BindingFlags.GetField, null, template._content, null));
            if (id == _addMoreGuid)
            {
                if (interactive)
                    _howto.Invoke(null, null);
                return null;
            }

            // Without the full version, the limit is checked against the registrations already
            // under the root: with a cap of 3 and 3 registrations, the request is refused and null
            // returned.
            if (!_appLauncher._dataSource.IsFullVersion && CountWebRegs(_root) >= _maxWebRegs)
            {
                if (interactive)
                {
                    new NotAvailable(_appLauncher._dataSource) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
                }
                return null;
            }

            object newrecord = _cloneRegistration.Invoke(null, new object[] { template._content, true });

            object[] param;

            string recname = template.Name;
            param = new object[] { "", "", recname };
            // The third argument is a by-reference parameter; reflection copies the adjusted name
            // back into param[2], which is read next.
            _appLauncher._pbClrImplType.InvokeMember("GetValidRegistrationName", BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, param);
            recname = (string)param[2];

            param = new object[] { recname };
            _appLauncher._registrationType.InvokeMember("mName", BindingFlags.SetField, null, newrecord, param);

            
            param = new object[] { "", newrecord };
            // A false result from the password bank becomes an exception, not a null return, so
            // callers see it apart from a refusal.
            if (!(bool)_appLauncher._pbClrImplType.InvokeMember("AddRegistration", BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, param))
            {
                throw new Exception("pbclr-add-reg");
            }
            // Only saved when asked; the first-run seeding saves once after all additions.
            if (save)
                _appLauncher._pbClrImplType.InvokeMember("WriteChanges", BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, null);

            return newrecord;

        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The as cast yields null for items that are not password bank entries, which makes
            // IsWebRegSelected false.
            _selected = treeView.SelectedItem as AppLaunchPbStuff;
            // Notifies bindings so controls tied to IsWebRegSelected refresh.
            OnPropertyChanged("IsWebRegSelected");
        }

        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a leaf is accepted; the event is marked handled before confirming so it stops
            // routing.
            if (IsWebRegSelected)
            {
                e.Handled = true;
                OnOk(sender, e);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Raises Stuff before expanding so the tree is bound to the collections built in Init.
            OnPropertyChanged("Stuff");
            ExpandRecursively(treeView, true);
        }

        /// <summary>
        /// Runs two passes per level, because child containers exist only after their parent is
        /// expanded and laid out. The first pass expands and calls UpdateLayout, and the second
        /// reaches containers generated by it. Indexes whose container is not generated return null
        /// and are skipped.
        /// </summary>
        private void ExpandRecursively(ItemsControl itemsControl, bool expand)
        {
            for (int i=0; i<2; i++)
            {
                ItemContainerGenerator generator = itemsControl.ItemContainerGenerator;
                for (int j = itemsControl.Items.Count - 1; j >= 0; --j)
                {
                    ItemsControl subitemsControl = generator.ContainerFromIndex(j) as ItemsControl;
                    if (subitemsControl != null)
                    {
                        ExpandRecursively(subitemsControl, expand);
                    }
                }

                TreeViewItem tvi = itemsControl as TreeViewItem;
                if (tvi != null)
                    tvi.IsExpanded = expand;
                itemsControl.UpdateLayout();
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name if any handler is attached.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
