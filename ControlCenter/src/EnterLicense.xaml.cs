/*
 * Lets the user pick a license file and confirm it. LicenseFile is a dependency property whose
 * change callback raises PropertyChanged for the computed IsActivateEnabled. As a result, anything
 * bound to that flag is re-evaluated whenever the path changes, whether it was typed or set by
 * OnBrowse. OK and Cancel set DialogResult and close.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// Interaction logic for EnterLicense.xaml
	/// </summary>
	public partial class EnterLicense : Window, INotifyPropertyChanged
    {
        public EnterLicense()
        {
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public string LicenseFile
        {
            get
            {
                return GetValue(LicenseFileProperty) as string;
            }
            set
            {
                SetValue(LicenseFileProperty, value);
            }
        }

        /// <summary>
        /// IsActivateEnabled has no setter of its own, so this callback is the only place its
        /// change is announced.
        /// </summary>
        private static void OnLicenseFileChanged(DependencyObject sender,
                                                 DependencyPropertyChangedEventArgs e)
        {
            (sender as EnterLicense).OnPropertyChanged(new PropertyChangedEventArgs("IsActivateEnabled"));
        }

        public static DependencyProperty LicenseFileProperty =
            DependencyProperty.Register("LicenseFile",
            typeof(String),
            typeof(EnterLicense),
            new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnLicenseFileChanged)));

        /// <summary>
        /// True only for a non-empty path naming a file that exists at the moment of reading; a
        /// file deleted later is noticed only on the next LicenseFile change.
        /// </summary>
        public bool IsActivateEnabled
        {
            get
            {
                return string.IsNullOrEmpty(LicenseFile) == false && System.IO.File.Exists(LicenseFile);
            }
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
            fd.Filter = InfraTools.GetString("LicenseFileSelSpec");
            fd.CheckFileExists = true;
            fd.DefaultExt = ".ulc";
            fd.ValidateNames = true;
            // The path is assigned only on OK, so cancelling the browser keeps the previous
            // LicenseFile.
            if(fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                LicenseFile = fd.FileName;
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion
    }
}
