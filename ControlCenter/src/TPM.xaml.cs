/*
 * Shows whether the TPM works and lets the user initialize it. Initialize stores the DataSource
 * and starts a WaitWindow background job that reads the TPM status code from BioFrame, then raises
 * the two derived properties on the UI thread. IsAvailable and OnInitialize wait for that job and
 * drop it before they use the status. Navigation away is refused while the job is still busy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Threading;

namespace ControlCenter
{
	/// <summary>
	/// Interaction logic for TPM.xaml
	/// </summary>
    public partial class TPM : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
	{
        /// <summary>
        /// Background job started by Initialize. It is set to null once waited on, so a later
        /// Initialize creates a new one.
        /// </summary>
        private WaitWindow _worker;
        /// <summary>
        /// Status code read from BioFrame, 0 until the job stores a value.
        /// </summary>
        private int _tpmStatus;

        public bool NeedsUserVerified()
        {
            return false;
        }

        public TPM()
		{
			InitializeComponent();
   		}

        public bool NeedsTPMInitialization { get { return _tpmStatus == 2; } } // 0 - Unusable, 1 - OK, 2 - Need Init, 3 - Cannot switch to advanced, are you an admin?
        /// <summary>
        /// Any nonzero status, including 2 and 3, counts as working.
        /// </summary>
        public bool IsTPMWorking { get { return _tpmStatus != 0; } }


        public void LinkFired(byte number)
           {
              return;
           }

        /// <summary>
        /// Refuses navigation only while the status job runs.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            return _worker == null || !_worker.IsBusy;
        }
        #region IPage Members

        public string GetName()
        {
            return InfraTools.GetString("TPMPage");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("TPMDesc");
        }

        public Array GetLinks()
        {
            return new string[10];
        }

        public BitmapSource GetIcon()
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Skin.GetSkinPath() + "/csatpm.png", UriKind.RelativeOrAbsolute);
            bi.EndInit();
            return bi;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public PagePresenter GetPresenter()
        {
            PagePresenter pp = new PagePresenter();
            pp.ChildPage = this;
            return pp;
        }
        #endregion

        /// <summary>
        /// Repeated calls reuse the worker and start no second job while one is busy.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;

            if (_worker == null)
                _worker = new WaitWindow();

            if (!_worker.IsBusy)
                _worker.StartWork(delegate(object sender1, DoWorkEventArgs e1)
                {
                    // Runs on the worker thread, so the change notifications are sent back through
                    // the Dispatcher.
                    _tpmStatus = ds.BioFrame.TPMStatus;
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate(object arg) {
                       OnPropertyChanged(new PropertyChangedEventArgs("NeedsTPMInitialization"));
                       OnPropertyChanged(new PropertyChangedEventArgs("IsTPMWorking"));
                       return null;
                    }, null);
                }, delegate(object sender2, RunWorkerCompletedEventArgs e2)
                {
                    // A non-null Result is cast to Exception and shown as an error.
                    if (e2.Result != null)
                    {
                        InfraTools.ShowError(Application.Current.MainWindow, (Exception)e2.Result);                        
                    }
                }, null);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
		
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion

		#region IPage Members
		public virtual double GetMaxHeight()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Height;
		}

		public virtual double GetMaxWidth()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Width;
		}

		public virtual string GetId()
		{
			return "TPM";
		}
		public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            ds.Instructions = string.Empty;
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                       "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" + "\r" +
                       "/" + ((ds.GetPage("Applications").WillActivate()) ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") +
                       ds.GetPage("Settings").GetName() + "|Settings/" +
                       "\r/" + ds.GetPage("Help").GetName() + "|Help/";
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        public virtual void CustomAction(string param)
        {}
        /// <summary>
        /// Blocks until the status job ends, so the answer reflects the status it read; the page is
        /// available for any nonzero status.
        /// </summary>
        public virtual bool IsAvailable()
        {
            if (_worker != null)
            {
                _worker.Wait();
                _worker = null;
            }
            return _tpmStatus != 0;
        }
        #endregion

        /// <summary>
        /// Waits out the status job first, so its late result cannot overwrite the status set
        /// below.
        /// </summary>
        private void OnInitialize(object sender, RoutedEventArgs e)
        {
            if (_worker != null)
            {
                _worker.Wait();
                _worker = null;
            }

            try
            {
                DataSource ds = (DataSource)DataContext;
                // Runs InitializeTPM with 0 and two empty strings. Anything thrown on the way goes
                // to the catch below, which leaves the status unchanged.
                WaitWindow.WaitFor(delegate(object sender2, DoWorkEventArgs e2)
                {
                    ds.BioFrame.InitializeTPM(0, "", "");
                }, null);

                MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("Success"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
                // Set directly rather than read again, so the page reports a working, initialized
                // TPM at once.
                _tpmStatus = 1;
                OnPropertyChanged(new PropertyChangedEventArgs("NeedsTPMInitialization"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsTPMWorking"));

            }
            catch (Exception ex)
            {
                InfraTools.ShowError(Application.Current.MainWindow, ex);             
            }
        }
	}
}
