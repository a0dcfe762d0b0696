/*
 * Shows a notice bound to a DataSource with a link that opens an upgrade web page through the
 * shell, tagged with the current interface language.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for NotAvailable.xaml
    /// </summary>
    public partial class NotAvailable : Window
    {
        public NotAvailable(DataSource ds)
        {
            DataContext = ds;
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
            bralazoLink.Click += (x, y) =>
            {
                OnBralazoLink();
            };

        }

        private void OnBralazoLink()
        {
            System.Globalization.CultureInfo inf = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
            string webPage = InfraTools.GetPolicy<String>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
            // CreateSpecificCulture turns a neutral culture into a specific one, so a language
            // named "de" yields "?lang=de-DE", which is appended to the configured or default
            // page.
            Process.Start(webPage + String.Format("?lang={0}", System.Globalization.CultureInfo.CreateSpecificCulture(inf.Name).Name));
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
