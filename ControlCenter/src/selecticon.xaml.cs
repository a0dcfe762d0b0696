/*
 * A pop-up picker that shows a set of icons, highlights the one under the pointer, and closes
 * after a click. IconSelector holds mouse capture from load onward, so presses anywhere reach its
 * handlers. The window closes from the capture-lost handler, with DialogResult taken from
 * mbResult. A press on an icon stores it in mClickedIcon and freezes hover tracking. A release on
 * that same icon sets mbResult and releases capture, while a release elsewhere clears the
 * selection and resumes hovering. A press outside every icon, or Escape, releases capture while
 * mbResult is still false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for SelectIcon.xaml
    /// </summary>
    public partial class SelectIcon : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only entries that are BitmapImage are listed; other BitmapSource kinds are dropped.
        /// selectedIcon is assigned as given, even if it was filtered out.
        /// </summary>
        public SelectIcon(List<BitmapSource> icons, BitmapSource selectedIcon)
        {
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
            ObservableCollection<BitmapSource> iconList = new ObservableCollection<BitmapSource>();
            foreach (BitmapSource icon in icons)
            {
                BitmapImage pic = icon as BitmapImage;
                if (pic != null)
                {
                    iconList.Add(icon);
                }
            }
            // Starts false, so any close before a confirmed click reports DialogResult false.
            mbResult = false;
            mClickedIcon = null;
            AllIcons = iconList;
            SelectedIcon = selectedIcon;
            IconSelector.MouseLeftButtonDown += new MouseButtonEventHandler(OnLeftDown);
            IconSelector.MouseLeftButtonUp += new MouseButtonEventHandler(OnLeftUp);
            IconSelector.MouseMove+=new MouseEventHandler(OnMouseMove);
            IconSelector.LostMouseCapture += new MouseEventHandler(OnCaptureLost);
        }

        /// <summary>
        /// Capture starts on load so that a click outside the icons still reaches IconSelector and
        /// can dismiss the picker.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            IconSelector.CaptureMouse();
            IconSelector.Focus();
        }

        /// <summary>
        /// Releasing capture leads here, whatever the reason, so this is where the picker returns
        /// mbResult and closes.
        /// </summary>
        private void OnCaptureLost(object sender, MouseEventArgs e)
        {
            this.DialogResult = this.mbResult;
            Close();
        }

        /// <summary>
        /// Escape releases capture, and OnCaptureLost then closes with the current mbResult.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                IconSelector.ReleaseMouseCapture();
            }
            else
                base.OnKeyDown(e);
        }
        bool mbResult;
        BitmapSource mClickedIcon;
        protected void OnMouseMove(object sender, MouseEventArgs e)
        {
            // While a press is held on an icon, hovering does not change the selection.
            if (mClickedIcon != null)
                return;

            IconSelector selector = sender as IconSelector;
            if (selector != null)
            {
                Point hitPoint = e.GetPosition(selector);
                // Only a hit whose topmost visual is an Image counts; hits on any other part of
                // the selector leave the selection unchanged.
                HitTestResult hitTestResult = VisualTreeHelper.HitTest(selector, hitPoint);
                if (hitTestResult != null && hitTestResult.VisualHit != null)
                {
                    Image pic = hitTestResult.VisualHit as Image;
                    if (pic != null)
                    {
                        this.SelectedIcon = pic.Source as BitmapSource;
                    }
                }
            }
        }
        protected void OnLeftDown(object sender, MouseEventArgs e)
        {
            IconSelector selector = sender as IconSelector;
            if (selector != null)
            {
                Point hitPoint = e.GetPosition(selector);
                HitTestResult hitTestResult = VisualTreeHelper.HitTest(selector, hitPoint);
                if (hitTestResult != null && hitTestResult.VisualHit != null)
                {
                    Image pic = hitTestResult.VisualHit as Image;
                    if (pic != null)
                    {
                        mClickedIcon = pic.Source as BitmapSource;
                        this.SelectedIcon = mClickedIcon;
                        return;
                    }
                }
            }
            // A press that lands on no icon releases capture, which closes the picker without a
            // result.
            IconSelector.ReleaseMouseCapture();
        }
        protected void OnLeftUp(object sender, MouseEventArgs e)
        {
            IconSelector selector = sender as IconSelector;
            if (selector != null)
            {
                Point hitPoint = e.GetPosition(selector);
                HitTestResult hitTestResult = VisualTreeHelper.HitTest(selector, hitPoint);
                if (hitTestResult != null && hitTestResult.VisualHit != null)
                {
                    Image pic = hitTestResult.VisualHit as Image;
                    if (pic != null)
                    {
                        BitmapSource icon = pic.Source as BitmapSource;
                        // Compares the source objects by reference, so pressing one icon and
                        // releasing over another is treated as a cancelled click.
                        if (icon == this.mClickedIcon)
                        {
                            this.mbResult = true;
                            IconSelector.ReleaseMouseCapture();
                            return;
                        }
                    }
                }
            }
            // A release away from the pressed icon clears both the click and the highlight, so
            // hovering takes over again.
            mClickedIcon = null;
            this.SelectedIcon = mClickedIcon;
        }

        private BitmapSource _icon;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the same icon is set again.
        /// </summary>
        public BitmapSource SelectedIcon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedIcon"));
            }
        }

        private ObservableCollection<BitmapSource> _icons;
        public ObservableCollection<BitmapSource> AllIcons
        {
            get
            {
                return _icons;
            }
            set
            {
                _icons = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AllIcons"));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }
        #endregion INotifyPropertyChanged methods
    }
}
