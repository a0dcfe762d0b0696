/*
 * Asks whether to export, returning true from ShowDialog for Export and false for Cancel, and
 * exposes a DoNotShow flag to the caller.
 */
using System;
using System.Windows;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for ExportQuestion.xaml
    /// </summary>
    public partial class ExportQuestion : Window
    {
        public ExportQuestion()
        {
            _doNotShow = false;
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }


        /// <summary>
        /// Starts false and changes only through its setter; the dialog's own handlers never touch
        /// it.
        /// </summary>
        public bool DoNotShow
        {
            get
            {
                return _doNotShow;
            }
            set
            {
                _doNotShow = value;
            }
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private Boolean _doNotShow;
    }
}
