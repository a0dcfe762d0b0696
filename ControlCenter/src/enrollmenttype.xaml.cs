/*
 * Lets the user choose between the device and disk options before enrolling, then moves on to the
 * enrollment page. On activation it starts a three-second Windows Forms timer whose ticks raise
 * the device properties again. The timer is stopped when a device is seen or when navigation is
 * allowed. Until the user applies a choice, the page stays single and refuses navigation, except
 * toward the license page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Markup;
using System.Runtime;
using ControlCenter.Infrastructure.Tools;

namespace ControlCenter
{
	/// <summary>
	/// Interaction logic for EnrollmentType.xaml
	/// </summary>
    public partial class EnrollmentType : System.Windows.Controls.UserControl, IPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Set by OnApply. While false, IsChangePossible keeps the page single and refuses
		/// navigation, except toward the license page or a null target.
		/// </summary>
		private bool _accepted;
		/// <summary>
		/// Polling timer, recreated on each activation.
		/// </summary>
		private System.Windows.Forms.Timer _timer;
		
		public EnrollmentType()
		{
			InitializeComponent();
		}

        public bool NeedsUserVerified()
        {
            return false;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// 3 sec timer tick
		///  UI must be updated - enabling sensor mode according to present of sensor, etc..
		/// </summary>
		private void _timer_Tick(object sender, EventArgs e)
		{
			OnPropertyChanged(new PropertyChangedEventArgs("IsDevicePresent"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsDeviceModePossible"));
		}

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion

        /// <summary>
        /// True only while a timer exists and BioFrame reports a current device. The first such
        /// read stops the timer.
        /// </summary>
        public bool IsDevicePresent
        {
            get 
            {
            	DataSource ds = (DataSource) DataContext;
                if (ds != null)
					if (ds.BioFrame.CurrentDevice != null && _timer != null)
					{ 
						// Device - no need to check anymore
						_timer.Stop();
						return true;
					}
            	return false;
            }
        }

        /// <summary>
        /// Device mode is possible only when Win7Tools.IsWinBio() is false and the current device's
        /// Version is at least 0x04020000. In every other case the disk option is checked, so the
        /// selection falls back to disk.
        /// </summary>
        public bool IsDeviceModePossible
        {
            get 
            {
				DataSource ds = (DataSource)DataContext;
				
				if( ds != null)
				{
					if (!Win7Tools.IsWinBio())
					{
						if (ds.BioFrame.CurrentDevice != null)
						{
							if (ds.BioFrame.CurrentDevice.Version >= 0x04020000) // not embedded
								return true;
						}
					}
				}

				if (_disk != null)
					_disk.IsChecked = true;
            	return false;

            }
        }
        /// <summary>
        /// Does nothing without a current device. DeviceBio becomes 1 when the device option is
        /// checked and 0 otherwise, and both enrollment states lead to EnrollPage.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
			if (ds.BioFrame.CurrentDevice == null)
				return;
			
            _accepted = true;
            ds.BioFrame.DeviceBio = (_device.IsChecked == true) ? 1U : 0U;

			if (ds.IsUserEnrolled)
				ds.CurrentPage = ds.GetPage("EnrollPage");
			else
				ds.CurrentPage = ds.GetPage("EnrollPage");
        }

        #region IPage Members
        public bool IsChangePossible(ref object page)
        {
			if (page != null && (page as IPage).GetId() == "LicensePage")
				return true;
            DataSource ds = (DataSource)DataContext;
			// Stores !_accepted in IsSinglePage before answering, so a page not yet accepted stays
			// single.
			ds.IsSinglePage = !_accepted;
        
			if (_accepted && _timer != null || page == null) // user or other part fired navigation
			{
				_timer.Stop();
				return true;
			}
			
            return (_accepted);
        }

        public bool WillActivate()
        {
            return true;
        }

        public void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            // Empties the navigator list and the links, so this page offers no other navigation.
            ds.NavigatorList = new System.Collections.Generic.List<IPage>(1);
           	ds.Instructions = InfraTools.GetString("DeviceSelectInstr");
            ds.Links = "";
			// Starts on the device option; the presence check below may switch it to disk.
			_device.IsChecked = true;
			ds.IsSinglePage = true;
			// A new timer is created on each activation, so the one an earlier activation started
			// is stopped and released first.
			if (_timer != null)
				_timer.Dispose();
			_timer = new System.Windows.Forms.Timer();
			// Interval of 3 * 1000 ms, which is 3 seconds between presence checks.
			_timer.Interval = 3 * 1000;
			_timer.Tick += new EventHandler(_timer_Tick);
			_timer.Start();
			
			// Initial UI update of device presence
			OnPropertyChanged(new PropertyChangedEventArgs("IsDevicePresent"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsDeviceModePossible"));
        }

        public string GetName()
        {
            return InfraTools.GetString("DeviceSelect");
        }

        public string GetDescription()
        {
            return "";
        }

        public Array GetLinks()
        {
            return new string[10];
        }

        public BitmapSource GetIcon()
        {
            return null;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public void LinkFired(byte number)
        {
            return;
        }
        public PagePresenter GetPresenter()
        {
            return null;
        }
        #endregion

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }

		#region IPage Members
		public double GetMaxHeight()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Height;
		}

		public double GetMaxWidth()
		{
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Width;
		}

		public string GetId()
		{
			return "EnrollmentType";
		}
		public void CustomAction(string param)
		{}

		public virtual bool IsAvailable()
        {
            return true;
        }
		#endregion

	}
}
