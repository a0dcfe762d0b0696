/*
 * Hosts presenters for the PasswordBank and PasswordBankSettings pages inside one page.
 * MakePageContent runs from both Initialize and OnActivated: it releases the old child presenters,
 * asks the DataSource for each child page, and records that page's presenter, the page itself and
 * its name at matching indices. It then passes the names to every presenter that GetPresenter
 * handed out for this page. LinkFired uses the same index to make the DataSource show that child
 * page. When the SimpleView policy is 1, activation instead hands the child pages to the
 * DataSource as siblings and switches to the first one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using ControlCenter;


namespace PasswordBankAsm
{
    /// <summary>
    /// Interaction logic for PbMain.xaml
    /// </summary>
    public partial class PbMain : UserControl, IPage, INotifyPropertyChanged
    {
        public bool NeedsUserVerified()
        {
            return true;  
        }

        /// <summary>
        /// Presenters of the child pages, shown inside this page and rebuilt by MakePageContent.
        /// </summary>
        private ObservableCollection<UIElement> _presenters;

        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set { _presenters = value; }
        }

        /// <summary>
        /// Presenters created for this page itself. Each one removes itself through OnRelease, so
        /// SetLinks reaches only live presenters.
        /// </summary>
        private List<IPagePresenter> _pagePresenters;

        /// <summary>
        /// The child pages themselves, at the same indices as _presenters and _links.
        /// </summary>
        private ObservableCollection<IPage> _siblings;


        public PbMain()
        {
            _presenters = new ObservableCollection<UIElement>();

            _pagePresenters = new List<IPagePresenter>();

            _siblings = new ObservableCollection<IPage>();

            // Ten link slots, filled from index 0. Unused slots stay null, and an eleventh child
            // page would overflow the array.
            _links = new string[10];

            InitializeComponent();
        }

        // From IPage
        public void LinkFired(byte number)
        {
            DataSource ds = DataContext as DataSource;
            // An index that is out of range is ignored. With both child pages present, 1 selects
            // the settings page.
            if (_presenters.Count > number)
            {
                ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
            }
        }

        // From IPage
        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("PbMainName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("PbMainDescription");
        }

        string[] _links;

        public Array GetLinks()
        {
            return _links;
        }
        public BitmapSource GetIcon()
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new System.Uri(Skin.GetSkinPath() + @"/capwdban.png", UriKind.RelativeOrAbsolute);
            img.EndInit();

            return img;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            // We have no presenter. We are the presenter
            PagePresenter p = new PagePresenter();
            p.ChildPage = this;
            p.OnRelease += delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            };
            // Tracked so that later rebuilds can push updated links to this presenter.
            _pagePresenters.Add(p);
            return p;
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            MakePageContent();
        }

        private void MakePageContent()
        {
            DataSource ds = DataContext as DataSource;

            // A new array on each rebuild, so names from an earlier build never remain.
            _links = new string[10];

            //dispose existing presenters

            foreach (UIElement uie in _presenters)
            {
                IPagePresenter pp = (IPagePresenter)uie;
                // Each old child presenter is released before the collection is cleared.
                pp.Release();
            }

            _presenters.Clear();   
            // Shared by reference across the AddPage calls, so each page that is found takes the
            // next slot.
            int count=0;
            _siblings.Clear();

            //check which pages are actually to be loaded in _siblings[]

                      AddPage(ds, "PasswordBank", ref count);

                        AddPage(ds, "PasswordBankSettings", ref count);

            // Give the links to the presenters
            foreach (IPagePresenter pp in _pagePresenters)
            {
                pp.SetLinks(_links);
            }

            // Tells bindings on the Presenters property to read it again after the rebuild.
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
        }

        private void AddPage(DataSource ds, string name, ref int index)
        {
            IPage p = ds.GetPage(name);
            // A missing page is skipped. The presenter, sibling and link lists all grow together,
            // so their indices stay aligned.
            if (p != null)
            {
                _presenters.Add(p.GetPresenter());
                _siblings.Add(p);
                _links[index++] = p.GetName();
            }
        }

        // The only reason i have to add this is a proper focus management in the WPF environment

        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Just for setting the keyboard focus.
            FocusHelper.Focus(dash);
        }

        // The page has to provide its data via INotifyPropertyChanged details
        public event PropertyChangedEventHandler PropertyChanged;

        // The presenter code is using this method
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }

        }

        

        public virtual double GetMaxHeight()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height; ;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width; ;
        }


        public virtual string GetId()
        {
            return "PbMain";
        }

        // From IPage
        public virtual void OnActivated(IPage lastPage)
        {
            // Presenters may have changed, so better rebuild
            MakePageContent();

            DataSource ds = DataContext as DataSource;

            ds.Instructions = InfraTools.GetString("PbMainInstructions");
            // Unlike the settings page, this always includes the Applications link.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                                "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" + 
                                "\r/" + ds.GetPage("Applications").GetName() + "|Applications/" +  
                                "\r/" + ds.GetPage("Settings").GetName() + "|Settings/" +
                                "\r/" + ds.GetPage("Help").GetName()+ "|Help/";

            // Assumes at least one child page was found. If none was, reading _siblings[0] throws.
            if (InfraTools.GetPolicy("SimpleView", 0) == 1)
            {
                ds.Siblings = _siblings;
                ds.CurrentPage = _siblings[0];

                // Clears WasActivated on every presenter the DataSource holds before marking only
                // this page's own presenters. The order matters, because the second loop must run
                // last.
                foreach (PagePresenter pp in ds.Presenters)
                {
                    pp.WasActivated = false;
                }

                foreach (PagePresenter pp in _pagePresenters)
                {
                    pp.WasActivated = true;
                }
            }
        }

        public virtual bool WillActivate()
        {
            DataSource ds = DataContext as DataSource;

            // The page is hidden from activation until the identified user is enrolled.
            if (!ds.IsUserEnrolled)
            {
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
    }
}
