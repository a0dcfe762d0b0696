/*
 * Collects a user name and domain for a new user, using lists of domains and users supplied by the
 * caller and a picture derived from the name. Setting UserName announces both UserName and
 * UserIcon, so a bound image re-reads UserIcon. UserIcon searches the disk for a bitmap matching
 * the name each time it is read. The remaining properties store a value and raise PropertyChanged
 * under their own name, and OnCreate closes the window with DialogResult true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.IO;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for NewUser.xaml
    /// </summary>
    public partial class NewUser : Window, INotifyPropertyChanged
    {
        public NewUser()
        {
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        public string UserName
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
                OnPropertyChanged(new PropertyChangedEventArgs("UserName"));
                // UserIcon has no setter and depends on UserName, so its change is raised here.
                OnPropertyChanged(new PropertyChangedEventArgs("UserIcon"));
            }
        }

        public BitmapSource UserIcon
        {
            get
            {
                string iconFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                "\\Microsoft\\User Account Pictures\\" + UserName + ".bmp";
                if (!File.Exists(iconFile))
                {
                    iconFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    "\\Temp\\" + UserName + ".bmp";
                    if (!File.Exists(iconFile))
                    {
                        iconFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                        "\\Temp\\" + UserName.Split('.')[0] + ".bmp";
                        if (!File.Exists(iconFile))
                        {
                            iconFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                            "\\Microsoft\\User Account Pictures\\user.bmp";
                            if (!File.Exists(iconFile))
                                iconFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                "\\Microsoft\\User Account Pictures\\Guest.bmp";
                        }
                    }
                }
                // A new BitmapImage is built on every read; the stored _icon is overwritten rather
                // than reused.
                _icon = new BitmapImage(new Uri(iconFile, UriKind.Absolute));
                return _icon;
            }
        }

        public string Domain
        {
            get
            {
                return _domain;
            }
            set
            {
                _domain = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Domain"));
            }
        }

        /// <summary>
        /// Stored independently of Domain; nothing here keeps the index and the domain string in
        /// step.
        /// </summary>
        public int DomainIndex
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DomainIndex"));
            }
        }

        public ObservableCollection<String> Domains
        {
            get
            {
                return _domains;
            }
            set
            {
                _domains = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Domains"));
            }
        }

        public ObservableCollection<String> Users
        {
            get
            {
                return _users;
            }
            set
            {
                _users = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Users"));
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

        private void OnCreate(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        string _username;
        BitmapSource _icon;
        private string _domain;
        private int _index;
        private ObservableCollection<string> _domains;
        private ObservableCollection<string> _users;
    }
}
