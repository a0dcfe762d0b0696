using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;

//Disable missing comment warnings for non user-code. i.e, XAML related classes.
#pragma warning disable 1591

namespace ControlCenter
{
    public partial class POAInfo : Window
    {
        /// <summary>
        /// The user's settings of the program: DoNotShowPOAInfo here, AutoExport (read by Status).
        /// </summary>
        public const string SettingsKey = "Software\\Protector Suite QL\\1.0\\settings";

        public POAInfo()
        {
            InitializeComponent();

            InfraTools.PrepareForDragging(this);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Nothing is written when the box is unchecked, so an earlier choice is never cleared
            // here.
            if (NotShowAgain.IsChecked == true)
            {
                RegistryKey reg = Registry.CurrentUser;
                // CreateSubKey opens the key if it exists or creates it, so the first close also
                // works.
                reg = reg.CreateSubKey(SettingsKey);
                if (reg != null)
                {
                    reg.SetValue("DoNotShowPOAInfo", 1, RegistryValueKind.DWord);
                    reg.Close();
                }
            }
            // False is returned whether or not the choice was saved.
            DialogResult = false;
        }
    }
}
