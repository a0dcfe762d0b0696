/*
 * Lists the device's password slots and lets the user set, clear or change the password of the
 * selected slot. The constructor fetches slot statuses from BioFrame through WaitWindow.WaitFor
 * and turns them into TBXPasswordItem objects exposed through the TBXPasswordList dependency
 * property for the XAML to bind. Each button handler prompts with a PasswordDlg owned by the main
 * window, passes the device call to WaitWindow.WaitFor and reports exceptions that reach it
 * through InfraTools.ShowError. SetPBAPassword takes the slot index, the new password and then the
 * old one. Clear and change first confirm the old password with TestPBAPassword.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using QlClr;

//Disable missing comment warnings for non user-code. i.e, XAML related classes.
#pragma warning disable 1591

namespace ControlCenter
{
	public partial class TBXPasswordManager : Window
	{
        /// <summary>
        /// The default is an empty array, so bindings see an empty list rather than null until the
        /// constructor assigns the real one.
        /// </summary>
        public static DependencyProperty TBXPasswordListProperty =
            DependencyProperty.Register("TBXPasswordList", typeof(TBXPasswordItem[]), typeof(TBXPasswordManager), new PropertyMetadata(new TBXPasswordItem[] { }));

        public TBXPasswordItem[] TBXPasswordList
        {
            get { return (TBXPasswordItem[])GetValue(TBXPasswordListProperty); }
            set { SetValue(TBXPasswordListProperty, value); }
        }

        /// <summary>
        /// Has no default value, so it is null until the bound list selects an item; every handler
        /// below reads its Index and Description.
        /// </summary>
        public static DependencyProperty SelectedTBXPasswordProperty =
            DependencyProperty.Register("SelectedTBXPassword", typeof(TBXPasswordItem), typeof(TBXPasswordManager));

        public TBXPasswordItem SelectedTBXPassword
        {
            get { return (TBXPasswordItem)GetValue(SelectedTBXPasswordProperty); }
            set { SetValue(SelectedTBXPasswordProperty, value); }
        }



        public TBXPasswordManager()
        {
            InitializeComponent();
            InfraTools.PrepareForDragging(this);

            List<QlClr.TBXPasswordStatus> passwordList = null;
            // The loop below reads passwordList, so it relies on the lambda having run by the time
            // WaitFor returns.
            WaitWindow.WaitFor(new DoWorkEventHandler((sender, e) => passwordList = BioFrame.GetBioFrame().TBXPasswordStatuses), null); 

            List<TBXPasswordItem> temptbxPasswordList = new List<TBXPasswordItem>();
            // Absent (Unassigned) slots are skipped, but Index keeps the device slot number i, so
            // list position and slot index can differ.
            for (int i = 0; i < passwordList.Count; i++)
                if (passwordList[i] != QlClr.TBXPasswordStatus.Unassigned)
                {
                    TBXPasswordItem tbxpwditem = new TBXPasswordItem();
                    tbxpwditem.Index = i;
                    // Only Available counts as assigned; any other status that is not Unassigned
                    // is shown as unassigned.
                    tbxpwditem.IsAssigned = (passwordList[i] == QlClr.TBXPasswordStatus.Available);
                    // The caption also depends on whether slot 0 is absent, so the same index
                    // can be labelled differently on devices without a first slot.
                    tbxpwditem.Description = TBXPasswordItem.GetPasswordCaption(i, passwordList[0] == QlClr.TBXPasswordStatus.Unassigned);
                    temptbxPasswordList.Add(tbxpwditem);
                }
            // A new array is assigned in one step, so the dependency property sees a single change
            // instead of a growing list.
            TBXPasswordList = temptbxPasswordList.ToArray();
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            DataSource model = (DataSource)DataContext;

            PasswordDlg dlg = new PasswordDlg(true, String.Format(InfraTools.GetString("TBXPasswordEnterNewDesc"), SelectedTBXPassword.Description));
            dlg.Owner = App.Current.MainWindow;
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                try
                {
                    // Index and password are copied into locals so the delegate uses the values
                    // fixed here rather than reading the window's properties when it runs.
                    int index = SelectedTBXPassword.Index;
                    string pwd = dlg.Password;
                    // Setting passes an empty string as the old password.
                    WaitWindow.WaitFor(new DoWorkEventHandler((sender2, e2) => 
                        BioFrame.GetBioFrame().SetPBAPassword(index, pwd, String.Empty)
                        ), null);

                    // Reached only when WaitFor returns without an exception; on failure the item
                    // keeps its previous state.
                    SelectedTBXPassword.IsAssigned = true;
                }
                catch (Exception exc)
                {
                    InfraTools.ShowError(null, exc);
                }
            }
        }

        private void UnsetButton_Click(object sender, RoutedEventArgs e)
        {
            BioFrame bio = BioFrame.GetBioFrame();

            PasswordDlg dlg = new PasswordDlg(false, String.Format(InfraTools.GetString("TBXPasswordEnterOldDesc"), SelectedTBXPassword.Description));
            dlg.Owner = App.Current.MainWindow;
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                try
                {
                    int index = SelectedTBXPassword.Index;
                    string pwd = dlg.Password;
                    bool isPwdVerified = false;
                    // The old password is checked before any change, so a wrong entry returns
                    // early and leaves the device untouched.
                    WaitWindow.WaitFor(new DoWorkEventHandler((sender2, e2) =>
                        isPwdVerified = bio.TestPBAPassword(index, pwd)
                        ), null);

                    if (!isPwdVerified)
                    {
                        MessageBox.Show(App.Current.MainWindow, InfraTools.GetString("TBXPasswordBadPwd"), InfraTools.GetString("TBXPassword"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Clearing is a set with an empty new password, using the verified password as
                    // the old one.
                    WaitWindow.WaitFor(new DoWorkEventHandler((sender2, e2) =>
                        bio.SetPBAPassword(index, String.Empty, pwd)
                        ), null);

                    SelectedTBXPassword.IsAssigned = false;
                }
                catch (Exception exc)
                {
                    InfraTools.ShowError(null, exc);
                }
            }
        }

        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            BioFrame bio = BioFrame.GetBioFrame();

            PasswordDlg dlg = new PasswordDlg(false, String.Format(InfraTools.GetString("TBXPasswordEnterOldDesc"), SelectedTBXPassword.Description));
            dlg.Owner = App.Current.MainWindow;
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                // Declared outside the try so the second step can reuse the slot index and the
                // verified old password.
                int index = SelectedTBXPassword.Index;
                string pwd = dlg.Password;

                try
                {
                    bool isPwdVerified = false;
                    WaitWindow.WaitFor(new DoWorkEventHandler((sender2, e2) => 
                        isPwdVerified = bio.TestPBAPassword(index, pwd)
                        ), null);

                    if (!isPwdVerified)
                    {
                        MessageBox.Show(App.Current.MainWindow, InfraTools.GetString("TBXPasswordBadPwd"), InfraTools.GetString("TBXPassword"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                catch (Exception exc)
                {
                    InfraTools.ShowError(null, exc);
                    // Returning here stops the flow before the user is asked for a new password.
                    return;
                }

                
                PasswordDlg dlg2 = new PasswordDlg(true, String.Format(InfraTools.GetString("TBXPasswordEnterNewDesc"), SelectedTBXPassword.Description));
                dlg2.Owner = App.Current.MainWindow;
                dlg2.ShowDialog();
                if (dlg2.DialogResult == true)
                {
                    try
                    {
                        string pwd2 = dlg2.Password;
                        // The verified old password authorizes the change; IsAssigned is left as
                        // it was, since the slot still holds a password.
                        WaitWindow.WaitFor(new DoWorkEventHandler((sender2, e2) =>
                            bio.SetPBAPassword(index, pwd2, pwd)
                            ), null);
                    }
                    catch (Exception exc)
                    {
                        // If the second dialog is cancelled, the method ends with no change even
                        // though the old password was accepted.
                        InfraTools.ShowError(null, exc);
                    }
                }
            }


        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and returns true to the code that showed it
            // with ShowDialog.
            this.DialogResult = true;
        }
	}
}
