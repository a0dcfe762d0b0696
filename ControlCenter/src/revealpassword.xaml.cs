/*
 * Shows a placeholder text until the user verifies their identity again, then puts in either the
 * Windows password or the backup password of the identified user, taken from the DataSource held
 * in DataContext. OnReveal runs the check inside WaitWindow.WaitFor and reports any exception
 * through the Dispatcher. Password and Revealed change only when a non-null verified user comes
 * back. Revealed also drives PasswordFont and PasswordStyle, so the bound text turns from italic
 * to bold. IsWindowsPwd picks both the password and the help keyword, so it is read each time the
 * dialog is shown and each time Reveal is clicked.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using QlClr;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for RevealPassword.xaml
    /// </summary>
    public partial class RevealPassword : Window, INotifyPropertyChanged
    {
        public RevealPassword(DataSource ds)
        {
            DataContext = ds;
            // Revealed and Password are set before InitializeComponent, so the first binding pass
            // already sees the hidden placeholder state; no handler is attached yet, so these
            // notifications reach nobody.
            Revealed = false;
            Password = InfraTools.GetString("RevealPwd");
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }
        private bool _isWindowsPwd;
        /// <summary>
        /// Raises no PropertyChanged; it is read only by OnReveal and OnIsVisibilityChange.
        /// </summary>
        public bool IsWindowsPwd { get { return _isWindowsPwd; } set { _isWindowsPwd = value; } }
        private bool _revealed;
        public bool Revealed
        {
            get
            {
                return _revealed;
            }
            set
            {
                _revealed = value;
                // PasswordFont and PasswordStyle are computed from _revealed and have no setters,
                // so their notifications are raised here.
                OnPropertyChanged(new PropertyChangedEventArgs("Revealed"));
                OnPropertyChanged(new PropertyChangedEventArgs("PasswordFont"));
                OnPropertyChanged(new PropertyChangedEventArgs("PasswordStyle"));
            }
        }
        /// <summary>
        /// A font weight name given as a string: "Bold" once revealed, "Normal" while the
        /// placeholder shows.
        /// </summary>
        public string PasswordFont
        {
            get
            {
                if (_revealed)
                    return "Bold";
                else
                    return "Normal";
            }
        }
        /// <summary>
        /// A font style name given as a string: "Italic" for the placeholder, "Normal" once the
        /// real password shows.
        /// </summary>
        public string PasswordStyle
        {
            get
            {
                if (_revealed)
                    return "Normal";
                else
                    return "Italic";
            }
        }
        private string _password;
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Password"));
            }
        }
        private void OnReveal(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)DataContext;
            User usr = null;
            // Any exception from Verify is caught inside the delegate, so a failed check leaves
            // usr null instead of ending OnReveal.
            WaitWindow.WaitFor(
                (sender2, e2 )=>
                {
                    try
                    {
                        usr = ds.CurrentUserId.Verify();
                    }
                    catch (Exception ex)
                    {
                        // The error dialog is sent through the window's Dispatcher so it runs on
                        // the thread that owns the UI.
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new System.Windows.Threading.DispatcherOperationCallback(
                                arg=>
                                {
                                    InfraTools.ShowError(null, ex);
                                    return null;
                                }       
                            ), null
                        );
                    }
                },
                null);
            // A failed or empty verification keeps the placeholder and leaves Revealed false.
            if (usr == null)
                return;
            // The verified User object is used here only as a check and is disposed at once; the
            // password is read from ds.IdentifiedUser.
            usr.Dispose();
            if (_isWindowsPwd)
                Password = ds.IdentifiedUser.WindowsPassword;
            else
                Password = ds.IdentifiedUser.BackupPassword;
            Revealed = true;
        }
        /// <summary>
        /// Runs on every visibility change, hiding as well as showing. It sets the help page that
        /// matches the password type and moves focus to CloseButton.
        /// </summary>
        private void OnIsVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_isWindowsPwd)
            {
                HelpProvider.SetHelpKeyword(this, "revealPassword.html");
            }
            else
            {
                HelpProvider.SetHelpKeyword(this, "backupPassword.html");
            }
            FocusHelper.Focus(CloseButton);
        }

    #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
	    public void OnPropertyChanged(PropertyChangedEventArgs e)
	    {
		    if(this.PropertyChanged != null)
			    this.PropertyChanged(this, e);
	    }
    #endregion INotifyPropertyChanged methods
    }
}
