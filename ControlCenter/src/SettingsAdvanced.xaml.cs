/*
 * Hub page that gathers the Policies, BiometrySettings and TPM pages, when the DataSource has
 * them, as child presenters with matching link names. Initialize fills Presenters and the links
 * array in step, so link number n and Presenters[n] refer to the same page, and LinkFired
 * navigates by that index. GetPresenter tracks the presenters it hands out for this page; those
 * existing when Initialize runs receive the link names, and each one is dropped from the list when
 * it is released.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using ControlCenter;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for SettingsAdvanced.xaml
    /// </summary>
    public partial class SettingsAdvanced : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Presenters created for this page by GetPresenter; each removes itself through its
        /// OnRelease handler.
        /// </summary>
        List<IPagePresenter> _pagePresenters;
		ObservableCollection<UIElement> _presenters;
		public bool NeedsUserVerified()
		{
			return false;
		}

		/// <summary>
		/// Child page presenters shown on this page, in the same order as _links.
		/// </summary>
		public ObservableCollection<UIElement> Presenters
        {
            get
            {
                return _presenters;
            }
            set
            {
                _presenters = value;
            }
        }
        
        /// <summary>
        /// Ten slots; only the first entries, one per child page found, are filled, and the rest
        /// stay null.
        /// </summary>
        string[] _links;
        public SettingsAdvanced()
        {
            _presenters = new ObservableCollection<UIElement>();
            _pagePresenters = new List<IPagePresenter>();
            _links = new string[10];
            InitializeComponent();
        }
        public void LinkFired(byte number)
        {
            DataSource ds = (DataSource)this.DataContext;
            // A link number with no matching presenter is ignored; otherwise the child page
            // becomes the current page.
            if (_presenters.Count > number)
                ds.CurrentPage = ((PagePresenter)_presenters[number]).ChildPage;
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("SettingsAdvanced");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("SettingsAdvancedDesc");
        }
        public Array GetLinks()
        {
            return _links;
        }
        

        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            System.Windows.Media.Imaging.BitmapImage icon = new System.Windows.Media.Imaging.BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(Skin.GetSkinPath() + "/csettina.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }
        public System.Windows.Media.Imaging.BitmapSource GetIcon2()
        {
            return null;
        }
        public PagePresenter GetPresenter()
        {
            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            // The handler removes the presenter from the tracked list once it is released, so
            // later Initialize calls do not update it.
            presenter.OnRelease += new ReleasedEventHandler(delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            });
            _pagePresenters.Add(presenter);
            return presenter;
        }
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
            // Replaced here, so GetLinks returns this new array after Initialize, not the one
            // created in the constructor.
            _links = new string[10];
            int index = 0;
            // Each child page is looked up by id and skipped when absent; index advances only for
            // pages found, which keeps links and presenters aligned.
            if (ds.GetPage("Policies") != null)
            {
                _presenters.Add(ds.GetPage("Policies").GetPresenter());
                _links[index++] = ds.GetPage("Policies").GetName();
            }
            if (ds.GetPage("BiometrySettings") != null)
            {
                _presenters.Add(ds.GetPage("BiometrySettings").GetPresenter());
                _links[index++] = ds.GetPage("BiometrySettings").GetName();
            }
			if (ds.GetPage("TPM") != null)
			{
				_presenters.Add(ds.GetPage("TPM").GetPresenter());
				_links[index++] = ds.GetPage("TPM").GetName();
			}

            // Presenters handed out before Initialize were given no links, so they receive the
            // filled array here.
            foreach (IPagePresenter p in _pagePresenters)
            {
                p.SetLinks(_links);
            }
            // The collection object is unchanged, but the notification makes bindings read
            // Presenters again.
            OnPropertyChanged(new PropertyChangedEventArgs("Presenters"));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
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
            return "SettingsAdvanced";
        }
        /// <summary>
        /// Only resets instructions and rebuilds the shared navigation links; the Applications link
        /// is included only if that page will activate.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = string.Empty;
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r"
                        + "/" + ds.GetPage("Identity").GetName() + "|Identity/\r"
                        + "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "")
                        + ds.GetPage("Settings").GetName() + "|Settings/\r"
                        + "/" + ds.GetPage("Help").GetName() + "|Help/";
        }
        public virtual bool WillActivate()
        {
            return true;
        }
        public virtual void CustomAction(string param)
        {
        }
        public virtual bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Moves focus to the dash element whenever the page is shown or hidden.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(dash);
        }
    }
}
