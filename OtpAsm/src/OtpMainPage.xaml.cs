/*
 * Acts as the hub page for the OTP section. Initialize looks up the Otp, OtpImport and
 * OtpGenerator pages and stores a presenter and a link name for each page that exists, keeping
 * both lists in the same order. The link names are then pushed to every presenter this page has
 * handed out through GetPresenter. LinkFired maps a link number back to the stored presenter and
 * makes that presenter's page current. OnActivated fills the data source's navigation links, and
 * WillActivate lets the page open only for an enrolled user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using ControlCenter;

namespace OtpAsm
{
	public partial class OtpMain : UserControl, IPage, System.ComponentModel.INotifyPropertyChanged
	{
        public bool NeedsUserVerified()
        {
            return true;
        }

        private ObservableCollection<UIElement> _presenters;
        public ObservableCollection<UIElement> Presenters
        {
            get { return _presenters; }
            set { _presenters = value; }
        }

        /// <summary>
        /// Holds the presenters created by GetPresenter for this page. Each one removes itself on
        /// release, and each receives the link names in Initialize.
        /// </summary>
        List<IPagePresenter> _pagePresenters;
        /// <summary>
        /// Holds up to ten link names. Index n names the page whose presenter sits at
        /// _presenters[n].
        /// </summary>
        string[] _links;

		public OtpMain()
		{
            _presenters = new ObservableCollection<UIElement>();
            _pagePresenters = new List<IPagePresenter>();
            _links = new string[10];

			this.InitializeComponent();
		}

        /// <summary>
        /// An out-of-range number is ignored. Because AddPage skips missing pages, the indices
        /// shift: with no OtpImport page, link 1 selects OtpGenerator.
        /// </summary>
        public void LinkFired(byte number)
        {
            DataSource ds = (DataSource)this.DataContext;
            if (_presenters.Count > number)
            {
                ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
            }
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("OtpMainName");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("OtpMainDescription");
        }
        /// <summary>
        /// The live array is returned. Initialize replaces it, so an array fetched earlier keeps
        /// the old names.
        /// </summary>
        public Array GetLinks()
        {
            return _links;
        }
        public BitmapSource GetIcon()
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(Skin.GetSkinPath() + "/" + "casectok" + ".png", UriKind.RelativeOrAbsolute);
            bmp.EndInit();
            return bmp;
        }
        public BitmapSource GetIcon2()
        {
            return null;
        }
        /// <summary>
        /// Each presenter wraps this page and drops out of _pagePresenters when released, so
        /// SetLinks in Initialize reaches only presenters that are still live.
        /// </summary>
        public PagePresenter GetPresenter()
        {
            PagePresenter pp = new PagePresenter();
            pp.ChildPage = this;
            pp.OnRelease += delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            };
            _pagePresenters.Add(pp);
            return pp;
        }
        /// <summary>
        /// Every old sub-page presenter is released before the collection is cleared. Without this,
        /// a reload would discard presenters without release.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
            // clear before reloading
            foreach (IPagePresenter pp in _presenters)
                pp.Release();
            _presenters.Clear();
            // A fresh array keeps names from an earlier load from lingering when fewer pages are
            // found this time.
            _links = new string[10];

            // index of link in _links
            int i = 0;

            // update links
            AddPage(ds, "Otp", ref i);
            AddPage(ds, "OtpImport", ref i);
            AddPage(ds, "OtpGenerator", ref i);
            // Presenters already shown for this page get the rebuilt names. Without this, they
            // would keep the old array.
            foreach (IPagePresenter ip in _pagePresenters)
            {
                ip.SetLinks(_links);
            }

            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Presenters"));
        }
        /// <summary>
        /// The index advances only when the page exists, so _links and _presenters stay aligned.
        /// With three calls, at most three of the ten slots are filled.
        /// </summary>
        private void AddPage(DataSource ds, string name, ref int index)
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
            FocusHelper.Focus(this.dash);
        }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public virtual double GetMaxHeight()
        {
            this.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            this.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "OtpMain";
        }

        /// <summary>
        /// The links string is built from entries of the form "/Name|PageId/" separated by "\r",
        /// with a double "\r" after the start page entry. The display name comes from each page's
        /// GetName.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = string.Empty;
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" +
                "\r/" + ds.GetPage("Applications").GetName() + "|Applications/" +
                "\r/" + ds.GetPage("Settings").GetName() + "|Settings/" +
                "\r/" + ds.GetPage("Help").GetName() + "|Help/";
        }

        /// <summary>
        /// Activation is refused for a user who is not enrolled.
        /// </summary>
        public virtual bool WillActivate()
        {
            DataSource ds = (DataSource)this.DataContext;

            // do not activate this page if the user is not enrolled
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
