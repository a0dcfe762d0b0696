/*
 * Runs the application's main window and the user-account commands behind it. The constructor
 * builds page sources from a fixed list of assembly types, creates a DataSource, sets it as
 * DataContext and binds the routed commands to handlers here or on that DataSource. It then
 * applies the command-line switches and picks the first page. Each CanX/OnX pair reads DataSource
 * state such as enrolled, verified and import/export allowed, runs the work through ds.BioFrame
 * (often inside a WaitWindow), then resets DataSource flags and the current page. Presenter
 * clicks, the Close command and window closing first ask the current page through
 * IsChangePossible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlCenter.Util;
using QlClr;

namespace ControlCenter
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Backing store for Objects; the constructor creates it empty before InitializeComponent
		/// runs.
		/// </summary>
		private ObservableCollection<UIElement> _objects;

		/// <summary>
		/// Routed commands owned by MainWindow. The constructor binds them: most to handlers in
		/// this class, and BackPage, ExportUser, AutoExportUser and SwitchPage to methods on the
		/// DataSource.
		/// </summary>
		public static readonly ICommand MinimizeCmd = new RoutedCommand("Minimize", typeof(MainWindow));
		public static readonly ICommand CloseCmd = new RoutedCommand("Close", typeof(MainWindow));
		public static readonly ICommand Maximize = new RoutedCommand("Maximize", typeof(MainWindow));
		public static readonly ICommand RestoreBack = new RoutedCommand("RestoreBack", typeof(MainWindow));
		public static readonly ICommand BackPageCmd = new RoutedCommand("BackPage", typeof(MainWindow));
		public static readonly ICommand RevealPasswordCmd = new RoutedCommand("RevealPassword", typeof(MainWindow));
		public static readonly ICommand DeleteAllUsers = new RoutedCommand("DeleteAllUsers", typeof(MainWindow));
		public static readonly ICommand ImportAllUsers = new RoutedCommand("ImportAllUsers", typeof(MainWindow));
		public static readonly ICommand ExportAllUsers = new RoutedCommand("ExportAllUsers", typeof(MainWindow));
		public static readonly ICommand DeleteUser = new RoutedCommand("DeleteUser", typeof(MainWindow));
		public static readonly ICommand ImportUser = new RoutedCommand("ImportUser", typeof(MainWindow));
		public static readonly ICommand ExportUser = new RoutedCommand("ExportUser", typeof(MainWindow));
		public static readonly ICommand AutoExportUser = new RoutedCommand("AutoExportUser", typeof(MainWindow));
		public static readonly ICommand NewUser = new RoutedCommand("NewUser", typeof(MainWindow));
		public static readonly ICommand SwitchPage = new RoutedCommand("SwitchPage", typeof(MainWindow));
		public static readonly ICommand Upgrade = new RoutedCommand("Upgrade", typeof(MainWindow));

		/// <summary>
		/// Enables the command only when a DataSource exists, the user is enrolled and verified,
		/// and user policy RevealPassword equals 1. Any exception from these checks leaves
		/// CanExecute at its default of false.
		/// </summary>
		public void CanRevealPassword(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserEnrolled) && (ds.IsUserVerified) && (InfraTools.GetUserPolicy("RevealPassword") == 1))
				{
					e.CanExecute = true;
				}
			}
			catch (Exception)
			{
			}
		}

		void OnRevealPassword(object sender, ExecutedRoutedEventArgs e)
		{
			// Opens the RevealPassword dialog modally over the main window, passing the DataSource
			// and setting IsWindowsPwd.
			var win = new RevealPassword(DataContext as DataSource) { Owner = Application.Current.MainWindow, IsWindowsPwd = true };
			win.ShowDialog();
		}

		/// <summary>
		/// Requires only a verified user; unlike CanRevealPassword there is no enrollment check.
		/// </summary>
		public void CanDeleteAllUsers(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserVerified)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		void OnDeleteAllUsers(object sender, ExecutedRoutedEventArgs e)
		{
			// This is a hard cast, which relies on the command being enabled only when DataContext
			// is a DataSource.
			DataSource ds = (DataSource) DataContext;

			// Nothing is deleted unless the user answers Yes.
			if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("DeleteAllUsers"), InfraTools.GetString("Caption"),
							MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				try
				{
					// Shared elevation step. When the process is neither running as administrator
					// nor elevated, the DataSource is asked to elevate and the state is checked
					// again. If it is still not elevated, the method returns without deleting; an
					// exception shows an error and also returns.
					if (!InfraTools.IsAdministrator && (!ds.Settings.IsElevated)) ds.Elevate();
					if ((!InfraTools.IsAdministrator) && (!ds.Settings.IsElevated)) return;

					ds.BioFrame.DeleteAllUsers();
				}
				catch (Exception ex)
				{
					InfraTools.ShowError(Application.Current.MainWindow, ex);
					return; // user or administrator cancelled
				}
				// These resets run only when DeleteAllUsers did not throw. They clear enrollment,
				// the identified user and the prepared flag, then return to the start page.
				ds.IsUserEnrolled = false;
				ds.IdentifiedUser = null;
				ds.IsUserPrepared = false;
				ds.CurrentPage = ds.StartPage;
			}
		}

		/// <summary>
		/// Needs a verified user and CanImportExport. CanExportAllUsers and CanImportUser use the
		/// same test.
		/// </summary>
		public void CanImportAllUsers(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserVerified) && (ds.CanImportExport)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		void OnImportAllUsers(object sender, ExecutedRoutedEventArgs e)
		{
			// Steps run in a fixed order: elevate, pick a .vts file, enter the password, confirm
			// overwrite when users exist, read the file, run ImportAll, reset state. Cancelling at
			// any step returns before anything is imported.
			DataSource ds = (DataSource) DataContext;
			// is user an administrator
			try
			{
				if (!InfraTools.IsAdministrator && (!ds.Settings.IsElevated)) ds.Elevate();
				if ((!InfraTools.IsAdministrator) && (!ds.Settings.IsElevated)) return;
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
				return; // user or administrator cancelled
			}

			// let user select file
			var fdlg = new System.Windows.Forms.OpenFileDialog();
			fdlg.CheckFileExists = true;
			fdlg.Filter = InfraTools.GetString("FilterVTS");
			fdlg.DefaultExt = ".vts";
			fdlg.ValidateNames = true;
			if (fdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// The finally below disposes this stream on every way out, including the early
				// returns for a cancelled password or a declined confirmation.
				var stream = fdlg.OpenFile() as FileStream;
				try
				{
					// ask user for password
					var pwdDlg = new PasswordDlg(false);
					pwdDlg.Owner = Application.Current.MainWindow;
					pwdDlg.ShowDialog();
					// A null or false DialogResult both count as cancel.
					if (!pwdDlg.DialogResult.GetValueOrDefault()) return;

					var model = BioFrame.GetBioFrame();
					// The confirmation is shown only when users are already enrolled; answering No
					// returns before the file is read.
					if ((model.EnrolledUsers.Count > 0) && (MessageBoxResult.Yes != MessageBox.Show(InfraTools.GetString("DeleteUserIE"),
													InfraTools.GetString("Caption"),
													MessageBoxButton.YesNo, MessageBoxImage.Question))) return;

					var br = new BinaryReader(stream);
					// Reads the whole file into one buffer, with its length cast to int.
					var data = br.ReadBytes((int) stream.Length);
					var waitWin = new WaitWindow();
					waitWin.Owner = Application.Current.MainWindow;
					// ImportAll runs in the worker delegate. Its exceptions are caught there and
					// handed over through e1.Result, and the completion callback shows them on the
					// main window. The fourth argument is true only when DeviceBio equals 0.
					waitWin.Wait(delegate(object sender1, DoWorkEventArgs e1)
					{
						// import
						try
						{
							ds.BioFrame.ImportAll(data,
										pwdDlg.Password,
										true,
										ds.BioFrame.DeviceBio == 0,
										false,
										false);
							ds.IsUserEnrolled = false;
						}
						catch (Exception ex)
						{
							e1.Result = ex;
						}
					},
					(object sender1, RunWorkerCompletedEventArgs e1) =>
					{
						if (e1.Result != null)
							InfraTools.ShowError(Application.Current.MainWindow, (Exception) e1.Result);
					});
					// These resets are not conditioned on whether the import succeeded.
					ds.IdentifiedUser = null;
					ds.IsUserPrepared = false;
					ds.CurrentPage = ds.StartPage;
				}
				finally
				{
					if (stream != null) stream.Dispose();
				}
			}
		}

		public void CanExportAllUsers(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserVerified) && (ds.CanImportExport)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Same elevation step as the import. After it: choose a save path (default backup.vts),
		/// enter a password through PasswordDlg(true), run ExportAll, and write the file only if
		/// bytes came back.
		/// </summary>
		void OnExportAllUsers(object sender, ExecutedRoutedEventArgs e)
		{
			DataSource ds = (DataSource) DataContext;

			// is user an administrator
			try
			{
				if (!InfraTools.IsAdministrator && (!ds.Settings.IsElevated)) ds.Elevate();
				if ((!InfraTools.IsAdministrator) && (!ds.Settings.IsElevated)) return;
			}
			catch (Exception ex)
			{
				InfraTools.ShowError(Application.Current.MainWindow, ex);
				return; // user or administrator cancelled
			}

			var fdlg = new System.Windows.Forms.SaveFileDialog();
			fdlg.FileName = "backup.vts";
			fdlg.DefaultExt = ".vts";
			fdlg.Filter = InfraTools.GetString("FilterVTS");
			fdlg.ValidateNames = true;
			if (fdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				var waitWin = new WaitWindow();
				waitWin.Owner = Application.Current.MainWindow;

				// ask user for password
				var pwdDlg = new PasswordDlg(true);
				pwdDlg.Owner = Application.Current.MainWindow;
				pwdDlg.ShowDialog();
				if (!pwdDlg.DialogResult.GetValueOrDefault()) return;

				// Starts as an empty array so the length test below skips writing if the export
				// never assigns it. The worker delegate does not catch, so a failure arrives as
				// e1.Error in the completion callback.
				var data = new byte[] { };
				waitWin.Wait(delegate
				{
					// export
					data = ds.BioFrame.ExportAll(pwdDlg.Password, true, ds.BioFrame.DeviceBio == 0);
				},
				(object sender1, RunWorkerCompletedEventArgs e1) =>
				{
					if (e1.Error != null)
						InfraTools.ShowError(Application.Current.MainWindow, e1.Error);
				});
				// Writes only a non-null, non-empty result. FileMode.Create replaces any existing
				// file at the chosen path.
				if ((data != null && (data.Length != 0)))
				{
					var stream = new FileStream(fdlg.FileName, FileMode.Create);
					try
					{
						var bw = new BinaryWriter(stream);
						bw.Write(data);
					}
					finally
					{
						if (stream != null) stream.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Enabled when a command parameter is given and the user is verified, or when the current
		/// user is both enrolled and verified.
		/// </summary>
		public void CanDeleteUser(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((e.Parameter != null && ds.IsUserVerified) || (ds != null) && (ds.IsUserEnrolled) && (ds.IsUserVerified)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Works in two modes. A TUsers parameter deletes that listed account. Without one, the
		/// current user is deleted.
		/// </summary>
		void OnDeleteUser(object sender, ExecutedRoutedEventArgs e)
		{
			DataSource ds = (DataSource) DataContext;

			if ((e.Parameter != null) && (e.Parameter is TUsers))
			{
				var user = e.Parameter as TUsers;
				if (MessageBoxResult.Yes == MessageBox.Show(Application.Current.MainWindow, string.Format(InfraTools.GetString("DeleteUser"), user.FullName), InfraTools.GetString("Caption"), // delete
								MessageBoxButton.YesNo, MessageBoxImage.Question))
				{
					// A listed account that matches the current user id by user name and domain
					// (ordinal, case-sensitive ==) is treated as deleting oneself; the window then
					// moves to the Identity page with IsUserPrepared true. Any other account is
					// deleted directly through BioFrame.GetUserId(...).Delete(), and the current
					// page is assigned to itself to refresh the user list.
					if ((ds.CurrentUserId.UserName == user.Username) && (ds.CurrentUserId.DomainName == user.Domain))
					{
						// The Windows password is copied before IdentifiedUser is cleared, one
						// AppendChar per character; for "abc" that is three calls. With no
						// identified user the SecureString stays empty and is still stored on the
						// DataSource.
						var pwd = new System.Security.SecureString();
						if (ds.IdentifiedUser != null)
						{
							var txt = ds.IdentifiedUser.WindowsPassword;
							// convert string to SecureString
							for (var i = 0; i < txt.Length; i++)
							{
								var c = txt[i];
								pwd.AppendChar(c);
							}
						}
						WaitWindow.WaitFor(delegate
						{
							// delete
							ds.CurrentUserId.Delete();
						}, null);
						ds.IsUserEnrolled = false;
						ds.IdentifiedUser = null;
						ds.IsUserPrepared = true;
						ds.WindowsPassword = pwd;
						ds.CurrentPage = ds.GetPage("Identity");
					}
					else
					{
						// delete
						ds.BioFrame.GetUserId(user.Username, user.Domain).Delete();
						// refresh users
						ds.CurrentPage = ds.CurrentPage;
					}
				}
			}
			else if (MessageBox.Show(Application.Current.MainWindow, string.Format(InfraTools.GetString("DeleteUser"), string.IsNullOrEmpty(ds.FriendlyName) ? ds.UserName : ds.FriendlyName),
							InfraTools.GetString("Caption"), // delete
							MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				// Same copy, delete and reset as the self-delete branch above. Here IsUserPrepared
				// ends as false and the start page is shown instead of Identity.
				var pwd = new System.Security.SecureString();
				if (ds.IdentifiedUser != null)
				{
					var txt = ds.IdentifiedUser.WindowsPassword;
					// convert string to SecureString
					for (var i = 0; i < txt.Length; i++)
					{
						var c = txt[i];
						pwd.AppendChar(c);
					}
				}
				WaitWindow.WaitFor(delegate
				{
					// delete
					ds.CurrentUserId.Delete();
				}, null);
				ds.IsUserEnrolled = false;
				ds.IdentifiedUser = null;
				ds.IsUserPrepared = true;
				ds.WindowsPassword = pwd;
				ds.IsUserPrepared = false;
				ds.CurrentPage = ds.StartPage;
			}
		}

		/// <summary>
		/// Same condition as CanImportAllUsers: a verified user and CanImportExport.
		/// </summary>
		public void CanImportUser(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserVerified) && (ds.CanImportExport)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Picks a .vtp file, starting in LocalApplicationData, and asks for its password. The
		/// import is then tried up to twice: first with the last ImportUser argument false, then,
		/// after the user confirms, with it true.
		/// </summary>
		void OnImportUser(object sender, ExecutedRoutedEventArgs e)
		{
			DataSource ds = (DataSource) DataContext;

			// let user select file
			var fdlg = new System.Windows.Forms.OpenFileDialog();
			fdlg.CheckFileExists = true;
			fdlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			fdlg.Filter = InfraTools.GetString("Filter");
			fdlg.DefaultExt = ".vtp";
			fdlg.ValidateNames = true;
			if (fdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				var stream = fdlg.OpenFile() as FileStream;
				try
				{
					// ask user for password
					var pwdDlg = new PasswordDlg(false);
					pwdDlg.Owner = Application.Current.MainWindow;
					pwdDlg.ShowDialog();
					if (!pwdDlg.DialogResult.GetValueOrDefault()) return;

					var br = new BinaryReader(stream);
					var data = br.ReadBytes((int) stream.Length);
					// The first attempt's callbacks set these flags. The code after it reads them
					// to decide whether to stop, whether to retry, and which page to show.
					var imported = false;
					var deleted = false;
					var exit = false;

					{
						var waitWin = new WaitWindow();
						waitWin.Owner = Application.Current.MainWindow;
						waitWin.Wait(delegate(object sender1, DoWorkEventArgs e1)
						{
							// import
							try
							{
								ds.BioFrame.ImportUser(data,
											pwdDlg.Password,
											true,
											false);
								imported = true;
							}
							catch (Exception ex)
							{
								e1.Result = ex;
							}
						},
						(object sender1, RunWorkerCompletedEventArgs e1) =>
						{
							if (e1.Result != null)
							{
								// Trace: the first ImportUser throws an exception carrying code
								// 0xE72B000E, so DeleteUserIE is asked. No sets exit and the
								// method returns. Yes sets deleted while imported stays false, so
								// the second attempt runs. Any other error is shown and sets exit.
								if (InfraTools.HasCode((Exception) e1.Result, 0xE72B000E))
								{
									if (MessageBoxResult.Yes !=
										MessageBox.Show(InfraTools.GetString("DeleteUserIE"),
											InfraTools.GetString("Caption"),
											MessageBoxButton.YesNo, MessageBoxImage.Question))
									{
										exit = true;
										return;
									}
									deleted = true;
								}
								else
								{
									InfraTools.ShowError(Application.Current.MainWindow, (Exception) e1.Result);
									exit = true;
								}
							}
						});
					}
					if (exit) return;
					// Runs whenever the first attempt did not set imported and did not set exit.
					// Errors from this second call are only shown.
					if (!imported)
					{
						var waitWin = new WaitWindow();
						waitWin.Owner = Application.Current.MainWindow;
						waitWin.Wait(delegate(object sender1, DoWorkEventArgs e1)
						{
							// import
							try
							{
								ds.BioFrame.ImportUser(data,
											pwdDlg.Password,
											true,
											true);
								ds.IsUserEnrolled = false;
							}
							catch (Exception ex)
							{
								e1.Result = ex;
							}
						},
						(object sender1, RunWorkerCompletedEventArgs e1) =>
						{
							if (e1.Result != null)
								InfraTools.ShowError(Application.Current.MainWindow, (Exception) e1.Result);
						});
					}
					// With no identified user, or after the confirmed retry path, state is reset
					// to the start page. Otherwise the current page is re-activated in place
					// through OnActivated.
					if ((ds.IdentifiedUser == null) || deleted)
					{
						ds.IdentifiedUser = null;
						ds.IsUserPrepared = false;
						ds.CurrentPage = ds.StartPage;
					}
					else ds.CurrentPage.OnActivated(ds.CurrentPage);
				}
				finally
				{
					if (stream != null) stream.Dispose();
				}
			}
		}

		/// <summary>
		/// Needs only a verified user.
		/// </summary>
		public void CanNewUser(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				var ds = DataContext as DataSource;
				if ((ds != null) && (ds.IsUserVerified)) e.CanExecute = true;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns the NetBIOS names of the trusted domains reported by DomainLister, in the order
		/// returned.
		/// </summary>
		private static List<string> EnumerateDomains()
		{
			var domains = DomainLister.GetTrustedDomains();
			var list = new List<string>();
			foreach (var d in domains) list.Add(d.NetbiosDomainName);
			return list;
		}

		/// <summary>
		/// Binds to the WinNT provider for the local machine. It keeps children whose schema class
		/// is "User" and whose UserFlags value has bit 0x200 set, and returns their Name values.
		/// Every child is disposed, and so is the root entry.
		/// </summary>
		private static List<string> EnumerateLocalUsers()
		{
			// enum users of local machine
			var machinePath = Environment.MachineName;
			var connectString = "WinNT://" + machinePath;
			var de = new System.DirectoryServices.DirectoryEntry(connectString);
			var list = new List<string>();
			foreach (System.DirectoryServices.DirectoryEntry child in de.Children)
			{
				// String.CompareTo is culture-sensitive and case-sensitive, so only the exact
				// class name "User" passes.
				if (child.SchemaClassName.CompareTo("User") == 0)
				{
					if ((0x200 & (int) child.Properties["UserFlags"].Value) == 0x200)
					{
						list.Add(child.Properties["Name"].Value as string);
					}
				}
				child.Dispose();
			}
			de.Dispose();
			return list;
		}

		/// <summary>
		/// Lists local accounts inside a WaitWindow and removes those already enrolled for this
		/// machine. It then fills the domain list, shows the NewUser dialog and, on OK, makes the
		/// chosen account current.
		/// </summary>
		void OnNewUser(object sender, ExecutedRoutedEventArgs e)
		{
			var ds = (DataSource) DataContext;
			var dlg = new NewUser();
			var waitWin = new WaitWindow();
			waitWin.Owner = this;
			waitWin.Wait(delegate
			{
				dlg.Users = new ObservableCollection<string>(EnumerateLocalUsers());
			},
			(object sender1, RunWorkerCompletedEventArgs e1) =>
			{
				if (e1.Error != null)
					InfraTools.ShowError(Application.Current.MainWindow, e1.Error);
			});

			var enrolledUsers = ds.BioFrame.EnrolledUsers;
			foreach (var u in enrolledUsers)
			{
				// The domain test ignores case, but Remove uses default string equality. With
				// "Bob" enrolled on this machine, "Bob" is removed from the list but "bob" would
				// stay.
				if (u.DomainName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase)) dlg.Users.Remove(u.UserName);
			}
			dlg.Domains = new ObservableCollection<string>(EnumerateDomains());
			// The machine name is appended after the trusted domains and preselected; IndexOf
			// returns its first occurrence.
			dlg.Domains.Add(Environment.MachineName);
			dlg.DomainIndex = dlg.Domains.IndexOf(Environment.MachineName);
			dlg.Owner = Application.Current.MainWindow;
			var ret = dlg.ShowDialog();

			// Proceeds only when the dialog returned true.
			if (ret.GetValueOrDefault() && (ret != null))
			{
				ds.CurrentUserId = ds.BioFrame.GetUserId(dlg.UserName, dlg.Domain);
				ds.CurrentPage = ds.StartPage;
			}
		}

		public MainWindow()
		{
			try
			{
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
				HelpProvider.HelpNamespace = InfraTools.GetAvailableLocale("pshomev.chm");
				HelpProvider.ShowHelp = true;
				HelpProvider.NotFoundTopic = "gettingStarted.html";

				// Created before InitializeComponent so Objects is never null once the markup is
				// loaded.
				_objects = new ObservableCollection<UIElement>();
				InitializeComponent();
				CommandBindings.Add(new CommandBinding(DeleteUser, OnDeleteUser, CanDeleteUser));
				CommandBindings.Add(new CommandBinding(ImportUser, OnImportUser, CanImportUser));
				CommandBindings.Add(new CommandBinding(DeleteAllUsers, OnDeleteAllUsers, CanDeleteAllUsers));
				CommandBindings.Add(new CommandBinding(ExportAllUsers, OnExportAllUsers, CanExportAllUsers));
				CommandBindings.Add(new CommandBinding(ImportAllUsers, OnImportAllUsers, CanImportAllUsers));
				CommandBindings.Add(new CommandBinding(NewUser, OnNewUser, CanNewUser));
				CommandBindings.Add(new CommandBinding(RevealPasswordCmd, OnRevealPassword, CanRevealPassword));
				CommandBindings.Add(new CommandBinding(MinimizeCmd, (a, d) => { WindowState = WindowState.Minimized; }));
				// With a DataSource, the window shuts down only when there is no current page or
				// the current page agrees through IsChangePossible. Without one, it shuts down at
				// once.
				CommandBindings.Add(new CommandBinding(CloseCmd, (a, d) =>
				{
					var source = DataContext as DataSource;
					if (source != null)
					{
						object nv = null;
						if ((source.CurrentPage == null) || (source.CurrentPage.IsChangePossible(ref nv))) Application.Current.Shutdown();
					}
					else Application.Current.Shutdown();
				}));
				CommandBindings.Add(new CommandBinding(Maximize, (a, d) => { WindowState = WindowState.Maximized; }));
				CommandBindings.Add(new CommandBinding(RestoreBack, (a, d) => { WindowState = WindowState.Normal; }));
				// Routed events raised by page presenters and instruction links are handled by
				// PresenterActivated and InstructionsActivated.
				AddHandler(PagePresenter.ActivateEvent, new RoutedPropertyChangedEventHandler<UIElement>(PresenterActivated));
				AddHandler(Instructions.LinkActivatedEvent, new RoutedPropertyChangedEventHandler<string>(InstructionsActivated));

				// enumMembers only sizes the list. Seven sources are added in a fixed order: the
				// first four with a filter built from the listed page names, the last three with
				// null.
				Array enumMembers = Enum.GetValues(typeof (PageCache.AssemblyInfo.AssemblyType));
				var sources = new List<PageCache.AssemblySource>(enumMembers.Length);
				string[] exceptions = { "Logon", "W7Logon", "HandsPage", "Status", "TBXPassword", "TBXSettings", "EnrollPage", "EnrollmentType", "Settings", "Help", "HelpTutorial", "Welcome", "AccountOperations", "LogonAnimation" };
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.ctlcntrv,
														PageCache.AssemblySource.PageFilter.CreateStandardWithSomeNoSensor(exceptions)));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.apwdbank,
														PageCache.AssemblySource.PageFilter.CreateStandardWithSomeNoSensor("PasswordBankAnimation")));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.aalaunch,
														PageCache.AssemblySource.PageFilter.CreateStandardWithSomeNoSensor("AppLauncherAnimation")));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.asafe,
														PageCache.AssemblySource.PageFilter.CreateStandardWithSomeNoSensor("FileSafeAnimation")));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.aewallet, null));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.aotp, null));
				sources.Add(PageCache.GetAssemblySource(PageCache.AssemblyInfo.AssemblyType.aspwdgen, null));

				// From here on every step uses this DataSource; the command handlers above cast
				// DataContext to it, so they depend on this assignment.
				var ds = new DataSource("ctlcntrv", sources);
				this.DataContext = ds;
				// Every window state change raises IsMainWindowMaximized on the DataSource.
				StateChanged += (a, d) => { ds.OnPropertyChanged(new PropertyChangedEventArgs("IsMainWindowMaximized")); };
				CommandBindings.Add(new CommandBinding(BackPageCmd, ds.OnBackPage, ds.CanBackPage));
				CommandBindings.Add(new CommandBinding(ExportUser, ds.OnExportUser, ds.CanExportUser));
				CommandBindings.Add(new CommandBinding(AutoExportUser, ds.OnAutoExportUser, ds.CanAutoExportUser));
				CommandBindings.Add(new CommandBinding(SwitchPage, ds.OnSwitchPage, ds.CanSwitchPage));
				CommandBindings.Add(new CommandBinding(Upgrade, OnUpgrade));
				AddHandler(
						PageNavigator.LinkActivatedEvent, new RoutedPropertyChangedEventHandler<byte>(ds.NavigatorActivated));
				// The Backspace key triggers BackPageCmd.
				InputBindings.Add(new InputBinding(BackPageCmd, new KeyGesture(Key.Back)));
				// start
				try
				{
					// A failure to load the default skin is shown, and construction continues.
					Skin.LoadDefault();
				}
				catch (Exception ex)
				{
					InfraTools.ShowError(null, ex);
				}

				InfraTools.PrepareForDragging(this);
				Title = ds.ApplicationName;
				// Arguments are taken from the application property "myArg" and handled in order.
				// Several switches return from the constructor at once, which skips the SimpleView
				// and EULA steps below. Example: "/update" sets IsAutomaticUpdateCheckMode and,
				// when an Update page exists, shows it alone and returns; otherwise the loop moves
				// to the next argument.
				var myArgs = Application.Current.Properties["myArg"] as string[];
				// check command line arguments
				foreach (var arg in myArgs)
				{
					// These constants are compared with ==, except /user, /biounit and
					// /open:HandsPage, which are matched by prefix.
					const string Terminate = "/terminate";
					const string Tutorial = "/tutorial";
					const string Update = "/update";
					const string Sso = "/sso";
					const string Preload = "/preload";
					const string User = "/user";
					const string BioUnit = "/biounit";
					const string OpenHandsPage = "/open:HandsPage";

					if (arg == Terminate)
					{
						Visibility = Visibility.Hidden;
						Application.Current.Shutdown();
						return; // terminate
					}

					if (arg == Tutorial)
					{
						if (ds.GetPage("HelpTutorial") != null)
						{
							ds.IsSinglePage = true;
							ds.CurrentPage = ds.GetPage("HelpTutorial");
							return; // tutorial
						}
						continue;
					}

					if (arg == Update)
					{
						ds.IsAutomaticUpdateCheckMode = true;
						if (ds.GetPage("Update") != null)
						{
							ds.IsSinglePage = true;
							ds.CurrentPage = ds.GetPage("Update");
							return; // update
						}
						continue;
					}

					// Takes BioFrame's currently identified user. If there is one, it shows
					// HandsPage under SimpleView policy 1 (after preparing presenters) or
					// StartPage otherwise, then returns. With none, the switch is skipped.
					if (arg == Sso)
					{
						// logon hook mode
						var model = BioFrame.GetBioFrame();
						ds.IdentifiedUser = model.CurrentIdentifiedUser;
						if (ds.IdentifiedUser != null)
						{
							if (InfraTools.GetPolicy("SimpleView", 0) == 1)
							{
								ds.ForceEnrollment = true;
								PreparePresenters();
							}
							ds.CurrentPage = InfraTools.GetPolicy("SimpleView", 0) == 1 ? ds.GetPage("HandsPage") : ds.GetPage("StartPage");
							return;
						} // if verified
						continue;
					}
					// Hides the window, selects the Eula page and shuts the application down once
					// the page cache reports PreloadCompleted.
					if (arg == Preload)
					{
						ds.IsPreloadMode = true;
						Visibility = Visibility.Hidden;
						ds.CurrentPage = ds.GetPage("Eula");
						ds.GetPageCache().PreloadCompleted += (sender, e) =>
						{
							Application.Current.Shutdown();
						}; // preload cache
						return;
					}
					// "/user:CORP\alice" splits into "CORP" and "alice", giving GetUserId("alice",
					// "CORP"). "/user:alice" gives GetUserId("alice", MachineName).
					// ForceEnrollment is set even when there is no colon.
					if (arg.StartsWith(User))
					{
						var splitLevel0 = arg.Split(':');
						if (splitLevel0.Length > 1)
						{
							var part = splitLevel0[1];
							var splitLevel1 = part.Split('\\');
							if (splitLevel1.Length > 1)
							{
								ds.CurrentUserId = ds.BioFrame.GetUserId(splitLevel1[1], splitLevel1[0]);
							}
							else ds.CurrentUserId = ds.BioFrame.GetUserId(splitLevel0[1], Environment.MachineName);
						}
						ds.ForceEnrollment = true;
					}
					else if (arg.StartsWith(BioUnit))
					{
						var splitLevel0 = arg.Split(':');
						// Only the exact form /biounit:<number> is accepted. A value that does not
						// parse, and 0, are ignored.
						if (splitLevel0.Length != 2 || splitLevel0[0] != BioUnit) continue;
						// Example: "/biounit:3" gives id 3, written as UnitId between AutoSelect
						// set to 1 and then to 0.
						if (!uint.TryParse(splitLevel0[1], out uint id)) continue;
						if (id == 0) continue;
						ds.BioFrame.SetValue("AutoSelect", 1u);
						ds.BioFrame.SetValue("UnitId", id);
						ds.BioFrame.SetValue("AutoSelect", 0u);
					}
					else if (arg.StartsWith(OpenHandsPage))
					{
						// Only forces enrollment; this switch does not choose a page.
						ds.ForceEnrollment = true;
					}
				}
				// Reached only when no switch returned early. SimpleView policy 1 forces
				// enrollment and builds the top presenters.
				if (InfraTools.GetPolicy("SimpleView", 0) == 1)
				{
					ds.ForceEnrollment = true;
					PreparePresenters();
				}

				// overwrite eula page
				if (ds.BioFrame.ShowLicense)
				{
					// When BioFrame reports ShowLicense, the Eula page replaces the start page.
					ds.CurrentPage = ds.GetPage("Eula");
				}
				else
				{
					ds.CurrentPage = ds.StartPage;
				}
			}
			catch (Exception ex)
			{
				// Any exception during construction is shown without an owner window; whatever
				// state was built before it remains.
				InfraTools.ShowError(null, ex);
			}
		}

		/// <summary>
		/// Rebuilds the presenters only in SimpleView, the same condition PreparePresenters is
		/// called under in the constructor.
		/// </summary>
		public void RefreshPresenters()
		{
			if (InfraTools.GetPolicy("SimpleView", 0) == 1)
				PreparePresenters();
		}

		/// <summary>
		/// Pages that GetPage does not find are skipped silently. A found page's presenter gets the
		/// ControlTemplate from the first setter of the TopPagePresenter style in application
		/// resources. It is then enabled as requested and appended.
		/// </summary>
		private void AddPage(ObservableCollection<UIElement> presenters, string name, bool enabled)
		{
			DataSource ds = (DataSource) DataContext;
			if (ds.GetPage(name) != null)
			{
				var p = ds.GetPage(name).GetPresenter();
				var st = (Style) Application.Current.Resources["TopPagePresenter"];
				var temp = (ControlTemplate) ((Setter) st.Setters[0]).Value;
				p.Template = temp;
				p.ApplyTemplate();
				p.IsEnabled = enabled;
				presenters.Add(p);
			}
		}

		/// <summary>
		/// Builds a fresh collection of eight pages in a fixed order and assigns it to
		/// ds.Presenters. HandsPage and Help are always enabled; the rest follow IsUserEnrolled at
		/// the time of the call.
		/// </summary>
		private void PreparePresenters()
		{
			var presenters = new ObservableCollection<UIElement>();
			var ds = DataContext as DataSource;
			AddPage(presenters, "HandsPage", true);
			AddPage(presenters, "PbMain", ds.IsUserEnrolled);
			AddPage(presenters, "AppLauncher", ds.IsUserEnrolled);
			AddPage(presenters, "Encrypted", ds.IsUserEnrolled);
			AddPage(presenters, "Otp", ds.IsUserEnrolled);
			AddPage(presenters, "Settings", ds.IsUserEnrolled);
			AddPage(presenters, "Help", true);
			AddPage(presenters, "AppStore", ds.IsUserEnrolled);
			ds.Presenters = presenters;
		}

		/// <summary>
		/// Reads the SimpleView policy on every get; no change notification is raised.
		/// </summary>
		public bool IsSimple
		{
			get
			{
				return InfraTools.GetPolicy("SimpleView", 0) == 1 ? true : false;
			}
		}

		/// <summary>
		/// Always returns true.
		/// </summary>
		public bool IsExpanded
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The setter raises PropertyChanged on every assignment, even when the value is the same.
		/// </summary>
		public ObservableCollection<UIElement> Objects
		{
			get
			{
				return _objects;
			}
			set
			{
				_objects = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Objects"));
			}
		}

		/// <summary>
		/// Forwards the size change to the DataSource only when the view size could be updated.
		/// </summary>
		public void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			var ds = DataContext as DataSource;
			if (UpdateViewSize(ds))
				ds.OnViewSizeChanged(e);
		}

		/// <summary>
		/// Looks for a Content named ContentHolder under the application's main window and copies
		/// its actual width and height into ds.ViewSize. When it is not found, ViewSize is left
		/// unchanged and false is returned.
		/// </summary>
		public static bool UpdateViewSize(DataSource ds)
		{

			var frame = InfraTools.FindChildControl<Content>(Application.Current.MainWindow, "ContentHolder");
			if (frame == null) return false;
			ds.ViewSize = new Size(frame.ActualWidth, frame.ActualHeight);
			return true;
		}

		/// <summary>
		/// The current page can veto the switch. Because nv is passed by ref, whatever value it
		/// holds after IsChangePossible is what gets cast to IPage and made current.
		/// </summary>
		private void PresenterActivated(object sender, RoutedPropertyChangedEventArgs<UIElement> e)
		{
			var ds = DataContext as DataSource;
			var oldpage = ds.CurrentPage;

			object nv = e.NewValue;
			if ((oldpage == null) || (oldpage.IsChangePossible(ref nv)))
				ds.CurrentPage = (IPage) nv;
		}

		/// <summary>
		/// Appends the language as a query string to the upgrade address read from policy; with
		/// GetLangName returning "en-US" the suffix is "?lang=en-US".
		/// </summary>
		public void OnUpgrade(object sender, ExecutedRoutedEventArgs e)
		{
			var regWeb = InfraTools.GetPolicy(Constants.UpgradeWebPage,
				Constants.UpgradeWebPageDefault);
			// get language
			System.Diagnostics.Process.Start(regWeb + string.Format(@"?lang={0}", GetLangName()));
		}

		/// <summary>
		/// Builds a culture from the language id returned by InfraGetLangId. CreateSpecificCulture
		/// turns a neutral name into a specific one, for example "de" into "de-DE".
		/// </summary>
		private string GetLangName()
		{
			var culture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
			return System.Globalization.CultureInfo.CreateSpecificCulture(culture.Name).Name;
		}

		/// <summary>
		/// Two link values are actions. RegisterProduct opens the registration page, calls
		/// RegisterProduct and sets IsProductRegistered. UpgradeProduct opens the upgrade page. Any
		/// other value is taken as a page name, and unknown names are ignored.
		/// </summary>
		private void InstructionsActivated(object sender, RoutedPropertyChangedEventArgs<string> e)
		{
			var ds = DataContext as DataSource;

			// check for actions
			if (e.NewValue == "RegisterProduct")
			{
				var regWeb = InfraTools.GetPolicy(Constants.RegisterWebPage,
						Constants.RegisterWebPageDefault);

				System.Diagnostics.Process.Start(regWeb + string.Format(@"?lang={0}", GetLangName()));
				ds.BioFrame.RegisterProduct();
				ds.IsProductRegistered = true;
			}
			else if (e.NewValue == "UpgradeProduct")
			{
				var regWeb = InfraTools.GetPolicy(Constants.UpgradeWebPage,
						Constants.UpgradeWebPageDefault);

				System.Diagnostics.Process.Start(regWeb + string.Format(@"?lang={0}", GetLangName()));
			}
			else
			{
				var page = ds.GetPage(e.NewValue);
				if (page != null) ds.CurrentPage = page;
			}
		}

		/// <summary>
		/// Raised only by the Objects setter in this class.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}

		/// <summary>
		/// Jumps straight to the SelectUser page without asking the current page through
		/// IsChangePossible.
		/// </summary>
		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			DataSource ds = DataContext as DataSource;
			ds.CurrentPage = ds.GetPage("SelectUser");
		}

		/// <summary>
		/// Once the window has loaded, the splash screen is closed and Topmost is cleared.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			App.CloseSplashScreen();
			Topmost = false;
		}

		/// <summary>
		/// Disposes and clears the identified user and current user id, disposes BioFrame and
		/// unloads the skin. It then shuts the application down if one is still running.
		/// </summary>
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			var ds = DataContext as DataSource;
			if (ds != null)
			{
				if (ds.IdentifiedUser != null) ds.IdentifiedUser.Dispose();
				ds.IdentifiedUser = null;
				if (ds.CurrentUserId != null) ds.CurrentUserId.Dispose();
				ds.CurrentUserId = null;
				ds.BioFrame.Dispose();
			}
			Skin.Unload();
			if (Application.Current != null) Application.Current.Shutdown();
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			DataSource ds = DataContext as DataSource;
			if (ds != null)
			{
				object nv = null;
				// The close is cancelled only when the current page refuses the change; like the
				// Close command, it is allowed with no current page.
				if ((ds.CurrentPage != null) && (!ds.CurrentPage.IsChangePossible(ref nv))) e.Cancel = true;
			}
		}

		/// <summary>
		/// Opens the help file that the constructor stored in HelpProvider.HelpNamespace, with no
		/// parent control.
		/// </summary>
		private void OnHelp(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.Help.ShowHelp(null, HelpProvider.HelpNamespace);
		}
	}
}
