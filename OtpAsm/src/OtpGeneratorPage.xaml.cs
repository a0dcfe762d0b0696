/*
 * Hosts a page whose only job is to start a separate generator program. When it is activated with
 * a data source that reports a valid license, it first switches the current page to the OtpMain
 * page and then launches otpgen.exe from the folder of the running assembly. Without a data source
 * or with an invalid license, activation does nothing. The page also supplies its name,
 * description and skin icon to the host. A link in the page opens an upgrade web address tagged
 * with the user's language.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using ControlCenter;

namespace OtpAsm
{
    public partial class OtpGenerator : UserControl, IPage, System.ComponentModel.INotifyPropertyChanged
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
        /// The presenter collection is created before InitializeComponent, so Presenters is never
        /// null once the markup has loaded.
        /// </summary>
        public OtpGenerator()
        {
            this._presenters = new ObservableCollection<UIElement>();
            this.InitializeComponent();
            bralazoLink.Click += (sender, e) => OnBralazoLink();

        }

        private void OnBralazoLink()
        {
            // CreateSpecificCulture turns a neutral culture into a specific one, so a neutral "fr"
            // gives "?lang=fr-FR". That query is appended to the policy value, or to the default
            // address when no policy is set.
            CultureInfo culture = new CultureInfo(UnmanagedUtils.InfraGetLangId());
            var url = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault) +
                string.Format("?lang={0}", CultureInfo.CreateSpecificCulture(culture.Name).Name);
            Process.Start(url);
        }

        /// <summary>
        /// Focus moves to Border_1 on every visibility change, whether the page is being shown or
        /// hidden.
        /// </summary>
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(this.Border_1);
        }

        public void LinkFired(byte number)
        {
            //nothing to do
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("OtpGeneratorName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("OtpGeneratorDescription");
        }

        public Array GetLinks()
        {
            // Ten empty slots are returned, so this page adds no link names of its own.
            string[] links = new string[10];
            return links;
        }

        public BitmapSource GetIcon()
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(Skin.GetSkinPath() + "/" + "casectog" + ".png", UriKind.RelativeOrAbsolute);
            bmp.EndInit();
            return bmp;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }

        /// <summary>
        /// Presenters is announced as changed here even though nothing is added to it, so bindings
        /// re-read it against the new data context.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Presenters"));
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Measuring with unbounded space makes DesiredSize the control's natural height.
        /// GetMaxWidth does the same for the width.
        /// </summary>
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
            return "OtpGenerator";
        }

        /// <summary>
        /// The page acts as an action and not as a destination. The current page is switched away
        /// before the process starts, so the user never stays on this page.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            // 1. get the data source
            DataSource ds = (DataSource)this.DataContext;
            if (ds == null || !ds.IsValidLicense)
            {
                return;
            }

            // set main page as current page
            ds.CurrentPage = ds.GetPage("OtpMain");


            // run the generator
            string strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The path is joined with a backslash to the assembly folder. Process.Start throws if
            // no file exists at that path.
            String fullpath = strPath + "\\otpgen.exe";
            Process.Start(fullpath);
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
    }
}
