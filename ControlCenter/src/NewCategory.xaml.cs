/*
 * Collects a category's name and icon in a window that notifies bindings through
 * INotifyPropertyChanged. Each public property stores its value and then raises PropertyChanged
 * with its own name. The caller can therefore fill AllIcons, CategoryName and CategoryIcon before
 * showing the dialog and read the chosen values back after OnCreate closes it with DialogResult
 * true. IsEdit starts false; this class only stores and announces it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.ComponentModel;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for NewCategory.xaml
    /// </summary>
    public partial class NewCategory : Window, INotifyPropertyChanged
    {
        public NewCategory()
        {
            _isEdit = false;
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        public string CategoryName
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CategoryName"));
            }
        }

        public bool IsEdit
        {
            get
            {
                return _isEdit;
            }
            set
            {
                _isEdit = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsEdit"));
            }
        }

        public BitmapSource CategoryIcon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CategoryIcon"));
            }
        }

        /// <summary>
        /// Replacing the whole collection raises AllIcons; adding or removing items is announced by
        /// the ObservableCollection itself.
        /// </summary>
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

        private void OnCreate(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private string _name;
        private bool _isEdit;
        private BitmapSource _icon;
        private ObservableCollection<BitmapSource> _icons;
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no listeners attached, raising an event does nothing.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion
    }
}
