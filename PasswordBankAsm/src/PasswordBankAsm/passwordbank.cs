/*
 * Provides a WPF page for managing stored web and dialog login registrations arranged in folders,
 * and for creating new ones from templates. Routed commands bound in the constructor lead to
 * handlers that resolve their target items from command-parameter ids or the list box selection,
 * change the PbItems tree through IPbItem, and then call Apply. Apply writes the changes through
 * the helper's _pbclr object and starts the auto-export command when it can run. Initialize must
 * run before the other members, because most of them cast DataContext to DataSource. OnActivated
 * loads templates, resets the shared static favicon decision and rebuilds Registrations for the
 * identified user. Import and export use either a password-protected binary form or XML.
 */
using QlClr;
using PasswordBankClr;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ControlCenter;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using ControlCenter.Controls;
using VistaBridge.UI;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using EnhancedListBox = ControlCenter.EnhancedListBox;

namespace PasswordBankAsm
{
    public partial class PasswordBank : System.Windows.Controls.UserControl, ControlCenter.IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Always true, so the host treats this page as needing a verified user.
        /// </summary>
        public bool NeedsUserVerified() { return true; }
        #region integration-related members

        /// <summary>
        /// Each command's handlers are attached in RegisterCommands.
        /// </summary>
        public static readonly ICommand AddTemplateCmd = new RoutedCommand("AddTemplate", typeof(PasswordBank));
        public static readonly ICommand RefreshCmd = new RoutedCommand("Refresh", typeof(PasswordBank));
        public static readonly ICommand ReplayCmd = new RoutedCommand("Replay", typeof(PasswordBank));
        public static readonly ICommand EditCmd = new RoutedCommand("Edit", typeof(PasswordBank));
        public static readonly ICommand RenameCmd = new RoutedCommand("Rename", typeof(PasswordBank));
        public static readonly ICommand DeleteCmd = new RoutedCommand("Delete", typeof(PasswordBank));
        public static readonly ICommand CloneCmd = new RoutedCommand("Clone", typeof(PasswordBank));
        public static readonly ICommand MoveUpCmd = new RoutedCommand("MoveUp", typeof(PasswordBank));
        public static readonly ICommand MoveDownCmd = new RoutedCommand("MoveDown", typeof(PasswordBank));
        public static readonly ICommand MoveToFolderCmd = new RoutedCommand("MoveToFolder", typeof(PasswordBank));
        public static readonly ICommand NewFolderCmd = new RoutedCommand("NewFolder", typeof(PasswordBank));
        public static readonly ICommand ExportCmd = new RoutedCommand("Export", typeof(PasswordBank));
        public static readonly ICommand ExportAllCmd = new RoutedCommand("ExportAll", typeof(PasswordBank));
        public static readonly ICommand ImportCmd = new RoutedCommand("Import", typeof(PasswordBank));
        public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(PasswordBank));
        public static readonly ICommand RevertCmd = new RoutedCommand("Revert", typeof(PasswordBank));
        public static readonly ICommand FavRefreshCmd = new RoutedCommand("FavRefreshCmd", typeof(PasswordBank));
        public static readonly ICommand FavClearCmd = new RoutedCommand("FavClearCmd", typeof(PasswordBank));
      
        
        /// <summary>
        /// Compared with a registration's mGuid in AddTemplate to spot the extra template entry
        /// that ImportTemplatesFolder appends.
        /// </summary>
        public static string AddMoreGuid = "836FC945-6FB7-4A83-800A-1A3336B161E7";

        /// <summary>
        /// Gives access to _pbclr, the native store that every read, write, launch, import and
        /// export in this page goes through.
        /// </summary>
        private PbHelper _pbHelper;
        /// <summary>
        /// Root of the displayed registration tree; replaced wholesale by ReloadRegistrations.
        /// </summary>
        private PbItems _registrations;
        private EnhancedListBox.Operations _emptyAreaOperations;

        /// <summary>
        /// One entry in the template list: a display name, an optional icon decoded from the
        /// registration's icon bytes, and the source registration that AddTemplate clones.
        /// </summary>
        public class TemplateData
        {
            private string _name;
            private string _URL;
            private System.Windows.Media.Imaging.BitmapImage _Icon;
            private PasswordBankClr.Registration _registration;

            public string Name
            {
                get
                {
                    return _name;
                }

                set
                {
                    _name = value;
                }
            }

            public string URL
            {
                get
                {
                    return _URL;
                }

                set
                {
                    _URL = value;
                }
            }

            public System.Windows.Media.Imaging.BitmapImage Icon
            {
                get
                {
                    return _Icon;
                }

                set
                {
                    _Icon = value;
                }
            }

            public TemplateData Self
            {
                get
                {
                    return this;
                }
            }

            public PasswordBankClr.Registration Registration
            {
                get
                {
                    return _registration;
                }
                set
                {
                    _registration = value;
                }
            }
        }

        /// <summary>
        /// Filled only by ImportTemplates, which clears it before refilling and then raises the
        /// change notification for Templates.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TemplateData> _templates = new System.Collections.ObjectModel.ObservableCollection<TemplateData>();

        public ObservableCollection<TemplateData> Templates
        {
            get
            {
                return _templates;
            }
        }

        /// <summary>
        /// InitializeComponent must come first, because the helper needs the loaded Resources and
        /// the drop handler needs the listbox field to exist.
        /// </summary>
        public PasswordBank()
        {
            InitializeComponent();
            Focus();
            _pbHelper = new PbHelper(this, Resources);
            this.listbox.Drop += new DragEventHandler(OnListboxDrop);
            RegisterCommands();
        }

        /// <summary>
        /// Switches the host to the animation page; the cast assumes DataContext is already a
        /// DataSource.
        /// </summary>
        private void OnReplayAnim(object sender, RoutedEventArgs e)
        {
            DataSource ds = DataContext as DataSource;
            ds.CurrentPage = ds.GetPage("PasswordBankAnimation");
        }

        private void OnHowto(object sender, RoutedEventArgs e)
        {
            OnHowto();
        }

        /// <summary>
        /// Static so code outside this page can open the same help topic.
        /// </summary>
        public static void OnHowto()
        {
            System.Windows.Forms.Help.ShowHelp(null, HelpProvider.HelpNamespace, "createPB.html");
        }

        /// <summary>
        /// Returns an empty string until Initialize has set DataContext; after that it returns
        /// "AppLauncher" when that page exists and "Congratulation" otherwise.
        /// </summary>
        public string NextPageName
        {
            get
            {
                if (this.DataContext == null) return "";
                DataSource ds = this.DataContext as DataSource;

                if (ds.GetPage("AppLauncher") != null)
                    return "AppLauncher";
                else return "Congratulation";
            }
        }

        /// <summary>
        /// Verification is required only when the VerifyUserAlways policy equals 1. In that case
        /// the user must have enrolled fingers and pass InfraTools.VerifyUser. For any other policy
        /// value the method returns true without asking.
        /// </summary>
        bool VerifyUser()
        {
            DataSource ds = (DataSource)DataContext;
            if (InfraTools.GetUserPolicy("VerifyUserAlways") == 1)
            {
                if (!ds.CheckEnrolledFingers() || !InfraTools.VerifyUser(ds.CurrentUserId))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Handles a drop from the enhanced list box. Folders can only be reordered at root level,
        /// next to a non-root target folder. Registrations are moved into the target folder, or
        /// into the parent folder of a target registration at that registration's index. Finally
        /// the selection is restored and the result is saved.
        /// </summary>
        private void OnListboxDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(EnhancedListBox.DataFormats.DragDropItems) || !e.Data.GetDataPresent(EnhancedListBox.DataFormats.DropTarget))
                return;

            EnhancedListBox.Item dropTarget = (EnhancedListBox.Item)e.Data.GetData(EnhancedListBox.DataFormats.DropTarget);
            List<IPbItem> droppedItems = new List<IPbItem>();
            foreach (object o in (System.Collections.IList)e.Data.GetData(EnhancedListBox.DataFormats.DragDropItems))
            {
                // Dropping an item onto itself, as part of a multi-item drag, cancels the whole
                // drop.
                if (dropTarget == o)
                    return;
                droppedItems.Add((IPbItem)o);
            }

            // Items whose ancestor folder is also being dragged are removed here, so they travel
            // with that folder and are not moved twice.
            RemoveInvalidItemsAndDuplicateChildren(droppedItems);

            List<PbFolder> folders = new List<PbFolder>();
            List<PbRegistration> regs = new List<PbRegistration>();
            foreach (IPbItem i in droppedItems)
            {
                if (i is PbFolder)
                    folders.Add((PbFolder)i);
                else
                    regs.Add((PbRegistration)i);
            }

            PbFolder target = dropTarget as PbFolder;
            // Dropped folders are repositioned only in this branch: the target is a folder other
            // than the root. They are placed one after another, starting at the target's index
            // under its parent, which must be the root; deeper nesting throws.
            if (target != null && target != Registrations.Root)
            {
                int idx = (int)target.ParentIndex;
                target = (PbFolder)target.Parent;
                if (target != Registrations.Root)
                    throw new Exception("nest-fol");

                foreach (PbFolder f in folders)
                    f.Move(idx++);
            }

            // The target is reset here because the previous block may have replaced it with the
            // folder's parent.
            target = dropTarget as PbFolder;
            int targetIdx = 0;
            if (target == null)
            {
                target = (PbFolder)dropTarget.Parent;
                targetIdx = (int)((PbRegistration)dropTarget).ParentIndex;
            }

            // A registration from another folder is deleted from its old place and added to the
            // target first, so the following Move works on an item that is already in the target
            // list. When the drop target is a folder, Count - 1 puts the registration last; for
            // example, with 4 entries after the add it goes to index 3.
            foreach (PbRegistration r in regs)
            {
                if (r.Parent == target)
                    r.Move(target == dropTarget ? target.Registrations.Count - 1 : targetIdx);
                else
                {
                    r.Delete();
                    target.AddRegistration(r);
                    r.Move(target == dropTarget ? target.Registrations.Count - 1 : targetIdx);
                }
            }
            listbox.RestoreSelectedItems();
            Apply();
        }

        /// <summary>
        /// Returns the first resolved item, or null if nothing is selected or named by the
        /// parameter.
        /// </summary>
        IPbItem GetPbItemForCommand(ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = GetPbItemsForCommand(e);
            if (items.Count != 0)
                return items[0];

            return null;
        }

        /// <summary>
        /// With no event args or no parameter, the current list box selection is used; otherwise
        /// the ids in the command parameter are used. OnItemRenamed passes null on purpose so that
        /// it acts on the selection.
        /// </summary>
        List<IPbItem> GetPbItemsForCommand(ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = new List<IPbItem>();
            if (e == null || e.Parameter == null)
            {
                if (listbox.SelectedItems != null)
                    foreach (EnhancedListBox.Item i in listbox.SelectedItems)
                        items.Add(GetPbItemForId(i.Id));
            }
            else
                items.AddRange(GetPbItemsForCommandParameter(e.Parameter));

            RemoveInvalidItemsAndDuplicateChildren(items);
            return items;
        }

        /// <summary>
        /// A parameter that is not an EnhancedListBox.CommandParameter gives an empty list rather
        /// than an error.
        /// </summary>
        List<IPbItem> GetPbItemsForCommandParameter(object commandParam)
        {
            List<IPbItem> items = new List<IPbItem>();
            EnhancedListBox.CommandParameter p = commandParam as EnhancedListBox.CommandParameter;
            if (p != null)
                foreach (int id in p.Ids)
                    items.Add(GetPbItemForId(id));
            RemoveInvalidItemsAndDuplicateChildren(items);
            return items;
        }

        /// <summary>
        /// The root is matched by id directly and is not looked up through Find; an id that Find
        /// does not resolve becomes a null entry, which the callers' cleanup removes.
        /// </summary>
        IPbItem GetPbItemForId(int id)
        {
            if (id == Registrations.Root.Id)
                return Registrations.Root;
            else
                return (IPbItem)Registrations.Find(id);
        }

        /// <summary>
        /// A folder counts as its own common folder, and a registration contributes its parent. For
        /// example, two registrations in folder A give A; selecting folder A alone gives A; a
        /// registration in A plus one in B give null. An empty list also gives null, which is what
        /// disables Export in CanExport.
        /// </summary>
        PbFolder GetPbCommonFolder(IList<IPbItem> items)
        {
            PbFolder folder = null;
            foreach (IPbItem item in items)
            {
                PbFolder iparent = item as PbFolder;
                if (iparent == null)
                    iparent = (PbFolder)((PbRegistration)item).Parent;

                if (folder == null)
                    folder = iparent;
                else if (folder != iparent)
                    return null;
            }
            return folder;
        }

        /// <summary>
        /// Removes nulls and duplicate children from the select items (e.g. if both a folder and it's child is selected, the child is removed.
        /// </summary>
        void RemoveInvalidItemsAndDuplicateChildren(List<IPbItem> list)
        {
            // Removals are gathered first and applied after the loop, because the list cannot be
            // changed while it is being enumerated.
            List<IPbItem> todelete = new List<IPbItem>();
            foreach (IPbItem i in list)
            {
                if (i == null)
                    todelete.Add(i);
                else
                    for (EnhancedListBox.Item itemparent = ((EnhancedListBox.Item)i).Parent; itemparent != null; itemparent = itemparent.Parent)
                        if (list.Contains((IPbItem)itemparent))
                            todelete.Add(i);
            }
            foreach (IPbItem i in todelete)
                list.Remove(i);
        }

        /// <summary>
        /// Commands and key gestures are bound on this control, so they take effect only while
        /// focus or command routing is inside it. Only MoveUp, MoveDown, Export, ExportAll and
        /// MoveToFolder have CanExecute handlers; the rest are always enabled.
        /// </summary>
        private void RegisterCommands()
        {
            this.CommandBindings.Add(new CommandBinding(ReplayCmd, OnReplay));
            this.CommandBindings.Add(new CommandBinding(EditCmd, OnEdit));
            this.CommandBindings.Add(new CommandBinding(RenameCmd, OnRename));
            this.CommandBindings.Add(new CommandBinding(DeleteCmd, OnDelete));
            this.CommandBindings.Add(new CommandBinding(CloneCmd, OnClone));
            this.CommandBindings.Add(new CommandBinding(MoveUpCmd, OnMoveUp, CanMoveUp));
            this.CommandBindings.Add(new CommandBinding(MoveDownCmd, OnMoveDown, CanMoveDown));
            this.CommandBindings.Add(new CommandBinding(NewFolderCmd, OnNewFolder));
            this.CommandBindings.Add(new CommandBinding(ImportCmd, OnImport));
            this.CommandBindings.Add(new CommandBinding(ExportCmd, OnExport, CanExport));
            this.CommandBindings.Add(new CommandBinding(ExportAllCmd, OnExportAll, CanExportAll));
            this.CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply));
            this.CommandBindings.Add(new CommandBinding(RefreshCmd, OnRefresh));
            this.CommandBindings.Add(new CommandBinding(AddTemplateCmd, OnAddTemplate));
            this.CommandBindings.Add(new CommandBinding(MoveToFolderCmd, OnMoveToFolder, CanMoveToFolder));
            this.CommandBindings.Add(new CommandBinding(FavRefreshCmd, OnFavRefresh));
            this.CommandBindings.Add(new CommandBinding(FavClearCmd, OnFavClear));

            this.InputBindings.Add(new InputBinding(ReplayCmd, new KeyGesture(Key.Enter, ModifierKeys.Control)));
            this.InputBindings.Add(new InputBinding(RenameCmd, new KeyGesture(Key.F2)));
            this.InputBindings.Add(new InputBinding(DeleteCmd, new KeyGesture(Key.Delete)));
            this.InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.F5)));
            this.InputBindings.Add(new InputBinding(RefreshCmd, new KeyGesture(Key.R, ModifierKeys.Control)));
            this.InputBindings.Add(new InputBinding(FavRefreshCmd, new KeyGesture(Key.F11, ModifierKeys.Control)));
            this.InputBindings.Add(new InputBinding(FavClearCmd, new KeyGesture(Key.F12, ModifierKeys.Control)));
        }

        /// <summary>
        /// Clones a template's web registration and adds it to the root folder. The "add more"
        /// entry opens help instead and returns null. It also returns null when the registration
        /// limit is reached or the user cancels the credential dialog. When the call is not
        /// interactive, the clone keeps its placeholder texts and its flags.
        /// </summary>
        private PbRegistration AddTemplate(TemplateData data, bool interactive)
        {
            if (data.Registration.mGuid == PasswordBank.AddMoreGuid)
            {
                if (interactive)
                    OnHowto(this, null);
                return null;
            }

            if (!Registrations.TestLimits(true, false))
            {
                if (interactive)
                    _pbHelper.ShowLimitMessage();
                return null;
            }

            PasswordDlg dlg = new PasswordDlg(data.Registration.mName, data.Icon);
            // Works on a copy, so the template entry in the list keeps its placeholders for later
            // use.
            WebRegistration copy = PbHelper.CloneWebRegistration((WebRegistration)data.Registration, true);

            if (interactive)
            {
                // The credential dialog is shown at most once, and only when some field holds a
                // %USERNAME or %PASSWORD placeholder. Entering a username or password clears the
                // IS_TEMPLATE flag; leaving both empty keeps the flag set.
                foreach (RegistrationField field in copy.mFields)
                    if (field.mFieldText == "%USERNAME" || field.mFieldText == "%PASSWORD")
                    {
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                        if (dlg.DialogResult != true)
                            return null;
                        else if (dlg.Username.Length > 0 || dlg.Password.Length > 0)
                            copy.mFlags = copy.mFlags & ~RegFlags.IS_TEMPLATE;
                        break;
                    }

                // Each placeholder is replaced by what was entered, which may be an empty string.
                foreach (RegistrationField field in copy.mFields)
                    if (field.mFieldText == "%USERNAME")
                        field.mFieldText = dlg.Username;
                    else if (field.mFieldText == "%PASSWORD")
                        field.mFieldText = dlg.Password;

                // The trimmed username is appended to the name; a template "Mail" with username "
                // user1 " becomes "Mail : user1".
                if (dlg.Username.Trim().Length > 0)
                    copy.mName = copy.mName + " : " + dlg.Username.Trim();
            }

            PbFolder parentFolder = Registrations.Root;
            PbRegistration newPbReg = new PbRegistration(_pbHelper, Registrations, copy, parentFolder, 1);
            parentFolder.AddRegistration(newPbReg);
            return newPbReg;
        }

        /// <summary>
        /// Adds the double-clicked template interactively, then saves. Apply also runs when
        /// AddTemplate returned null.
        /// </summary>
        protected void HandleTemplatesDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListViewItem lvItem = sender as ListViewItem;
            TemplateData data = lvItem.Content as TemplateData;
            AddTemplate(data, true);
            Apply();
        }

        /// <summary>
        /// The command parameter must be a TemplateData, because the cast throws on any other type.
        /// </summary>
        private void OnAddTemplate(object sender, ExecutedRoutedEventArgs e)
        {
            TemplateData data = (TemplateData)e.Parameter;
            AddTemplate(data, true);
            Apply();
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            ReloadRegistrations();
        }

        /// <summary>
        /// Does nothing for an empty target list. Otherwise the user is verified once for the whole
        /// batch. Then every registration is launched, and folders in the list are skipped.
        /// </summary>
        private void OnReplay(object sender, ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = GetPbItemsForCommand(e);
            if (items.Count == 0)
                return;

            if (!VerifyUser())
                return;

            foreach (IPbItem item in items)
            {
                PbRegistration reg = item as PbRegistration;
                if (reg != null)
                    _pbHelper._pbclr.LaunchRegistration(reg.PbClrRegistration, 0);
            }
        }

        private void OnEdit(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts only on the first target item. The edit page gets the current user's store
            // object and the chosen item.
            PbRegistration reg = (PbRegistration)GetPbItemForCommand(e);
            object thisObj = this;
            if (reg == null || !IsChangePossible(ref thisObj))
                return;

            if (!VerifyUser())
                return;

            // Re-resolves the registration by guid from the store's current root folder, so the
            // edit page works with the stored object and not with the one cached in the tree item.
            reg.PbClrRegistration = PbHelper.FindPbClrRegistration(_pbHelper._pbclr.GetRootFolder(), reg.PbClrRegistration.mGuid);

            DataSource ds = (DataSource)DataContext;
            PasswordBankRegistration page = (PasswordBankRegistration)ds.GetPageNoProxy("PasswordBankRegistration");
            page.PbClr = _pbHelper._pbclr;
            page.RegistrationItem = reg;
            ds.CurrentPage = page;
        }

        /// <summary>
        /// Holds the edit box of the rename in progress, so that a new rename can end the previous
        /// one before starting.
        /// </summary>
        private InPlaceEditBox _renamingIpe;

        private void OnRename(object sender, ExecutedRoutedEventArgs e)
        {
            IPbItem item = GetPbItemForCommand(e);
            if (item == null)
                return;

            // Any unfinished rename is closed with false before another one begins.
            if (_renamingIpe != null)
                _renamingIpe.FinishInPlaceEditing(false);

            _renamingIpe = InPlaceEditBox.FindInListBox(listbox, item, "itemName");
            if (_renamingIpe != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, even when
                // the same edit box is reused.
                _renamingIpe.TextChanging -= new TextChangedEventHandler(OnItemRenamed);
                _renamingIpe.TextChanging += new TextChangedEventHandler(OnItemRenamed);
                _renamingIpe.StartInPlaceEditing();
            }
        }

        /// <summary>
        /// Renames the currently selected item, not necessarily the item the edit box belongs to,
        /// and saves only when Rename reports success.
        /// </summary>
        private void OnItemRenamed(object sender, TextChangedEventArgs e)
        {
            InPlaceEditBox ipe = (InPlaceEditBox)sender;
            IPbItem item = GetPbItemForCommand(null);
            if (item != null && item.Rename(ipe.Text, ipe))
                Apply();
        }

        /// <summary>
        /// Deletes every target item after a confirmation. The prompt appears only when at least
        /// one registration would be removed, either directly or inside a selected folder, so
        /// deleting folders that hold no registrations asks nothing. Both No and Cancel leave
        /// everything unchanged.
        /// </summary>
        private void OnDelete(object sender, ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = GetPbItemsForCommand(e);

            int regCount = 0;
            int folderCount = 0;
            foreach (IPbItem item in items)
            {
                PbFolder folder = item as PbFolder;
                if (folder != null)
                {
                    folderCount += 1 + folder.GetTotalSubItems(false, true);
                    regCount += folder.GetTotalSubItems(true, false);
                }
                else regCount++;
            }

            if (regCount > 0 && MessageBoxResult.Yes !=
                MessageBox.Show(InfraTools.GetString("PbDelete"), InfraTools.GetString("PbMainName"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes))
                return;

            // The selection is saved before deleting and restored afterwards, so the list box can
            // select again after its items have changed.
            listbox.SaveSelectedItems();
            foreach (IPbItem item in items)
                item.Delete();

            listbox.RestoreSelectedItems();

            Apply();
        }

        private void OnClone(object sender, ExecutedRoutedEventArgs e)
        {
            listbox.SaveSelectedItems();
            // Stops at the first item whose Clone returns false; the items cloned before it are
            // kept and saved.
            foreach (IPbItem item in GetPbItemsForCommand(e))
                if (!item.Clone(this))
                    break;

            listbox.RestoreSelectedItems();

            Apply();
        }

        /// <summary>
        /// Orders items by GetIndex, ascending or descending. For example, indices 3, 1, 2 sort to
        /// 1, 2, 3 when ascending and to 3, 2, 1 when descending.
        /// </summary>
        internal class IndexComparer : IComparer<IPbItem>
        {
            bool _sortAsc;
            public IndexComparer(bool sortAscending)
            {
                _sortAsc = sortAscending;
            }

            public int Compare(IPbItem i1, IPbItem i2)
            {
                int x = i1.GetIndex();
                int y = i2.GetIndex();
                if (x == y)
                    return 0;
                else if (x < y)
                    return _sortAsc ? -1 : 1;
                else
                    return _sortAsc ? 1 : -1;
            }
        }

        private void OnMoveUp(object sender, ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = GetPbItemsForCommand(e);

            // Ascending order moves the topmost selected item first, so each item moves into a
            // place its predecessor has already left.
            items.Sort(new IndexComparer(true));

            listbox.SaveSelectedItems();
            foreach (IPbItem item in items)
                item.Move(true);

            listbox.RestoreSelectedItems();

            Apply();
        }

        /// <summary>
        /// Disabled when any target is the root (it has no parent) or is already first among its
        /// own kind. Folders and registrations are indexed separately, in Subfolders and
        /// Registrations.
        /// </summary>
        private void CanMoveUp(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            foreach (IPbItem item in GetPbItemsForCommandParameter(e.Parameter))
            {
                PbFolder fp = (PbFolder)((EnhancedListBox.Item)item).Parent;
                if (fp == null
                    || item is PbFolder && fp.Subfolders.IndexOf((PbFolder)item) == 0
                    || item is PbRegistration && fp.Registrations.IndexOf((PbRegistration)item) == 0)
                    e.CanExecute = false;
            }
        }

        private void OnMoveDown(object sender, ExecutedRoutedEventArgs e)
        {
            List<IPbItem> items = GetPbItemsForCommand(e);
            // Descending order moves the bottom item first, mirroring OnMoveUp.
            items.Sort(new IndexComparer(false));

            listbox.SaveSelectedItems();
            foreach (IPbItem item in items)
                item.Move(false);

            listbox.RestoreSelectedItems();

            Apply();
        }

        /// <summary>
        /// Disabled when any target has no parent or is already last among its own kind in its
        /// parent.
        /// </summary>
        private void CanMoveDown(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            foreach (IPbItem item in GetPbItemsForCommandParameter(e.Parameter))
            {
                PbFolder fp = (PbFolder)((EnhancedListBox.Item)item).Parent;
                if (fp == null
                    || item is PbFolder && fp.Subfolders.IndexOf((PbFolder)item) == fp.Subfolders.Count - 1
                    || item is PbRegistration && fp.Registrations.IndexOf((PbRegistration)item) == fp.Registrations.Count - 1)
                    e.CanExecute = false;
            }
        }

        /// <summary>
        /// Moves every item named in the parameter into the folder given by TargetId. A null
        /// parameter skips the move but still saves.
        /// </summary>
        private void OnMoveToFolder(object sender, ExecutedRoutedEventArgs e)
        {
            EnhancedListBox.CommandParameter cp = (EnhancedListBox.CommandParameter)e.Parameter;
            if (cp != null)
            {
                PbFolder target = (PbFolder)GetPbItemForId(cp.TargetId);
                foreach (IPbItem item in GetPbItemsForCommandParameter(e.Parameter))
                    item.MoveToFolder(target);
            }
            Apply();
        }

        /// <summary>
        /// Stays disabled, the default, when there is no parameter. The command is refused when any
        /// item is a folder or already sits in the target folder.
        /// </summary>
        private void CanMoveToFolder(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Parameter != null)
            {
                e.CanExecute = true;
                IPbItem target = GetPbItemForId(((EnhancedListBox.CommandParameter)e.Parameter).TargetId);
                foreach (IPbItem item in GetPbItemsForCommandParameter(e.Parameter))
                    if (item is PbFolder || ((EnhancedListBox.Item)item).Parent == target)
                    {
                        e.CanExecute = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Without a target, or with a target deeper than level 0, the new folder goes under the
        /// root. A level-0 registration resolves to its parent folder, and a level-0 folder
        /// receives the new folder itself.
        /// </summary>
        private void OnNewFolder(object sender, ExecutedRoutedEventArgs e)
        {
            EnhancedListBox.Item target = (EnhancedListBox.Item)GetPbItemForCommand(e);
            if (target == null || target.Level > 0)
                target = Registrations.Root;
            PbFolder folder = (target as PbFolder) == null ? (PbFolder)target.Parent : (PbFolder)target;
            PbFolder newf = folder.CreateFolder(InfraTools.GetString("PbNewFolder"));
            listbox.SelectedItem = newf;
            listbox.ScrollIntoView(newf);
            Apply();

            // The background worker waits 100 ms and then calls OnRename on the UI thread with
            // null args. At that point the rename acts on the current selection, which is the new
            // folder, so it opens in name-editing mode.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork +=
                delegate(object sender1, DoWorkEventArgs e1)
                {
                    Thread.Sleep(100);
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        (DispatcherOperationCallback)delegate(object arg) { OnRename(sender, null); return null; }, null);
                };
            bgWorker.RunWorkerAsync();
        }

        private void OnExport(object sender, ExecutedRoutedEventArgs e)
        {
            // The export root is the items' common folder, which may be null when the items span
            // several folders; CanExport disables the command in that case.
            DoExportTask(GetPbCommonFolder(GetPbItemsForCommand(e)));
        }

        void CanExport(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = GetPbCommonFolder(GetPbItemsForCommandParameter(e.Parameter)) != null;
        }

        /// <summary>
        /// After user verification, a save dialog offers the formats. Filter index 1 writes the
        /// binary export and index 2 writes XML; any other index writes nothing. The suggested file
        /// name is the user name with dots replaced by underscores, so "a.b" becomes "a_b".
        /// </summary>
        private void DoExportTask(PbFolder exportRoot)
        {
            if (!VerifyUser())
                return;

            DataSource ds = (DataSource)DataContext;
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.FileName = ds.IdentifiedUser.UserIdentity.UserName.Replace('.', '_');
            sfd.Filter = InfraTools.GetString("PbExportFilter");
            sfd.ValidateNames = true;
            sfd.FilterIndex = 1;

            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (sfd.FilterIndex == 1)
                DoRawExport(sfd.FileName, exportRoot);
            else if (sfd.FilterIndex == 2)
                DoXmlExport(sfd.FileName, exportRoot);
        }

        /// <summary>
        /// Asks for an export password, which is passed to the store's ExportRegistrations together
        /// with the folder. FileMode.Create replaces an existing file.
        /// </summary>
        void DoRawExport(string fileName, PbFolder exportRoot)
        {
            ControlCenter.PasswordDlg pd = new ControlCenter.PasswordDlg(true, InfraTools.GetString("PbExportPassword"));
            pd.Owner = Application.Current.MainWindow;
            if (pd.ShowDialog() != true)
                return;

            byte[] byteRegistrations = _pbHelper._pbclr.ExportRegistrations(exportRoot.PbClrFolder, pd.Password, 0);

            FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            BinaryWriter bw = new BinaryWriter(fs);

            bw.Write(byteRegistrations);
            fs.Close();
        }

        /// <summary>
        /// Writes only after the user confirms the warning with OK. The export root becomes the
        /// single child of a PasswordBankRegistrations element, which is the layout DoXmlImport
        /// expects.
        /// </summary>
        void DoXmlExport(string fileName, PbFolder exportRoot)
        {
            if (MessageBox.Show(InfraTools.GetString("PbExportWarning"),
                InfraTools.GetString("DefaultCaption"), MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><PasswordBankRegistrations></PasswordBankRegistrations>");

            doc.DocumentElement.AppendChild(exportRoot.XmlExport(doc));

            doc.Save(fileName);
        }

        private void OnExportAll(object sender, ExecutedRoutedEventArgs e)
        {
            DoExportTask(Registrations.Root);
        }

        void CanExportAll(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Registrations.Count > 0;
        }

        /// <summary>
        /// Refused only when both limit checks fail. Otherwise the file is chosen, the tree is
        /// reloaded from the store, and, if it has root content, the user chooses Yes to keep it,
        /// No to replace it, or Cancel. Filter 3 picks XML or binary by the ".xml" suffix.
        /// </summary>
        private void OnImport(object sender, ExecutedRoutedEventArgs e)
        {
            if (!Registrations.TestLimits(true, false) && !Registrations.TestLimits(false, false))
            {
                _pbHelper.ShowLimitMessage();
                return;
            }

            DataSource ds = (DataSource)DataContext;
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.FileName = ds.IdentifiedUser.UserIdentity.UserName.Replace('.', '_');
            ofd.Filter = InfraTools.GetString("PbImportFilter");
            ofd.ValidateNames = true;
            ofd.FilterIndex = 1;
            if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            ReloadRegistrations();
            MessageBoxResult mbr;
            if (Registrations.Root.Children.Count > 0)
                mbr = MessageBox.Show(InfraTools.GetString("PbKeepRegistrations"), InfraTools.GetString("DefaultCaption"),
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            else
                mbr = MessageBoxResult.Yes;

            if (mbr == MessageBoxResult.Cancel)
                return;

            RegistrationFolder rootRegFolder = null;
            try
            {
                if (ofd.FilterIndex == 1)
                    rootRegFolder = DoRawImport(ofd.FileName);
                else if (ofd.FilterIndex == 2) rootRegFolder = DoXmlImport(ofd.FileName);
                else if (ofd.FilterIndex == 3)
                {
                    if (ofd.FileName.EndsWith(".xml"))
                        rootRegFolder = DoXmlImport(ofd.FileName);
                    else rootRegFolder = DoRawImport(ofd.FileName);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(InfraTools.GetString("PbImportFailed"), InfraTools.GetString("DefaultCaption"),
                     MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (rootRegFolder == null)
                return;

            rootRegFolder.mGuid = "";   // to mark the irrelevance of the guid
            // The existing root children are gathered into a list first, because deleting them
            // changes the collections being enumerated.
            if (mbr == MessageBoxResult.No)
            {
                List<IPbItem> delList = new List<IPbItem>();
                foreach (PbFolder folder in Registrations.Root.Subfolders)
                    delList.Add(folder);

                foreach (PbRegistration reg in Registrations.Root.Registrations)
                    delList.Add(reg);

                foreach (IPbItem ipbi in delList)
                    ipbi.Delete();
            }
            PbItems items = new PbItems(_pbHelper, rootRegFolder, Registrations);

            // An empty guid means the imported root's subfolders and registrations are merged into
            // the current root; otherwise the imported root is added as one folder. The favicon
            // refresh and Apply run in both cases.
            if (String.IsNullOrEmpty(rootRegFolder.mGuid))
            {
                foreach (PbFolder pbFolder in items.Root.Subfolders)
                    Registrations.Root.AddFolder(pbFolder);

                foreach (PbRegistration pbReg in items.Root.Registrations)
                    Registrations.Root.AddRegistration(pbReg);
            }
            else
                Registrations.Root.AddFolder(items.Root);

            Registrations.RefreshFavIconsOnBackground();

            Apply();
        }

        /// <summary>
        /// Comments, processing instructions and whitespace are skipped, and XmlResolver is null,
        /// so no external resources are resolved. The first child of the document element is read
        /// as the root folder, and any further children are ignored.
        /// </summary>
        static RegistrationFolder DoXmlImport(string fileName)
        {
            XmlReaderSettings rs = new XmlReaderSettings();
            rs.IgnoreComments = true;
            rs.IgnoreProcessingInstructions = true;
            rs.IgnoreWhitespace = true;
            rs.XmlResolver = null;

            XmlReader reader = XmlReader.Create(fileName, rs);
            XmlDocument doc = new XmlDocument();
            using (reader)
                doc.Load(reader);
            return XmlImportFolder(doc, doc.DocumentElement.ChildNodes[0]);
        }

        /// <summary>
        /// Reads Folder and Registration children recursively and skips every other element. A
        /// missing Name or GUID attribute makes the indexer return null, and the .Value access then
        /// throws.
        /// </summary>
        static RegistrationFolder XmlImportFolder(XmlDocument doc, XmlNode node)
        {
            RegistrationFolder folder = new RegistrationFolder();
            folder.mName = node.Attributes["Name"].Value;
            string guid = node.Attributes["GUID"].Value;
            // An empty GUID stays empty; any non-empty value is replaced by a new guid, so
            // imported folders never reuse the guids in the file.
            folder.mGuid = String.IsNullOrEmpty(guid) ? String.Empty : Guid.NewGuid().ToString();
            folder.mSubfolders = new System.Collections.ArrayList();
            folder.mRegistrations = new System.Collections.ArrayList();
            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.Name == "Folder")
                    folder.mSubfolders.Add(XmlImportFolder(doc, n));
                else if (n.Name == "Registration")
                    folder.mRegistrations.Add(XmlImportRegistration(doc, n));
            }
            return folder;
        }

        /// <summary>
        /// The Class attribute selects between web and dialog registrations, and any other class
        /// throws. Every required attribute must be present and parse, because enum names go
        /// through Enum.Parse and numbers through UInt32.Parse or Int32.Parse. Each registration
        /// gets a new guid.
        /// </summary>
        static PasswordBankClr.Registration XmlImportRegistration(XmlDocument doc, XmlNode node)
        {
            string cls = node.Attributes["Class"].Value;
            PasswordBankClr.Registration reg;
            if (cls == "CID_PwdBank::WebRegistration")
            {
                WebRegistration wreg = new WebRegistration();
                XmlNode wnode = GetSubnode(node, "WebRegistrationData");
                wreg.mFormName = wnode.Attributes["FormName"].Value;
                wreg.mFrameUrl = wnode.Attributes["FrameURL"].Value;
                wreg.mFrameSetUrl = wnode.Attributes["FrameSetURL"].Value;
                wreg.mFrameNumber = Convert.ToUInt32(wnode.Attributes["FrameNumber"].Value);
                wreg.mUrl = (FrameUsage)Enum.Parse(typeof(FrameUsage), wnode.Attributes["FrameUsage"].Value);
                wreg.mBrowser = wnode.Attributes["Browser"].Value;
                if (wnode.Attributes.GetNamedItem("Icon") != null)
                    wreg.mIcon = Convert.FromBase64String(wnode.Attributes["Icon"].Value);
                reg = wreg;
                reg.mType = RegType.RT_WEBREGISTRATION;
            }
            else if (cls == "CID_PwdBank::DlgRegistration")
            {
                DlgRegistration dreg = new DlgRegistration();
                XmlNode dnode = GetSubnode(node, "DialogRegistrationData");
                dreg.mCaption = dnode.Attributes["Caption"].Value;
                dreg.mStyle = UInt32.Parse(dnode.Attributes["Style"].Value);
                dreg.mExStyle = UInt32.Parse(dnode.Attributes["StyleEx"].Value);
                dreg.mWidth = UInt32.Parse(dnode.Attributes["Width"].Value);
                dreg.mHeight = UInt32.Parse(dnode.Attributes["Height"].Value);
                reg = dreg;
                reg.mType = RegType.RT_DIALOGREGISTRATION;
            }
            else
                throw new Exception("bad-class");

            reg.mName = node.Attributes["Name"].Value;
            reg.mGuid = Guid.NewGuid().ToString();
            reg.mClass = cls;
            reg.mAutoSubmit = (AutoSubmitType)Enum.Parse(typeof(AutoSubmitType), node.Attributes["AutoSubmit"].Value);
            reg.mIsLaunchable = bool.Parse(node.Attributes["IsLaunchable"].Value);
            // The IsInBiomenu attribute is read into mIsVisible.
            reg.mIsVisible = bool.Parse(node.Attributes["IsInBiomenu"].Value);
            reg.mFlags = UInt32.Parse(node.Attributes["Flags"].Value);
            reg.mSubmitElementId = node.Attributes["SubmitElementId"].Value;
            reg.mSubmitX = UInt32.Parse(node.Attributes["SubmitX"].Value);
            reg.mSubmitY = UInt32.Parse(node.Attributes["SubmitY"].Value);
            XmlNode fields = GetSubnode(node, "Fields");
            reg.mFields = new System.Collections.ArrayList();
            // Every child of Fields is taken as a field, whatever its name. A web field needs
            // WebFieldData with optional Options; a dialog field needs DialogFieldData with a Rect
            // and optional SelectedItems.
            foreach (XmlNode fieldX in fields.ChildNodes)
            {
                RegistrationField field = null;
                if (reg is WebRegistration)
                {
                    WebField wField = new WebField();
                    XmlNode webField = GetSubnode(fieldX, "WebFieldData");
                    wField.mOptions = new System.Collections.ArrayList();
                    XmlNode options = TryGetSubnode(webField, "Options");
                    if (options != null)
                    {
                        foreach (XmlNode option in options.ChildNodes)
                        {
                            WebOptionElement el = new WebOptionElement();
                            el.mName = option.Attributes["Name"].Value;
                            el.mText = option.Attributes["Text"].Value;
                            el.mSelected = Boolean.Parse(option.Attributes["IsSelected"].Value);
                            wField.mOptions.Add(el);
                        }
                    }
                    field = wField;
                }
                else if (reg is DlgRegistration)
                {
                    DlgField dField = new DlgField();
                    XmlNode dlgNode = GetSubnode(fieldX, "DialogFieldData");
                    dField.mDlgCode = UInt32.Parse(dlgNode.Attributes["DlgCode"].Value);
                    XmlNode rectNode = GetSubnode(dlgNode, "Rect");
                    dField.mRect = new System.Drawing.Rectangle(
                        Int32.Parse(rectNode.Attributes["Left"].Value),
                        Int32.Parse(rectNode.Attributes["Top"].Value),
                        Int32.Parse(rectNode.Attributes["Width"].Value),
                        Int32.Parse(rectNode.Attributes["Height"].Value));
                    dField.mSelectedItems = new System.Collections.ArrayList();
                    XmlNode selectedNodes = TryGetSubnode(dlgNode, "SelectedItems");
                    if (selectedNodes != null)
                        foreach (XmlNode itemNode in selectedNodes.ChildNodes)
                            dField.mSelectedItems.Add(UInt32.Parse(itemNode.Attributes["Index"].Value));
                    field = dField;
                }
                field.mFieldName = fieldX.Attributes["Name"].Value;
                field.mFieldText = fieldX.Attributes["Text"].Value;
                field.mChecked = (CheckBoxState)Enum.Parse(typeof(CheckBoxState), fieldX.Attributes["Checked"].Value);
                field.mFieldType = (FieldType)Enum.Parse(typeof(FieldType), fieldX.Attributes["FieldType"].Value);
                uint customFieldId = UInt32.Parse(fieldX.Attributes["CustomFieldId"].Value);
                // Ids 0 and 1 are cast to the enum directly, and any larger id becomes CF_NONE;
                // for example, 1 stays 1 and 5 becomes CF_NONE.
                field.mCustomFieldId = customFieldId > 1 ? CustomFieldType.CF_NONE : (CustomFieldType)customFieldId;
                field.mFillType = (FillType)Enum.Parse(typeof(FillType), fieldX.Attributes["FillType"].Value);
                reg.mFields.Add(field);
            }
            return reg;
        }

        /// <summary>
        /// Same lookup as TryGetSubnode, but a missing child throws with the child's name in the
        /// message.
        /// </summary>
        static XmlNode GetSubnode(XmlNode node, string name)
        {
            XmlNode n = TryGetSubnode(node, name);
            if (n == null)
                throw new Exception("node-not-found: " + name);
            return n;
        }

        /// <summary>
        /// Searches direct children only and returns the first one whose name matches.
        /// </summary>
        static XmlNode TryGetSubnode(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name == name)
                    return child;
            return null;
        }

        /// <summary>
        /// Reads the whole file into memory, casting the length to int, before asking for the
        /// import password. Cancelling returns null. A failure inside ImportRegistrations shows its
        /// own message and also returns null, so OnImport stops in both cases.
        /// </summary>
        RegistrationFolder DoRawImport(string fileName)
        {
            FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            byte[] byteData = br.ReadBytes((int)fs.Length);
            fs.Close();

            ControlCenter.PasswordDlg pd = new ControlCenter.PasswordDlg(false, InfraTools.GetString("PbImportPassword"));
            pd.Owner = Application.Current.MainWindow;
            pd.ShowDialog();
            if (pd.DialogResult != true)
                return null;
            RegistrationFolder rootRegFolder;
            try
            {
                rootRegFolder = _pbHelper._pbclr.ImportRegistrations(byteData, pd.Password);
            }
            catch (Exception)
            {
                MessageBox.Show(InfraTools.GetString("PbImportFailed"), InfraTools.GetString("DefaultCaption"),
                     MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            return rootRegFolder;
        }

        /// <summary>
        /// Writes all pending store changes. The auto-export command runs afterwards only if it can
        /// execute, so the export sees the saved state.
        /// </summary>
        private void Apply()
        {
            _pbHelper._pbclr.WriteChanges();

            if (MainWindow.AutoExportUser.CanExecute(null))
                MainWindow.AutoExportUser.Execute(null);
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        private void Revert()
        {
            _pbHelper._pbclr.CancelChanges();
        }

        /// <summary>
        /// Cancels the store's unsaved changes and then rebuilds the tree, so the list shows the
        /// stored state again.
        /// </summary>
        private void OnRevert(object sender, RoutedEventArgs e)
        {
            Revert();
            ReloadRegistrations();
        }

        /// <summary>
        /// Three-state cache used by ShouldRefreshFavIcons: null means not yet decided. OnActivated
        /// and the RefreshFavIcons custom action reset it, and OnFavRefresh forces it to true.
        /// </summary>
        static private System.Nullable<bool> _shouldRefreshFavIcons;

        /// <summary>
        /// Setting the last-refresh policy to 0 makes later policy checks see an old last attempt,
        /// and the flag forces the refresh that is started here.
        /// </summary>
        private void OnFavRefresh(object sender, ExecutedRoutedEventArgs e)
        {
            InfraTools.SetLocalPolicy<long>(Constants.Policies.PbLastFavIconsRefresh, 0);
            _shouldRefreshFavIcons = true;
            Registrations.RefreshFavIconsOnBackground();
        }

        private void OnFavClear(object sender, ExecutedRoutedEventArgs e)
        {
            Registrations.Root.ClearIcons();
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
            return InfraTools.GetString("PbManageName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("PbManageDescription");
        }

        /// <summary>
        /// Returns an array of ten null entries.
        /// </summary>
        public Array GetLinks()
        {
            return new string[10];
        }

        /// <summary>
        /// Loads the icon from the current skin path; the relative-or-absolute Uri accepts both
        /// forms of skin path.
        /// </summary>
        public BitmapSource GetIcon()
        {
            BitmapImage iconSource = new BitmapImage();

            iconSource.BeginInit();
            iconSource.UriSource = new Uri(Skin.GetSkinPath() + "/capwdbam.png", UriKind.RelativeOrAbsolute);
            iconSource.EndInit();

            return iconSource;
        }

        /// <summary>
        /// A second icon exists only when the SimpleView policy equals 1; otherwise the result is
        /// null.
        /// </summary>
        public BitmapSource GetIcon2()
        {
            if (InfraTools.GetPolicy<int>("SimpleView", 0)==1)
            {
                BitmapImage iconSource = new BitmapImage();

                iconSource.BeginInit();
                iconSource.UriSource = new Uri(Skin.GetSkinPath() + "/capwdbga.png", UriKind.RelativeOrAbsolute);
                iconSource.EndInit();

                return iconSource;
            }
            else return null;
        }


        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        /// <summary>
        /// Must run before the page is used, because most members cast DataContext to DataSource.
        /// It also subscribes to view size changes so MaxViewHeight is recalculated.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            ds.ViewSizeChanged += new SizeChangedEventHandler(OnViewSizeChanged);
        }

        public virtual double GetMaxHeight()
        {
            // Measuring with infinite space yields the control's unconstrained desired size;
            // GetMaxWidth does the same for width.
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
            return "PasswordBank";
        }

        /// <summary>
        /// The stored value is inverted: a PwdAnim policy of 0, the default, reads as true, and
        /// assigning true writes 0.
        /// </summary>
        private bool _tutorRun
        {
            get
            {
                return InfraTools.GetLocalPolicy<int>("PwdAnim", 0) == 0;
            }
            set
            {
                InfraTools.SetLocalPolicy<int>("PwdAnim", value ? 0 : 1);
            }
        }

        /// <summary>
        /// Keeps the current list when no templates file is found. Otherwise the list is rebuilt
        /// from the root folder's registrations only, with subfolders ignored, and the appended
        /// "add more" entry ends up last. Placeholders are not cleared, because AddTemplate
        /// replaces them.
        /// </summary>
        private void ImportTemplates()
        {
            RegistrationFolder root = ImportTemplatesFolder(false);
            if (root == null)
                return;
            _templates.Clear();
            foreach (PasswordBankClr.Registration webReg in root.mRegistrations)
            {
                TemplateData newData = new TemplateData();
                newData.Name = webReg.mName;
                if (webReg.mIcon != null)
                {
                    System.Windows.Media.Imaging.BitmapImage icon = new System.Windows.Media.Imaging.BitmapImage();
                    icon.BeginInit();
                    // The icon bytes must hold an image format BitmapImage can decode, as the PNG
                    // written for the "add more" entry does.
                    icon.StreamSource = new MemoryStream(webReg.mIcon);
                    icon.EndInit();
                    newData.Icon = icon;
                }
                newData.Registration = webReg;
                _templates.Add(newData);
            }
            OnPropertyChanged("Templates");
        }

        public static RegistrationFolder ImportTemplatesFolder(bool clearTemplateFields)
        {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The templates file is looked for in BRALAZO next to the local application data
            // folder. A local folder of ...\AppData\Local gives
            // ...\AppData\BRALAZO\templates.xml. Without that file, templates.xml beside the
            // executable is used. If neither exists the result is null.
            if (file.Contains("\\"))
                file = file.Substring(0, file.LastIndexOf('\\')) + @"\BRALAZO\templates.xml";
            if (!File.Exists(file))
            {
                file = System.Windows.Forms.Application.ExecutablePath;
                if (file.Contains("\\"))
                    file = file.Substring(0, file.LastIndexOf('\\')) + @"\templates.xml";
            }
            if (File.Exists(file))
            {
                RegistrationFolder rootFolder = DoXmlImport(file);
                if (clearTemplateFields)
                    ClearTemplateFields(rootFolder);
                //create the Add More template
                WebRegistration dummyReg = new WebRegistration();
                // The stock info icon is encoded as PNG bytes, in the same byte-array form as
                // imported icons, so ImportTemplates can decode it the same way.
                dummyReg.mName = InfraTools.GetString("PbAddMore");
                MemoryStream byteData = new MemoryStream();
                System.Windows.Media.Imaging.PngBitmapEncoder pbe = new System.Windows.Media.Imaging.PngBitmapEncoder();
                pbe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(StockIcons.Info));
                pbe.Save(byteData);
                dummyReg.mIcon = byteData.ToArray();
                dummyReg.mGuid = AddMoreGuid;
                rootFolder.mRegistrations.Add(dummyReg);
                return rootFolder;
            }
            return null;
        }

        /// <summary>
        /// Walks subfolders recursively and blanks the placeholders in every registration at every
        /// level.
        /// </summary>
        private static void ClearTemplateFields(RegistrationFolder root)
        {
            foreach (RegistrationFolder child in root.mSubfolders)
            {
                ClearTemplateFields(child);
            }
            foreach (PasswordBankClr.Registration child in root.mRegistrations)
            {
                ClearTemplateFields(child);
            }

        }

        /// <summary>
        /// Only fields whose text is exactly %USERNAME or %PASSWORD become empty; other texts are
        /// left unchanged.
        /// </summary>
        private static void ClearTemplateFields(PasswordBankClr.Registration registration)
        {
            foreach (RegistrationField field in registration.mFields)
            {
                if (field.mFieldText == "%USERNAME" || field.mFieldText == "%PASSWORD")
                    field.mFieldText = "";
            }
        }

        /// <summary>
        /// Makes the first activation call MainWindow.UpdateViewSize; later activations only raise
        /// MaxViewHeight.
        /// </summary>
        bool _maxViewHeightInitialized = false;

        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            if (_maxViewHeightInitialized)
                OnPropertyChanged("MaxViewHeight");
            else
            {
                MainWindow.UpdateViewSize(ds);

                _maxViewHeightInitialized = true;
            }

            // Builds the navigation links from other pages' names. The Applications link is
            // included only when that page will activate. Any exception, such as a missing page,
            // is swallowed and leaves the links unchanged.
            try
            {
                OnPropertyChanged("NextPageName");
                ds.Instructions = string.Empty;
                ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" + "\r" +
                    "\r" + "/" + ds.GetPage("Identity").GetName() + "|Identity/" + "\r" +
                    "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r" + "/" : "") +
                    ds.GetPage("Settings").GetName() + "|Settings/" + "\r" +
                    "/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            catch (Exception)
            { }

            // Templates are loaded only while the list is empty, so a missing file is looked for
            // again on the next activation.
            if (_templates.Count == 0)
                ImportTemplates();

            // Clearing the cache makes ShouldRefreshFavIcons consult the policy again during this
            // reload.
            _shouldRefreshFavIcons = null;
            ReloadRegistrations();
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        /// <summary>
        /// Handles two parameter values, "SetUser" and "RefreshFavIcons"; any other value is
        /// ignored.
        /// </summary>
        public virtual void CustomAction(string param)
        {
            if (param == "SetUser")
            {
                DataSource ds = (DataSource)DataContext;
                // SetUser applies the same passport rule as ReloadRegistrations without rebuilding the list.
                _pbHelper._pbclr.SetPassport(GetCurrentPassport(ds));
            }
            else if (param == "RefreshFavIcons")
            {
                // Repeats the end of OnActivated without recalculating the view height or
                // rebuilding the links.
                if (_templates.Count == 0)
                    ImportTemplates();
                _shouldRefreshFavIcons = null;
                ReloadRegistrations();
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero when the frame's currently identified user has the same identity as
        /// the page's user. Otherwise it returns that user's passport.
        /// </summary>
        public static IntPtr GetCurrentPassport(DataSource ds)
        {
            QlClr.BioFrame frame = QlClr.BioFrame.GetBioFrame();
            if (frame.CurrentIdentifiedUser != null && frame.CurrentIdentifiedUser.UserIdentity == ds.IdentifiedUser.UserIdentity)
                return IntPtr.Zero;
            return ds.IdentifiedUser.GetPassport();
        }

        public virtual bool IsAvailable()
        {
            return true;
        }


        public PbItems Registrations
        {
            get
            {
                return _registrations;
            }

            set
            {
                _registrations = value;
                OnPropertyChanged("Registrations");
            }
        }

        public EnhancedListBox.Operations EmptyAreaOperations
        {
            get
            {
                return _emptyAreaOperations;
            }
        }

        /// <summary>
        /// Returns infinity until a DataContext with a non-zero view height exists. After that, it
        /// subtracts the fixed row heights of four grids and 5 more; for example, 600 - 40 - 30 -
        /// 20 - 10 - 5 = 495.
        /// </summary>
        public double MaxViewHeight
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds == null || ds.ViewSize.Height == 0) return Double.PositiveInfinity;
                return ds.ViewSize.Height - InfraTools.GetFixedGridHeight(MainGrid, 2) -
                    InfraTools.GetFixedGridHeight(LayoutRoot, 3) - InfraTools.GetFixedGridHeight(ContentGrid, 0) -
                    InfraTools.GetFixedGridHeight(DataGrid, 1) - 5.0;
            }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised only when at least one handler is subscribed.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region event-handlers
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(listbox);
        }


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }

        private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }

        private void OnExpanderLayoutUpdated(object sender, EventArgs args)
        {
            OnPropertyChanged("MaxViewHeight");
        }

        /// <summary>
        /// Waits 100 ms in the background, then on the UI thread attaches OnItemRenamed once to the
        /// edit box of each newly selected item. Items whose edit box cannot be found are skipped.
        /// </summary>
        void listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += 
                delegate(object sender1, DoWorkEventArgs e1)
                {
                    Thread.Sleep(100);
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        (DispatcherOperationCallback)delegate(object arg)
                            { InPlaceEditBox ipe;
                              foreach (IPbItem item in e.AddedItems)
                              {
                                  ipe = InPlaceEditBox.FindInListBox(listbox, item, "itemName");
                                  if (ipe != null)
                                  {
                                      ipe.TextChanging -= new TextChangedEventHandler(OnItemRenamed);
                                      ipe.TextChanging += new TextChangedEventHandler(OnItemRenamed);
                                  }
                              }
                              return null; }, null);
                };
            bgWorker.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// Sets the store passport by the same rule as GetCurrentPassport and then rebuilds the
        /// whole tree. On a first run (FirstRun policy 1) the flag is cleared, and if the store is
        /// empty, templates are added without prompts: all of them in the full version, only the
        /// first otherwise. The "add more" entry adds nothing.
        /// </summary>
        private void ReloadRegistrations()
        {
            DataSource ds = (DataSource)DataContext;
            
            BioFrame bf = BioFrame.GetBioFrame();
            if (bf.CurrentIdentifiedUser != null && bf.CurrentIdentifiedUser.UserIdentity == ds.IdentifiedUser.UserIdentity)
                _pbHelper._pbclr.SetPassport(IntPtr.Zero);
            else
                _pbHelper._pbclr.SetPassport(ds.IdentifiedUser.GetPassport());

            Registrations = new PbItems(_pbHelper, Dispatcher);
            if (1 == InfraTools.GetLocalPolicy<int>("FirstRun", 0))
            {
                // The flag is cleared before the emptiness check, so templates are seeded at most
                // once, even when the store already holds registrations.
                InfraTools.SetLocalPolicy<int>("FirstRun", 0);
                if (Registrations.Count == 0)
                {
                    //If no more registrations are already created, for the first run, insert predefined templates
                    if (ds.IsFullVersion)
                    {
                        foreach (TemplateData data in _templates)
                        {
                            AddTemplate(data, false);
                        }
                    }
                    else
                    {
                        if (_templates.Count > 0)
                            AddTemplate(_templates[0], false);
                    }
                    Apply();
                }
            }

            OnPropertyChanged("Registrations");
            // A new Operations object is created for each reload; the change notification then
            // lets bindings pick it up.
            _emptyAreaOperations = new EnhancedListBox.Operations(this, _pbHelper._emptyAreaOps);
            OnPropertyChanged("EmptyAreaOperations");
        }

        /// <summary>
        /// Returns the cached decision if there is one. Otherwise it compares days since the last
        /// attempt with the policy interval; an interval of 0 gives false. For example, 7 days
        /// against 10 days elapsed gives true. The default "0" parses to the earliest DateTime, so
        /// any positive interval gives true.
        /// </summary>
        static public bool ShouldRefreshFavIcons()
        {
            if (_shouldRefreshFavIcons != null)
                return _shouldRefreshFavIcons.Value;
            _shouldRefreshFavIcons = false; //we avoid some unnecessary processing if the upcoming statements don't set this var
            int policyDays = InfraTools.GetLocalPolicy<int>(Constants.Policies.PbRefreshFavIcons, Constants.Defaults.PbRefreshFavIcons);
            if (policyDays != 0)
            {
                string strLastAttempt = InfraTools.GetLocalPolicy<string>(Constants.Policies.PbLastFavIconsRefresh, "0");
                DateTime lastAttempt = DateTime.FromBinary(Int64.Parse(strLastAttempt));
                _shouldRefreshFavIcons = policyDays < DateTime.Now.Subtract(lastAttempt).TotalDays;
            }
            return _shouldRefreshFavIcons.Value;
        }
    }
}
