/*
 * Prompts for a password; in new-password mode it requires a matching confirmation entry before
 * accepting. The one-argument constructor passes an empty TitleText.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    public partial class PasswordDlg : Window
    {
        public PasswordDlg(Boolean newPassword)
            : this(newPassword, "")
        {
        }

        public PasswordDlg(Boolean newPassword, string text)
        {
            _text = text;
            _newPassword = newPassword;

            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        public bool NewPassword
        {
            get
            {
                return _newPassword;
            }
        }

        /// <summary>
        /// Read straight from the pwd box on each access, so it reflects whatever was typed at the
        /// moment the caller asks.
        /// </summary>
        public string Password
        {
            get
            {
                return pwd.Password;
            }
        }


        public string TitleText
        {
            get  { return _text; }
            set { _text = value; }
        }
        private void OnOk(object sender, RoutedEventArgs e)
        {
            // A mismatch shows a warning, selects the confirmation text for retyping and leaves
            // the dialog open; when NewPassword is false the second box is never compared.
            if(_newPassword && (pwd.Password != pwd2.Password))
            {
                MessageBox.Show(InfraTools.GetString("PasswordNoMatch"),
                    InfraTools.GetString("Caption"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                pwd2.SelectAll();
            }
            else
                DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private bool _newPassword;
        private string _text;
    }
}
