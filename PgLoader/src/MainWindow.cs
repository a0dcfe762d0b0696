/*
 * Builds the main window from the stored command-line arguments. The first argument is the user
 * name, the second a page name with optional custom info after a colon, and any further ones name
 * assembly sources with optional page filters. These feed a DataSource, which becomes the
 * DataContext and handles the navigation and export commands, while the window commands change the
 * window state. Construction then loads the skin, takes the identified user from the BioFrame and
 * opens the requested page. Unloading disposes the user objects and shuts the application down,
 * and closing is refused when the current page does not allow leaving it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using ControlCenter;
using static ControlCenter.PageCache;

namespace PgLoader
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        DataSource _ds;
        public static readonly ICommand MinimizeCmd = new RoutedCommand("Minimize", typeof(MainWindow));
        public static readonly ICommand CloseCmd = new RoutedCommand("Close", typeof(MainWindow));
        private static void OnClose(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        public static readonly ICommand Maximize = new RoutedCommand("Maximize", typeof(MainWindow));
        public static readonly ICommand RestoreBack = new RoutedCommand("RestoreBack", typeof(MainWindow));
        public MainWindow()
        {
            string pageName = "";
            string customPageInfo = "";
            try
            {
                HelpProvider.HelpNamespace = InfraTools.GetAvailableLocale("pshomev.chm");
                HelpProvider.ShowHelp = true;
                HelpProvider.NotFoundTopic = "gettingStarted.html";
                String[] Args = (String[])Application.Current.Properties["myArg"];
                // With fewer than two arguments the whole constructor returns before
                // InitializeComponent and PrepareForDragging, so _ds stays null and the window has
                // no content.
                if (Args.Length < 2)
                {
                    return;
                }
                string userName = Args[0];
                userName = userName.Trim();
                pageName = Args[1];
                pageName = pageName.Trim();
                // Only the first colon splits, so "P:a:b" gives page "P" and custom info "a:b".
                int customPageInfoStart = pageName.IndexOf(":");
                if (customPageInfoStart != -1)
                {
                    customPageInfo = pageName.Substring(customPageInfoStart+1);
                    pageName = pageName.Substring(0, customPageInfoStart);
                }
				List<AssemblySource> sources;
				// Exactly two arguments pass a null source list to DataSource.
				if (Args.Length == 2)
					sources = null;
				else {
					sources = new List<AssemblySource>();
					for (int pInd = 2; pInd < Args.Length; pInd++) {
						String assemblyName = "";
						String assemblyInfo = Args[pInd];
						assemblyInfo = assemblyInfo.Trim();
						AssemblySource.PageFilter filter = null;
						char[] splitter = {':'};
						// Each extra argument is "Name" or "Name:pages"; splitting into at most
						// two parts keeps later colons in the page part, so "N:p1,p2" gives name
						// "N" and pages "p1" and "p2".
						String[] assemblyParams = assemblyInfo.Split(splitter,2);
						// Without a colon the filter stays null.
						if (assemblyParams.Length < 2)
							assemblyName = assemblyInfo;
						else {
							assemblyName = assemblyParams[0];
							// The filter starts as StandardPreload. With ":null" it stays that
							// way, otherwise each listed page is added as PriorityPreload.
							filter = new AssemblySource.PageFilter(AssemblySource.PageFilter.PreloadType.StandardPreload);
							if (assemblyParams[1] != "null") {
								char[] splitter1 = {','};
								List<string> pages = new List<string>(assemblyParams[1].Split(splitter1));
								foreach (string pageN in pages)
									filter.AddItem(pageN, AssemblySource.PageFilter.PreloadType.PriorityPreload);
							}
						}
						// Enum.Parse throws for a name that is not an AssemblyType member, and
						// that exception is caught below before _ds is assigned, so _ds stays
						// null.
						sources.Add(new AssemblySource((AssemblyInfo.AssemblyType)Enum.Parse(typeof(AssemblyInfo.AssemblyType), assemblyName), filter));
					}
				}
				_ds = new DataSource(userName, sources);
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.BackPageCmd, _ds.OnBackPage, _ds.CanBackPage));
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.ExportUser, _ds.OnExportUser, _ds.CanExportUser));
	            CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.AutoExportUser, _ds.OnAutoExportUser, _ds.CanAutoExportUser));
				CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.SwitchPage, _ds.OnSwitchPage, _ds.CanSwitchPage));
                // Link activations raised by a PageNavigator anywhere in the window are routed to
                // the data source.
                this.AddHandler(PageNavigator.LinkActivatedEvent, new RoutedPropertyChangedEventHandler<byte>(_ds.NavigatorActivated));
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.MinimizeCmd, (sender,e)=>{this.WindowState=WindowState.Minimized;}));
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.CloseCmd, OnClose));
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.Maximize, (sender,e)=>{this.WindowState=WindowState.Maximized;}));
                CommandBindings.Add(new CommandBinding(ControlCenter.MainWindow.RestoreBack, (sender,e)=>{this.WindowState=WindowState.Normal;}));
                // The data context is set before InitializeComponent, so the XAML bindings see the
                // data source from the start.
                DataContext = _ds;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                InfraTools.ShowError(null, ex);
            }
            // Without a data source there is no page to load, as with fewer than two arguments.
            if (_ds == null)
                return;
        
            try
            {
                // Errors from loading the skin, reading the identified user or opening the page
                // are shown, and the window stays open.
                Skin.LoadDefault();
				QlClr.BioFrame bf = QlClr.BioFrame.GetBioFrame();
				_ds.IdentifiedUser = bf.CurrentIdentifiedUser;
				_ds.CurrentPage = _ds.GetPage(pageName);
                // The custom info is passed to the page only when the page argument contained text
                // after its colon.
                if (customPageInfo.Length > 0)
                _ds.CurrentPage.CustomAction(customPageInfo);
            }
            catch (Exception ex)
            {
                InfraTools.ShowError(null, ex);
            }
			InfraTools.PrepareForDragging(this);
        }

        /// <summary>
        /// Reads through _ds, so it needs construction to have created a data source with a current
        /// page.
        /// </summary>
        public String CurrentPageName { get { return _ds.CurrentPage.GetName(); } }

        /// <summary>
        /// Disposes and clears the identified user and the current user id, then the BioFrame,
        /// before unloading the skin and shutting down; the null checks skip objects that were
        /// never set.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_ds != null)
            {
                if (_ds.IdentifiedUser != null)
                    _ds.IdentifiedUser.Dispose();
                _ds.IdentifiedUser = null;
                if (_ds.CurrentUserId != null)
                    _ds.CurrentUserId.Dispose();
                _ds.CurrentUserId = null;
                _ds.BioFrame.Dispose();
            }
            Skin.Unload();
            if (Application.Current != null)
                Application.Current.Shutdown();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_ds != null)
            {
                object nv = null;
                // Closing is cancelled when the current page reports that leaving it is not
                // possible.
                if (_ds.CurrentPage != null && !_ds.CurrentPage.IsChangePossible(ref nv))
                    e.Cancel = true;
            }
        }
    }
}
