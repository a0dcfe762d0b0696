using System;
using Microsoft.Win32;

namespace ControlCenter.Infrastructure.Tools
{
	/// <summary>
	/// The state of the Windows Biometric Framework (Windows 7 and later) and of its logon.
	/// </summary>
	public static class Win7Tools
	{
		public enum W7BioLogonState { NotAvailable, Off, On }

		const string BiometricsPolicy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Biometrics";

		/// <summary>
		/// Windows 7 or later with the Windows Biometric service installed.
		/// </summary>
		public static bool IsWinBio()
		{
			Version version = Environment.OSVersion.Version;
			if(Environment.OSVersion.Platform != PlatformID.Win32NT || version < new Version(6, 1))
				return false;
			using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WbioSrvc"))
				return key != null;
		}

		/// <summary>
		/// Biometrics are on unless a policy turns them off.
		/// </summary>
		public static bool IsWin7BiometricsOn()
		{
			return IsWinBio() && GetPolicy(BiometricsPolicy, "Enabled", 1) != 0;
		}

		/// <summary>
		/// Whether the account may log on to Windows by fingerprint: allowed by default for local
		/// accounts, for domain accounts only when the policy allows it.
		/// </summary>
		public static W7BioLogonState TestWinBioState(bool isLocalAccount)
		{
			if(!IsWinBio())
				return W7BioLogonState.NotAvailable;

			string logonPolicy = BiometricsPolicy + @"\Credential Provider";
			if(!IsWin7BiometricsOn() || GetPolicy(logonPolicy, "Enabled", 1) == 0
					|| !isLocalAccount && GetPolicy(logonPolicy, "Domain Accounts", 0) == 0)
				return W7BioLogonState.Off;

			return W7BioLogonState.On;
		}

		static int GetPolicy(string key, string name, int defaultValue)
		{
			object value = Registry.GetValue(key, name, defaultValue);
			return value is int ? (int)value : defaultValue;
		}
	}
}
