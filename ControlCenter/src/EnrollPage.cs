/*
 * Lets a WPF page take the current user's Windows password before enrollment and, if the account
 * has no password, lets the user create one. OnActivated uses TestLogonUser and
 * MustCreateWindowsPassword to decide whether to show the create-password boxes. CreatePasswordCmd
 * sets that password and passes it to OnEnroll through the UserPassword box. OnEnroll checks the
 * password, stores it as a SecureString on the shared DataSource and advances its CurrentPage. All
 * state lives on the DataSource given to Initialize, so Initialize must run before activation or
 * any handler.
 */
namespace ControlCenter
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.DirectoryServices;
	using System.Text;
	using System.Security;
	using System.Security.Principal;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using QlClr;
	using ControlCenter.Infrastructure.Tools;
	using System.Security.AccessControl;
	
	/// <summary>
	/// Interaction logic for EnrollPage.xaml
	/// </summary>
	public partial class EnrollPage : IPage, INotifyPropertyChanged
	{
		#region Variables
		private bool _isWinPasswordEmpty;

		/// <summary>
		/// Static and shared by every instance; each constructor makes the newest page its
		/// ChildPage.
		/// </summary>
		public static PagePresenter PagePresenterObject = new PagePresenter();

		public static readonly ICommand CreatePasswordCmd = new RoutedCommand("CreatePasswordCmd", typeof(EnrollPage));
		#endregion

		#region I/F
		public bool NeedsUserVerified()
		{
			return false;
		}
		#endregion

		#region Constructor
		public EnrollPage()
		{
			EnrollPage.PagePresenterObject.ChildPage = this;
			this.InitializeComponent();
			this.RegisterCommands();
		}
		#endregion

		#region Methods
		public bool IsWinPasswordEmpty
		{
			get { return this._isWinPasswordEmpty; }
			set
			{
				this._isWinPasswordEmpty = value;
				OnPropertyChanged("IsWinPasswordEmpty");
			}
		}

		public bool PasswordsDoNotMatch
		{
			get
			{
				string pwd1 = this.pwdBox1.Password, pwd2 = this.pwdBox2.Password;
				// True only when the first box is non-empty and the second is at least as long but
				// differs, so a confirmation still being typed shows no mismatch: "abc" against
				// "ab" gives false, "abc" against "abd" gives true.
				return pwd1.Length > 0 && pwd1.Length <= pwd2.Length && pwd1 != pwd2;
			}
		}

		private void RegisterCommands()
		{
			this.CommandBindings.Add(new CommandBinding(EnrollPage.CreatePasswordCmd, this.OnCreatePassword, this.CanCreatePassword));
		}

		public void OnCreatePassword(object sender, ExecutedRoutedEventArgs e)
		{
			// The password is moved into UserPassword because OnEnroll reads and clears that box.
			// If CreateWindowsPassword throws, the boxes stay filled and OnEnroll is not reached.
			string password = this.pwdBox1.Password;
			this.CreateWindowsPassword(password);
			this.pwdBox1.Clear();
			this.pwdBox2.Clear();  //overwrite what remains
			this.UserPassword.Password = password;
			this.OnEnroll(sender, e);
		}

		public void CanCreatePassword(object sender, CanExecuteRoutedEventArgs e)
		{
			string pwd1 = this.pwdBox1.Password;
			// Enabled only when both boxes hold the same non-empty text.
			e.CanExecute = pwd1.Length > 0 && pwd1 == this.pwdBox2.Password;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(string name)
		{
			if(this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		#endregion

		#region IPage Members
		public bool IsChangePossible(ref object page)
		{
			return true;
		}

		public bool WillActivate()
		{
			DataSource ds = (DataSource) DataContext;
			// Shown when the user is not yet prepared and either Windows biometrics is in use or
			// the user has no enrollment.
			return (Win7Tools.IsWinBio() || !ds.IsUserEnrolled) && !ds.IsUserPrepared;
		}

		public void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource) DataContext;
			ds.NavigatorList = new List<IPage>(1);
			ds.Instructions = InfraTools.GetString("EnrollInstr");
			ds.Links = "/"+ds.GetPage("Help").GetName()+"|Help/\r";
			if (ds.GetPage("HelpTutorial") != null)
			 ds.Links = ds.Links +"/"+ds.GetPage("HelpTutorial").GetName()+"|HelpTutorial/";
			ds.LastPage = null;
			// Short-circuit order tries an empty-password logon only in simple view. The flag is
			// true when that logon passes and the account's password may be created here.
			this.IsWinPasswordEmpty = ds.SimpleView && this.TestLogonUser("") && this.MustCreateWindowsPassword();
		}

		public string GetName()
		{
			return InfraTools.GetString("Authentify");
		}

		public string GetDescription()
		{
			return "";
		}


		public System.Array GetLinks()
		{
			return new string[10];
		}

		public System.Windows.Media.Imaging.BitmapSource GetIcon()
		{
			return null;
		}

		public System.Windows.Media.Imaging.BitmapSource GetIcon2()
		{
			return null;
		}

		public void LinkFired(byte number)
		{

		}

		public PagePresenter GetPresenter()
		{
			return EnrollPage.PagePresenterObject;
		}

		public void Initialize(DataSource ds)
		{
			DataContext = ds;
		}

		public double GetMaxHeight()
		{
			// Measuring with unlimited space makes DesiredSize the page's natural, unconstrained
			// size.
			this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Height;
		}

		public double GetMaxWidth()
		{
			this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return DesiredSize.Width;
		}

		public string GetId()
		{
			return "EnrollPage";
		}

		public void CustomAction(string param)
		{
		}
		
		public virtual bool IsAvailable()
		{
			return true;
		}
		#endregion

		#region Event Handlers
		void OnEnroll(object sender, RoutedEventArgs e)
		{
			try
			{
				DataSource ds = this.DataContext as DataSource;
				string password = this.UserPassword.Password;
				this.UserPassword.Clear(); //Overwrite as much as possible
				// An enrolled user is verified against the stored identity while a wait window
				// runs, then sent to HandsPage or StartPage depending on ForceEnrollment. None of
				// the Windows-password steps below run for this user.
				if (ds.IsUserEnrolled)
				{
					QlClr.User verified = null;
					WaitWindow.WaitFor((sender2, e2) => verified = ds.CurrentUserId.Verify(password), null);
					
				    ds.IdentifiedUser = verified;
				    ds.CheckWindowsPassword(password);
					ds.CurrentPage = ds.GetPage(ds.ForceEnrollment ? "HandsPage" : "StartPage");
					return;
				}
				else if (this.TestLogonUser(password))
				{
					if (password.Length == 0 && this.MustCreateWindowsPassword())
					{
						PasswordDlg dlg = new PasswordDlg(true ,InfraTools.GetString("EmptyPassword"));
						dlg.Owner = System.Windows.Application.Current.MainWindow;
						dlg.ShowDialog();
						if (dlg.DialogResult == true)
						{
						 this.CreateWindowsPassword(dlg.Password);
						 password = dlg.Password;
						}

						// With Windows biometrics, a cancelled dialog or a still-empty password
						// resets the enrollment state and returns to the start page instead of
						// continuing.
						if (Win7Tools.IsWinBio() && !(dlg.DialogResult != false && password.Length != 0))
						{
						 ds.IsUserEnrolled = false;
						 ds.IdentifiedUser = null;
						 ds.IsUserPrepared = false;
						 ds.CurrentPage = ds.StartPage;
						 return;
						}
					}
				}
				else
					throw new Exception(InfraTools.GetString("WrongPassword"));

				// Copied character by character so the password is kept on the DataSource as a
				// SecureString.
				SecureString sPassword = new SecureString();
				foreach (char ch in password)
				{
					sPassword.AppendChar(ch);
				}
				ds.IsUserPrepared = true;
				ds.WindowsPassword = sPassword;
				// An identity is enrolled here only when Windows biometrics is in use, a device is
				// present and the user already has a template on it.
				if (Win7Tools.IsWinBio() && ds.BioFrame.CurrentDevice != null && ds.CurrentUserId.HasTemplateOnDevice)
				{
					QlClr.User user = null;
					WaitWindow.WaitFor((sender2, e2) => user = ds.CurrentUserId.Enroll(), null);
					ds.IdentifiedUser = user;
				}
				ds.CheckWindowsPassword(password);
				ds.CurrentPage = ds.GetPage("HandsPage");
			}
			catch (Exception ex)
			{
				// Every failure above, including a wrong password or a failed password change,
				// ends here and leaves the page where it is.
				InfraTools.ShowError(System.Windows.Application.Current.MainWindow, ex);
			}
		}

		void OnIsVisible(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Focus goes to the box the user must fill next.
			if (this.IsWinPasswordEmpty)
				this.pwdBox1.Focus();
			else
				this.UserPassword.Focus();
		}

		void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			((DataSource) this.DataContext).NotifyUserActivity();
			// PasswordsDoNotMatch is computed from the boxes and has no setter, so its change is
			// raised on each keystroke.
			this.OnPropertyChanged("PasswordsDoNotMatch");
		}
		#endregion

		#region Helper methods
		private bool TestLogonUser(string password)
		{
			IntPtr pHandle;
			DataSource ds = (DataSource) this.DataContext;
			// 2=interactive logon, 0=default logon provider
			bool ok = UnmanagedUtils.LogonUser(ds.CurrentUserId.UserName, ds.CurrentUserId.DomainName, password, 2, 0, out pHandle);
			int lastErr = UnmanagedUtils.GetLastError();
			// Error 1327 counts as success only for an empty password, which lets OnActivated's
			// empty-password probe pass; for a typed password it means failure. The logon handle
			// is closed only when the logon succeeded, since only then was one returned.
			bool ret = ok || (password.Length == 0 && lastErr == 1327) || lastErr == 1330 || lastErr == 1907;
			// 1327=The user account has some limitation, but said Windows password is ok.
			// 1330=The password is not strong enough, but said Windows password is ok.
			// 1907=The user account must change password at next logon
			if (ok)
				UnmanagedUtils.CloseHandle(pHandle);
			return ret;
		}

		private void CreateWindowsPassword(string password)
		{
		    DataSource ds = (DataSource) this.DataContext;
		    // Changes the user's password from empty to the given one, passing null as the first
		    // argument. A non-zero status becomes a Win32Exception carrying a HINT text for the
		    // error display.
		    int err = UnmanagedUtils.ChangePassword(null, ds.CurrentUserId.UserName, "", password);
			if (err != 0)
			{
				System.ComponentModel.Win32Exception ex = new System.ComponentModel.Win32Exception(err);
			 ex.Data["HINT"] = InfraTools.GetString("ChangePassword");
				throw ex;
			}
		}

		private bool MustCreateWindowsPassword()
		{
			// With Windows biometrics the answer is always true. Otherwise a user name that
			// already holds a backslash gives false. Else the result is true only if
			// DomainName\UserName matches the process account, ignoring case: domain PC1 and user
			// bob match "pc1\BOB".
			if (!Win7Tools.IsWinBio())
			{
				DataSource ds = (DataSource) this.DataContext;
				string userName = ds.UserName;
				if (userName.Contains("\\"))
					return false;

				userName = ds.CurrentUserId.DomainName + "\\" + userName;
				return WindowsIdentity.GetCurrent().Name.Equals(userName, System.StringComparison.InvariantCultureIgnoreCase);
			}
			else
				return true;
		}
		#endregion
	}
}
