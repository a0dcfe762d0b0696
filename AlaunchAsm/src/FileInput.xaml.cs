/*
 * A dialog for entering or editing an application launch entry: its title, file, working directory
 * and parameters, each exposed as a string property that reads and writes a text field. The caller
 * builds it with bIsNew, shows it, then reads DialogResult, the field properties and WantDelete. A
 * true result with WantDelete set means the entry was to be deleted; a true result without it
 * means OK was pressed.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading;

using System.Windows.Forms;
using ControlCenter;

namespace AlaunchAsm
{
    public partial class FileInput : System.Windows.Window
    {
	/// <summary>
	/// Registered as a dependency property rather than a plain field; the constructor sets it to
	/// true.
	/// </summary>
	public static DependencyProperty IsFileProperty =
            DependencyProperty.Register("IsFile", typeof(bool), typeof(FileInput));
        private bool mbWantDelete;
        
        public FileInput(bool bIsNew)
        {
            InitializeComponent();

            IsFile = true;
            // The delete button is hidden for a new entry and shown when editing an existing one.
            appDelete.Visibility = (bIsNew
                ? Visibility.Hidden
                : Visibility.Visible);

            mbWantDelete = false;

            InfraTools.PrepareForDragging(this);
        }

        void FileSelect(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // The filter comes from a resource string and must use the OpenFileDialog
            // "description|pattern" format, or setting Filter throws.
            ofd.Filter = InfraTools.GetString("AppLaunchFileSelSpec");

            if (System.Windows.Forms.DialogResult.OK == ofd.ShowDialog()) 
            {
                appField.Text = ofd.FileName;

                if (titleField.Text.Length == 0) 
                {
                    // An existing title is kept; an empty one is derived from the file name, so
                    // "C:\Tools\notepad.exe" gives "notepad".
                    titleField.Text = System.IO.Path.GetFileNameWithoutExtension(ofd.FileName);
                }
            }
        }

        void OnDelete(object sender, RoutedEventArgs e)
        {
            bool bConfirmed = (MessageBoxResult.Yes == System.Windows.MessageBox.Show(this,
                InfraTools.GetString("DeleteApplication"),
                    InfraTools.GetString("Caption"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question));

            if (bConfirmed) 
            {
                Thread.Sleep(150);
                // Set before DialogResult so the caller can tell deletion apart from OK, which
                // also returns true.
                mbWantDelete = true;
#pragma warning disable 0618
                DialogResult = true;
#pragma warning restore 0618
                Close();
            }
        }

        public string AppTitle
        {
            get
            {
                return titleField.Text;
            }
            set 
            {
                titleField.Text = value;
            }
        }

        public string AppFile
        {
            get 
            {
                return appField.Text;
            }
            set 
            {
                appField.Text = value;
            }
        }

        public string AppDirectory
        {
            get
            {
                return pathField.Text;
            }
            set 
            {
                pathField.Text = value;
            }
        }

        public string AppParameters
        {
            get
            {
                return paramField.Text;
            }
            set 
            {
                paramField.Text = value;
            }
        }

        public bool IsFile
        {
            get
            {
                return (bool)GetValue(IsFileProperty);
            }
            set 
            {
                SetValue(IsFileProperty, value);
            }
        }
        
        /// <summary>
        /// Starts false; only OnDelete sets it from inside the dialog.
        /// </summary>
        public bool WantDelete
        { 
            get 
            {
                return mbWantDelete;
            }
            set 
            {
                mbWantDelete = value;
            }
        }

	void OnOk(object sender, RoutedEventArgs e)
        {
#pragma warning disable 0618
            // WantDelete is still false here, so a true result means save the fields.
            this.DialogResult = true;
#pragma warning restore 0618
            Close();
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
#pragma warning disable 0618
            this.DialogResult = false;
#pragma warning restore 0618
            Close();
        }
    }
}
