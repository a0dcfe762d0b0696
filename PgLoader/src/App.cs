/*
 * Prepares the application: the constructor hooks unhandled dispatcher exceptions, initializes the
 * native infrastructure and sets both the UI and the formatting culture from the infrastructure's
 * language id. OnStartup stores the command-line arguments under "myArg" in Properties, where
 * MainWindow later reads them.
 */
using System;
using System.Windows;
using ControlCenter;

namespace PgLoader {
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            UnmanagedUtils.InfraInitialize();
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Properties["myArg"] = e.Args;
        }

        void App_DispatcherUnhandledException(object sender, 
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) 
        {
            try 
            {
                InfraTools.ShowError(null, e.Exception);
                // Marking the exception handled keeps the application running after the error is
                // shown; if showing the error itself throws, Handled stays false.
                e.Handled = true;
            } 
            catch (Exception) 
            {}
        }
    }
}
