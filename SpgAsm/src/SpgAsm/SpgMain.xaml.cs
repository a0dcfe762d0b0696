/*
 * Hosts the presenters of two child pages and lets numbered links switch to them. Initialize binds
 * the page to the DataSource, looks up the "SPwdGen" and "SpgPasswords" pages, and adds each one
 * that exists to Presenters, with its display name in _links. It then gives the filled _links
 * array to every presenter this page has handed out through GetPresenter. LinkFired maps a link
 * number back to a child page by its position in Presenters.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ControlCenter;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using QlClr;

namespace SpgAsm
{
  public partial class SpgMain : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
  {
    public bool NeedsUserVerified()
    {
      return true;
    }

    /// <summary>
    /// Child-page presenters in the order AddPage found them; LinkFired indexes into this
    /// collection.
    /// </summary>
    ObservableCollection<UIElement> _presenters;
    List<IPagePresenter> _pagePresenters;
    /// <summary>
    /// Child-page names, packed from slot 0 in the same order as the presenters added by
    /// Initialize.
    /// </summary>
    string[] _links;

    public ObservableCollection<UIElement> Presenters
    {
      get { return _presenters; }
      set { _presenters = value; }
    }

    public SpgMain()
    {
      _presenters = new ObservableCollection<UIElement>();
      _pagePresenters = new List<IPagePresenter>();
      _links = new string[10]; // 10 is MAX
      InitializeComponent();
    }

    /// <summary>
    /// A number at or past the presenter count is ignored; with both child pages found, 1 opens
    /// SpgPasswords and 2 does nothing.
    /// </summary>
    public void LinkFired(byte number)
    {
      DataSource ds = (DataSource )this.DataContext;
      if (_presenters.Count > number)
        ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
    }

    public bool IsChangePossible(ref object page)
    {
      return true;
    }

    public string GetName()
    {
      return InfraTools.GetString("SpgMainName");
    }

    public string GetDescription()
    {
      return InfraTools.GetString("SpgMainDescription");
    }

    public Array GetLinks()
    {
      return _links;
    }

    public BitmapSource GetIcon()
    {
      BitmapImage bi = new BitmapImage();
      bi.BeginInit();
      bi.UriSource = new Uri(Skin.GetSkinPath() + "/cstrgenm.png", UriKind.RelativeOrAbsolute);
      bi.EndInit();

      return bi;
    }

    public BitmapSource GetIcon2()
    {
      return null;
    }

    public PagePresenter GetPresenter()
    {
      PagePresenter presenter = new PagePresenter();
      presenter.ChildPage = this;
      // Releasing a presenter removes it from the list, so later Initialize calls stop pushing
      // links to it.
      presenter.OnRelease += delegate(IPagePresenter target) { _pagePresenters.Remove(target); };
      _pagePresenters.Add(presenter);
      return presenter;
    }

    public void Initialize(DataSource ds)
    {
      this.DataContext = ds;

      // pages
      _links = new string[10]; // 10 is MAX
      // index moves only when a page is found, so there are no gaps: if SPwdGen is missing,
      // SpgPasswords takes slot 0.
      int index = 0;
      AddPage(ds, "SPwdGen", ref index);
      AddPage(ds, "SpgPasswords", ref index);

      // links
      foreach (IPagePresenter presenter in _pagePresenters)
      {
        presenter.SetLinks(_links);
      }

      OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
    }

    /// <summary>
    /// A null page from GetPage adds nothing and leaves index unchanged; _links has ten slots.
    /// </summary>
    void AddPage(DataSource ds, string name, ref int index)
    {
      IPage page = ds.GetPage(name);
      if (page != null)
      {
        _presenters.Add(page.GetPresenter());
        _links[index++] = page.GetName();
      }
    }

    private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
    {
      FocusHelper.Focus(dash);
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      if (this.PropertyChanged != null)
      {
        this.PropertyChanged(this, e);
      }
    }

    public virtual double GetMaxHeight()
    {
      // Measuring against infinite space gives the size the content wants with no limits.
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
      return "SpgMain";
    }

    /// <summary>
    /// Each Links entry has the form "/Name|PageId/", with \r between entries and an extra \r after
    /// the start page.
    /// </summary>
    public virtual void OnActivated(IPage lastPage)
    {
      DataSource ds = (DataSource )this.DataContext;
      ds.Instructions = string.Empty;
        ds.Links = "/" +
          ds.GetPage("StartPage").GetName() + "|StartPage/\r\r/" +
          ds.GetPage("Identity").GetName() + "|Identity/\r/" +
          ds.GetPage("Applications").GetName() + "|Applications/\r/" +
          ds.GetPage("Settings").GetName() + "|Settings/\r/" +
          ds.GetPage("Help").GetName() + "|Help/";
    }

    /// <summary>
    /// The page refuses activation when the user is not enrolled.
    /// </summary>
    public virtual bool WillActivate()
    {
      DataSource ds = (DataSource )this.DataContext;
      if (!ds.IsUserEnrolled) // should never be NOT enrolled
        return false;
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
  }
}
