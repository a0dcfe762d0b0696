using System;
using System.Runtime.InteropServices;

namespace ControlCenter
{
	/// <summary>
	/// The Windows functions the program calls directly.
	/// </summary>
	public static class UnmanagedUtils
	{
		/// <summary>
		/// Called first by both programs. The product's native infrastructure library is not part
		/// of this source, so there is nothing to set up here.
		/// </summary>
		public static void InfraInitialize()
		{
		}

		/// <summary>
		/// The user's UI language (a LANGID, usable as a culture id).
		/// </summary>
		public static int InfraGetLangId()
		{
			return GetUserDefaultUILanguage();
		}

		[DllImport("kernel32.dll")]
		static extern ushort GetUserDefaultUILanguage();

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		/// <summary>
		/// The error of the last call above that sets it (LogonUser).
		/// </summary>
		public static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Changes the password of user on the domain or server (null: this machine's logon
		/// domain); 0 on success, else the NET_API_STATUS.
		/// </summary>
		[DllImport("netapi32.dll", EntryPoint = "NetUserChangePassword", CharSet = CharSet.Unicode)]
		public static extern int ChangePassword(string domain, string user, string oldPassword, string newPassword);
	}
}
