/*
 * Shows a calibration prompt bound to a DataSource. On confirm it runs the data source's BioFrame
 * calibration through WaitWindow.WaitFor, reports either success or the error, and then closes.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for CalibrateDlg.xaml
    /// </summary>
    ///
    public partial class CalibrateDlg : Window
    {
        public CalibrateDlg(DataSource ds)
        {
            DataContext = ds;
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        private void OnCalibrate(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled so neither can be clicked while calibration runs; they are
            // not re-enabled because the window closes afterwards.
            btnCalibrate.IsEnabled = false;
            btnCancel.IsEnabled = false;
            try
            {
                System.ComponentModel.DoWorkEventHandler work = delegate
                {
                    DataSource ds = DataContext as DataSource;
                    ds.BioFrame.Calibrate(2);
                };
                WaitWindow.WaitFor(work, null);
                MessageBox.Show(this, InfraTools.GetString("Success"), InfraTools.GetString("Caption"),
                    MessageBoxButton.OK);
            }
            catch(Exception exc)
            {
                InfraTools.ShowError(Application.Current.MainWindow, exc);
            }
            // Reached after both success and failure, so the window closes in either case without
            // setting DialogResult.
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
