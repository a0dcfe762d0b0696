/*
 * Page that, once activated, has the user pick a license file in an EnterLicense dialog, reads its
 * bytes and hands them to the DataSource's BioFrame for checking and saving. Files ending in
 * ".lim" follow a separate limitations path. Other files are treated as licenses: on success it
 * sets the DataSource license flags and reassigns CurrentPage several times, ending on the page
 * that was active before. The page stays available only while the DataSource reports no valid
 * license.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Globalization;
using System.IO;

using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;

namespace ControlCenter {
  public partial class LicensePage : UserControl, IPage, INotifyPropertyChanged {
    
    #region IPage Members
    
    public bool NeedsUserVerified() { return false; }
    
    public LicensePage() {
      InitializeComponent();
    }

    public void LinkFired(byte number) { }

    public bool IsChangePossible(ref object page) { return true; }
    public string GetName() { return InfraTools.GetString("License"); }
    public string GetDescription() { return InfraTools.GetString("LicenseDesc"); }
    public Array GetLinks() {
      // Ten entries, all null.
      string[] links = new string[10];
      return links;
    }
    public BitmapSource GetIcon() {
      BitmapImage image = new BitmapImage();
      image.BeginInit();
      // The icon path is built from the current skin folder, so the image follows the active skin.
      image.UriSource = new Uri(Skin.GetSkinPath() + @"/chabout.png", UriKind.RelativeOrAbsolute);
      image.EndInit();
      return image;
    }
    public BitmapSource GetIcon2() { return null; }
    public PagePresenter GetPresenter() { return new PagePresenter() { ChildPage = this }; }
    public void Initialize(DataSource ds) { DataContext = ds; }
    
    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged(PropertyChangedEventArgs e) { if (PropertyChanged != null) PropertyChanged(this, e); }
    
    public virtual double GetMaxHeight() {
      // Measuring with unbounded space makes DesiredSize report the content's natural size rather
      // than a size limited by the layout.
      Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
      return DesiredSize.Height;
    }
    public virtual double GetMaxWidth() {
      Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
      return DesiredSize.Width;
    }

    public virtual string GetId() { return "LicensePage"; }

    public virtual void OnActivated(IPage lastPage) {
      DataSource data = DataContext as DataSource;
      // Before the dialog opens, CurrentPage is set back to the page that was active before this
      // one.
      data.CurrentPage = lastPage;
      data.LastPage = null; 
      EnterLicense dialog = new EnterLicense();
      dialog.Owner = Application.Current.MainWindow;
      if (dialog.ShowDialog() == true) {
        try {
          byte[] bytes = File.ReadAllBytes(dialog.LicenseFile);
          // The culture comes from the language id and is only used for the case-insensitive
          // extension test below; a bad id throws and ends in the catch.
          CultureInfo culture = new CultureInfo((int)UnmanagedUtils.InfraGetLangId());
          if (dialog.LicenseFile.EndsWith(".lim", true, culture)) {
            // Limitations are saved only if they verify, and neither outcome shows a message; the
            // return skips the license check.
            if (data.BioFrame.VerifyLimitations(bytes)) data.BioFrame.SaveLimitations(bytes);
            return;
          }
          QlClr.LicenseData ld = new QlClr.LicenseData();
          if (data.BioFrame.VerifyLicense(bytes, ld)) {
            data.BioFrame.SaveLicense(bytes);
            MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("ValidLicense"), InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            // Once IsValidLicense is true, IsAvailable returns false, so this page drops out of
            // the available pages.
            data.IsValidLicense = true;
            data.IsFullVersion = true;
            data.CurrentPage = data.GetPage("Help");
            data.LastPage = null;
            data.CurrentPage = data.GetPage("StartPage");
            data.CurrentPage = lastPage;
          } else {
            MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidLicense"), InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, MessageBoxImage.Hand);
          }
        } catch (Exception e) {
          // Any failure here, such as a missing file or an exception from verifying or saving, is
          // shown as an error dialog instead of propagating.
          InfraTools.ShowError(Application.Current.MainWindow, e);
        }
      }
    }

    public virtual bool WillActivate() { return true; }

    public virtual void CustomAction(string param) { }

    public virtual bool IsAvailable() {
      DataSource ds = DataContext as DataSource;
      // If DataContext is not a DataSource, Initialize has not supplied one, and the page reports
      // itself unavailable.
      return ds != null && !ds.IsValidLicense;
    }

    #endregion
  }
}
