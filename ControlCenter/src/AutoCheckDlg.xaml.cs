/*
 * Asks a yes/no question in a modal window and, on either answer, records the DoNotShowAgainBox
 * check state so the caller can read DoNotShowUpdateAgain once ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for AutoCheckDlg.xaml
    /// </summary>
    public partial class AutoCheckDlg : Window
    {
        public AutoCheckDlg()
        {
            InitializeComponent();
            _doNotShowUpdateAgain = false;
        }

        /// <summary>
        /// Stays false until a button is clicked; closing the window any other way leaves it false.
        /// </summary>
        public bool DoNotShowUpdateAgain
        {
            get
            {
                return _doNotShowUpdateAgain;
            }
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            _doNotShowUpdateAgain = DoNotShowAgainBox.IsChecked.Value;
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            _doNotShowUpdateAgain = DoNotShowAgainBox.IsChecked.Value;
            DialogResult = false;
        }
        private Boolean _doNotShowUpdateAgain;
    }
}
