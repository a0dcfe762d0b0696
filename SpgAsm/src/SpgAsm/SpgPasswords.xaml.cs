/*
 * Lists the identified user's generated passwords, where each one can be copied, its web site
 * opened, or the entry marked for deletion. Every activation reloads the list through
 * RetrievePasswords, which replaces both collections and clears IsDirty. Delete only moves the
 * selected entries from StoredPasswords to ToBeDeleted and marks the page dirty. They leave the
 * user's data when Apply calls DeleteGeneratedPassword for each pending entry. IsChangePossible
 * offers to apply pending deletions before the user leaves the page. Routed commands are bound in
 * the constructor, and list selection or the dirty flag decides whether each command is enabled.
 * Column widths and MaxViewHeight are bindable properties that are re-announced when sizes change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ControlCenter;
using QlClr;
using QlClr.PropertyBags;

namespace SpgAsm
{
  public partial class SpgPasswords : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
  {
    public bool NeedsUserVerified()
    {
      return true;
    }

    /// <summary>
    /// _storedPasswords holds the entries shown in the list. _toBeDeleted holds entries removed
    /// from view but not yet deleted. RetrievePasswords replaces both.
    /// </summary>
    PasswordsData _storedPasswords;
    PasswordsData _toBeDeleted;

    public SpgPasswords()
    {
      InitializeComponent();
      RegisterCommands();
      bralazoLink.Click += delegate(object sender, RoutedEventArgs e) { OnBralazoLink(); };
    }

    void OnBralazoLink ()
    {
      // The specific culture of the UI language goes into the lang query. CreateSpecificCulture
      // turns a neutral culture such as "en" into a specific one such as "en-US".
      CultureInfo ci = new CultureInfo(UnmanagedUtils.InfraGetLangId());
      string url = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
      System.Diagnostics.Process.Start(url + string.Format("?lang={0}", CultureInfo.CreateSpecificCulture(ci.Name).Name));
    }

    public void LinkFired(byte number)
    {
    }

    /// <summary>
    /// Yes lets navigation proceed only if Apply succeeds. No clears the dirty flag, and the
    /// pending list is dropped at the next RetrievePasswords. Cancel, or any other result, blocks
    /// navigation.
    /// </summary>
    public bool IsChangePossible(ref object page)
    {
      if (this.IsDirty)
      {
        switch (MessageBox.Show(System.Windows.Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
        {
          case MessageBoxResult.Yes:
            this.IsDirty = !this.Apply();
            return !this.IsDirty;

          case MessageBoxResult.No:
            this.IsDirty = false;
            return true;

          case MessageBoxResult.Cancel:
            return false;
        }
        return false;
      }
      return true;
    }

    public string GetName()
    {
      return InfraTools.GetString("SpgPasswordsName");
    }

    public string GetDescription()
    {
      return InfraTools.GetString("SpgPasswordsDescription");
    }

    public Array GetLinks()
    {
      // Returns a new empty ten-slot array on each call; this page offers no child links.
      string[] links = new string[10]; // 10 is MAX
      return links;
    }

    public BitmapSource GetIcon()
    {
      BitmapImage bi = new BitmapImage();
      bi.BeginInit();
      bi.UriSource = new Uri(Skin.GetSkinPath() + "/cstrgenl.png", UriKind.RelativeOrAbsolute);
      bi.EndInit();

      return bi;
    }

    public BitmapSource GetIcon2()
    {
      return null;
    }

    /// <summary>
    /// Unlike SpgMain, the presenter is not tracked, so no links are pushed to it.
    /// </summary>
    public PagePresenter GetPresenter()
    {
      PagePresenter presenter = new PagePresenter();
      presenter.ChildPage = this;
      return presenter;
    }

    public void Initialize(DataSource ds)
    {
      this.DataContext = ds;
      // Each call adds one more handler; the handler re-announces MaxViewHeight.
      ds.ViewSizeChanged += new SizeChangedEventHandler( OnViewSizeChanged );
    }

    public virtual double GetMaxHeight()
    {
      this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
      return this.DesiredSize.Height;
    }

    public virtual double GetMaxWidth()
    {
      this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
      return this.DesiredSize.Width;
    }

    public virtual string GetId()
    {
      return "SpgPasswords";
    }

    public virtual void OnActivated(IPage lastPage)
    {
      DataSource ds = (DataSource )this.DataContext;
      // The first activation asks MainWindow to compute the view size; later activations only
      // refresh the MaxViewHeight binding.
      if (_maxViewHeightInitialized)
        OnPropertyChanged("MaxViewHeight");
      else
      {
        MainWindow.UpdateViewSize(ds);
        _maxViewHeightInitialized = true;
      }
      // The Applications link appears only if that page would activate, and the generator link
      // only in the full version. Any exception while building, such as a missing page, leaves
      // Links unchanged.
      try
      {
        ds.Instructions = string.Empty;
        ds.Links = "/" +
          ds.GetPage("StartPage").GetName() + "|StartPage/\r\r/" +
          ds.GetPage("Identity").GetName() + "|Identity/\r/" +
          (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
          ds.GetPage("Settings").GetName() + "|Settings/\r/" +
          ds.GetPage("Help").GetName() + "|Help/\r\r\r/" +
          (ds.IsFullVersion ? InfraTools.GetString("SpgLinkToGenerator") + "|SPwdGen/" : "");
      }
      catch (Exception)
      {
      }

      // Reloading on every activation discards deletions that were never applied.
      RetrievePasswords();
      OnPropertyChanged("IsFullVersion");
    }

    public virtual bool WillActivate()
    {
      DataSource ds = (DataSource )this.DataContext;
      // Verification is required only in the full version, when not querying the back page, and
      // when the VerifyUserAlways policy is 1. In that case both the enrolled-finger check and
      // VerifyUser must pass.
      if (ds.IsFullVersion)
        if (!ds.QueryingBackPage)
          if (InfraTools.GetUserPolicy("VerifyUserAlways") == 1)
          {
            if (!ds.CheckEnrolledFingers() || !InfraTools.VerifyUser(ds.CurrentUserId))
              return false;
          }
      return true;
    }

    public virtual void CustomAction(string param)
    {
    }

    public virtual bool IsAvailable()
    {
      return true;
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
      // The handler is copied so a concurrent unsubscribe cannot null it between the check and the
      // call.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    #endregion

    #region Access To Target Control

    public PasswordsData StoredPasswords
    {
      get { return _storedPasswords; }
    }

    public PasswordsData ToBeDeleted
    {
      get { return _toBeDeleted; }
    }

    public PasswordsData SelectedPasswords
    {
      get
      {
        // Builds a new snapshot on each read, so later selection changes do not alter a collection
        // already returned.
        PasswordsData pd = new PasswordsData();
        foreach (SpgSelector.PasswordInfo pi in listView.SelectedItems)
        {
          pd.Add(pi);
        }
        return pd;
      }
    }

    public SpgSelector.PasswordInfo SelectedPassword
    {
      get
      {
        // Returns null for no selection or for more than one selected item.
        if (!this.IsSingleSelected)
          return null;
        return listView.SelectedItems[0] as SpgSelector.PasswordInfo;
      }
    }

    public bool IsSingleSelected
    {
      get { return listView.SelectedItems.Count == 1; }
    }

    public bool IsAnySelected
    {
      get { return listView.SelectedItems.Count > 0; }
    }

    /// <summary>
    /// The four columns take 20/30/20/30 percent of TotalWidth. Example: a list 530 wide gives
    /// TotalWidth 500 and widths of 100, 150, 100 and 150. Values set on these properties are
    /// discarded.
    /// </summary>
    public double WidthOfPasswordName
    {
      get { return this.TotalWidth * 0.2; }
      set { }
    }

    public double WidthOfPassword
    {
      get { return this.TotalWidth * 0.3; }
      set { }
    }

    public double WidthOfDateAndTime
    {
      get { return this.TotalWidth * 0.2; }
      set { }
    }

    public double WidthOfWebSite
    {
      get { return this.TotalWidth * 0.3; }
      set { }
    }

    double TotalWidth
    {
      get
      {
        // 30 units are held back from the list width, and the result is clamped at 0 so a narrow
        // list never yields negative widths.
        return Math.Max(0, listView.ActualWidth - 30);
      }
    }

    public double MaxViewHeight
    {
      get
      {
        DataSource ds = (DataSource )this.DataContext;
        // Before a DataContext exists the height is unbounded; after that it is the view height
        // minus the fixed-height rows measured by GetFixedGridHeight.
        if (ds == null)
          return Double.PositiveInfinity;
        return ds.ViewSize.Height - InfraTools.GetFixedGridHeight(mainGrid, 2);
      }
    }

    #endregion

    #region Command Entries

    public static readonly ICommand CopyCmd = new RoutedCommand("Copy", typeof(SpgPasswords));
    public static readonly ICommand GoWebCmd = new RoutedCommand("GoWeb", typeof(SpgPasswords));
    public static readonly ICommand GoWebViaLinkCmd = new RoutedCommand("GoWebViaLink", typeof(SpgPasswords));
    public static readonly ICommand DeleteCmd = new RoutedCommand("Delete", typeof(SpgPasswords));
    public static readonly ICommand GoGeneratorCmd = new RoutedCommand("GoGenerator", typeof(SpgPasswords));
    public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(SpgPasswords));

    public bool IsDirty
    {
      get { return _dirty; }
      set { _dirty = value; }
    }

    /// <summary>
    /// GoWebViaLink and GoGenerator have no CanExecute handler, so they are always enabled.
    /// </summary>
    private void RegisterCommands()
    {
      this.CommandBindings.Add(new CommandBinding(CopyCmd, OnCopy, CanCopy));
      this.CommandBindings.Add(new CommandBinding(GoWebCmd, OnGoWeb, CanGoWeb));
      this.CommandBindings.Add(new CommandBinding(GoWebViaLinkCmd, OnGoWebViaLink));
      this.CommandBindings.Add(new CommandBinding(DeleteCmd, OnDelete, CanDelete));
      this.CommandBindings.Add(new CommandBinding(GoGeneratorCmd, OnGoGenerator));
      this.CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply, CanApply));
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
      SpgSelector.PasswordInfo pi = this.SelectedPassword;
      if (pi != null)
      {
        Clipboard.SetData(System.Windows.DataFormats.Text, pi.Password);
      }
    }

    private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = IsSingleSelected;
    }

    private void OnGoWeb(object sender, RoutedEventArgs e)
    {
      GoWeb(this.SelectedPassword);
    }

    private void CanGoWeb(object sender, CanExecuteRoutedEventArgs e)
    {
      try
      {
        // If this throws, CanExecute keeps its default of false.
        e.CanExecute = this.IsSingleSelected && (listView.SelectedItems[0] as SpgSelector.PasswordInfo).Record.HasWebSite;
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns whether a browser launch was attempted; false for null or for a record without a web
    /// site.
    /// </summary>
    bool GoWeb(SpgSelector.PasswordInfo pi)
    {
      if (pi != null && pi.Record.HasWebSite)
      {
        Process.Start(pi.WebSite);
        return true;
      }
      return false;
    }

    private void OnGoWebViaLink(object sender, RoutedEventArgs e)
    {
      // Acts on the row under the mouse pointer, not on the current selection.
      Point p = Mouse.GetPosition(listView);
      DependencyObject d = listView.InputHitTest(p) as DependencyObject;
      ListViewItem item = this.GetDependencyObjectFromVisualTree(d, typeof(ListViewItem)) as ListViewItem;
      if (item != null)
      {
        GoWeb(listView.ItemContainerGenerator.ItemFromContainer(item) as SpgSelector.PasswordInfo);
      }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
      DataSource ds = (DataSource )this.DataContext;
      // The selection is copied first so removals do not run while SelectedItems is being
      // enumerated.
      Collection<SpgSelector.PasswordInfo> toBeRemoved = new Collection<SpgSelector.PasswordInfo>();
      foreach (SpgSelector.PasswordInfo pi in listView.SelectedItems)
      {
        toBeRemoved.Add(pi);
      }
      // An empty selection changes nothing and leaves IsDirty as it was.
      if (toBeRemoved.Count == 0)
        return;

      foreach (SpgSelector.PasswordInfo pi in toBeRemoved)
      {
        _storedPasswords.Remove(pi);
        _toBeDeleted.Add(pi);
      }

      OnPropertyChanged("StoredPasswords");
      OnPropertyChanged("ToBeDeleted");

      this.IsDirty = true;
    }

    private void CanDelete(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.IsAnySelected;
    }

    private void OnGoGenerator(object sender, RoutedEventArgs e)
    {
      DataSource ds = (DataSource )this.DataContext;
      ds.CurrentPage = ds.GetPage("SPwdGen");
    }

    /// <summary>
    /// Deletes each pending record from the user and runs the auto export when allowed. After
    /// clearing the pending list it returns true. An exception from a deletion propagates before
    /// the list is cleared.
    /// </summary>
    private bool Apply()
    {
      DataSource ds = (DataSource )this.DataContext;
      foreach (SpgSelector.PasswordInfo pi in _toBeDeleted)
      {
        ds.IdentifiedUser.DeleteGeneratedPassword(pi.Record);
      }
      if (ds.CanAutoExportUser())
        ds.OnAutoExportUser(null, null);
      _toBeDeleted.Clear();
      OnPropertyChanged("ToBeDeleted");
      FocusHelper.Focus(Button_4);
      return true;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
      IsDirty = !Apply();
    }

    private void CanApply(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.IsDirty;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      OnPropertyChanged("SelectedPasswords");
      OnPropertyChanged("IsSingleSelected");
      OnPropertyChanged("IsAnySelected");
    }

    /// <summary>
    /// Set by the Apps key and cleared by a right mouse release. OnCmOpening reads it to decide
    /// which row the context menu targets.
    /// </summary>
    private bool _cmInitiatedByKey;
    private bool _dirty;

    /// <summary>
    /// A menu opened from the keyboard targets the selected item's container; one opened by mouse
    /// targets the row under the pointer. With no row found the menu is cancelled. Otherwise the
    /// row is selected so that commands act on it.
    /// </summary>
    private void OnCmOpening(object sender, ContextMenuEventArgs e)
    {
      ListViewItem item = null;
      if (this._cmInitiatedByKey)
      {
        item = listView.ItemContainerGenerator.ContainerFromItem(listView.SelectedItem) as ListViewItem;
      }
      else
      {
        Point p = Mouse.GetPosition(listView);
        DependencyObject d = listView.InputHitTest(p) as DependencyObject;
        item = this.GetDependencyObjectFromVisualTree(d, typeof(ListViewItem)) as ListViewItem;
      }
      if (item == null)
      {
        e.Handled = true;
        return;
      }
      item.IsSelected = true;
    }

    /// <summary>
    /// Walks up from startObject, which is included, to the first element of the given type.
    /// Returns null if there is none or startObject is null.
    /// </summary>
    private DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
    {
      DependencyObject parent = startObject;
      while (parent != null)
      {
        if (type.IsInstanceOfType(parent))
          break;
        parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
      }
      return parent;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
      // Through ICommand the routed command is sent to the keyboard-focused element with a null
      // parameter. OnDelete itself ignores an empty selection.
      if (e.Key == Key.Delete)
      {
        SpgPasswords.DeleteCmd.Execute(null);
      }
      else if (e.Key == Key.Apps)
      {
        this._cmInitiatedByKey = true;
      }
    }

    private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      this._cmInitiatedByKey = false;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      OnPropertyChanged("TotalWidth");
      OnPropertyChanged("WidthOfIcon");
      OnPropertyChanged("WidthOfPasswordName");
      OnPropertyChanged("WidthOfPassword");
      OnPropertyChanged("WidthOfDateAndTime");
      OnPropertyChanged("WidthOfWebSite");
      OnPropertyChanged("WidthOfRegId");
    }

    private void OnLoaded(object sender, EventArgs e)
    {
      OnPropertyChanged("MaxViewHeight");
    }

    void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
      OnPropertyChanged("MaxViewHeight");
    }

    /// <summary>
    /// Tells OnActivated whether the view size has been computed once.
    /// </summary>
    private bool _maxViewHeightInitialized = false;

    private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
    {
      FocusHelper.Focus(FocusHelperButton);
    }

    void RetrievePasswords()
    {
      // Both collections are replaced, so bindings must be re-notified. Each GeneratedPassword of
      // the identified user is wrapped in a PasswordInfo, and the dirty flag is reset.
      _storedPasswords = new PasswordsData();
      _toBeDeleted = new PasswordsData();
      DataSource ds = (DataSource )this.DataContext;
      foreach (QlClr.GenPwd.GeneratedPassword gp in ds.IdentifiedUser.GeneratedPasswords)
      {
        _storedPasswords.Add(new SpgSelector.PasswordInfo(gp));
      }
      OnPropertyChanged("StoredPasswords");
      OnPropertyChanged("ToBeDeleted");

      IsDirty = false;
    }
    #endregion
  }
}
