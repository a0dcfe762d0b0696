/*
 * Shows a license agreement loaded from a localized RTF file and holds navigation until the user
 * accepts it. Initialize must run first, because the other handlers cast DataContext to
 * DataSource. OnActivated puts the shared DataSource into single-page mode and loads the text.
 * Accepting clears the BioFrame license flag, revalidates the license when the App has a path, and
 * moves to the start page. Cancel shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.IO;
using System.Collections.Generic;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Eula.xaml
    /// </summary>
    public partial class Eula : UserControl, IPage
    {
        #region Private fields

        /// <summary>
        /// Set only by OnAccept and never reset; IsChangePossible reads it to decide whether
        /// leaving this page is allowed.
        /// </summary>
        bool _accepted = false;

        #endregion

        #region Constructor

        public Eula()
        {
            InitializeComponent();
        }

        #endregion

        #region IPage Members

        public bool NeedsUserVerified() { return false; }

        #endregion

        #region RTF Loading Helpers

        private static void LoadFile(string filename, RichTextBox richTextBox)
        {
            // An empty name also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException();
            if (!File.Exists(filename)) throw new FileNotFoundException();
            using (FileStream fs = File.OpenRead(filename))
            {
                // The range covers the whole document, so Load replaces any earlier content rather
                // than appending to it.
                TextRange range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                string extension = System.IO.Path.GetExtension(filename);
                // The extension comparison ignores case, so "license.RTF" loads as Rtf; any
                // extension other than .xaml or .rtf is read as plain text.
                string dataFormat = DataFormats.Text;
                if (string.Compare(extension, ".xaml", true) == 0)
                {
                    dataFormat = DataFormats.Xaml;
                }
                else if (string.Compare(extension, ".rtf", true) == 0)
                {
                    dataFormat = DataFormats.Rtf;
                }
                range.Load(fs, dataFormat);
            }
        }
         
        #endregion

        #region Events

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Prior and Next are the Page Up and Page Down keys.
            if (e.Key == Key.Prior)
            {
                licenseText.PageUp();
            }
            else if (e.Key == Key.Next)
            {
                licenseText.PageDown();
            }
        }

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            try
            {
                // Buttons and cursor are restored in the finally block, even when the dialog or
                // printing throws.
                buttonsGrid.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
                // ShowDialog returns a nullable bool, and a null result counts as cancelled.
                if (printDialog.ShowDialog().GetValueOrDefault() == true)
                {
                    printDialog.PrintDocument(((IDocumentPaginatorSource)licenseText.Document).DocumentPaginator, "");
                }
            }
            finally
            {
                buttonsGrid.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            _accepted = true;
            // Throws InvalidCastException if Initialize has not set a DataSource as the
            // DataContext.
            DataSource DS = (DataSource)this.DataContext;
            DS.BioFrame.ShowLicense = false;

            App application = Application.Current as App;
            if (application != null)
            {
                // Validation is skipped when the running application is not App or has no license
                // path.
                if (!string.IsNullOrEmpty(application.LicensePath))
                {
                    application.ValidateLicense(application.LicensePath);
                }
            }

            // Navigation comes last, after the flag and license state are updated.
            DS.CurrentPage = DS.StartPage;
        }

        #endregion

        #region IPage Members

        public bool IsChangePossible(ref object page)
        {
            // A null target is always allowed. Before acceptance, any other target is refused and
            // single-page mode stays on.
            if (page != null)
            {
                DataSource DS = (DataSource)this.DataContext;
                DS.IsSinglePage = !_accepted;
                return _accepted;
            }
            else
                return true;
        }

        public bool WillActivate()
        {
            return true;
        }

        public void OnActivated(IPage lastPage)
        {
            DataSource DS = (DataSource)this.DataContext;
            // The new list is empty, so no other pages are offered while the license is shown.
            DS.NavigatorList = new List<IPage>(1);
            DS.Instructions = InfraTools.GetString("EulaInstr");
            DS.Links = "";
            DS.IsSinglePage = true;

            // The file is reloaded on every activation, and a missing file throws
            // FileNotFoundException.
            LoadFile(InfraTools.GetAvailableLocale("license.rtf"), licenseText);
            licenseText.IsReadOnly = true;
        }

        public string GetName()
        {
            return InfraTools.GetString("Eula");
        }

        public string GetDescription()
        {
            return "";
        }

        public Array GetLinks()
        {
            // Returns ten null entries.
            string[] links = new string[10];
            return links;
        }

        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            return null;
        }

        public System.Windows.Media.Imaging.BitmapSource GetIcon2()
        {
            return null;
        }

        public void LinkFired(byte number)
        {}

        public PagePresenter GetPresenter()
        {
            return null;
        }

        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
        }

        public double GetMaxHeight()
        {
            return 200;
        }

        public double GetMaxWidth()
        {
            return 200;
        }

        public string GetId()
        {
            return "Eula";
        }
        #endregion

        #region IPage Members


        public void CustomAction(string param)
        {
            // Do nothing
        }

        public virtual bool IsAvailable()
        {
            return true;
        }
        #endregion
    }
}
