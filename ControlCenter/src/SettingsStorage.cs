using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace ControlCenter
{
	/// <summary>
	/// The machine settings (HKLM SOFTWARE\ControlCenter\Settings). They are read when created;
	/// Save writes them, with the named policies set meanwhile, and needs an elevated process.
	/// </summary>
	public class SettingsStorage
	{
		const string SettingsKey = @"SOFTWARE\ControlCenter\Settings";
		const int ERROR_CANCELLED = 1223;

		public enum TLogonType { WINDOWS }

		uint _adminSecurity, _userSecurity;
		int _scrollSpeed, _scrollAccel, _scrollHotkey;
		string _successSound, _failureSound;
		TLogonType _logonType;
		Dictionary<string, int> _customPolicies = new Dictionary<string, int>();

		public SettingsStorage()
		{
			// The masks are kept as DWORDs, so bit 31 reads back as a negative int.
			_adminSecurity = unchecked((uint)Read<int>("AdminSecurity", 0));
			_userSecurity = unchecked((uint)Read<int>("UserSecurity", 0));
			_scrollSpeed = Read<int>("ScrollSpeed", 5);
			_scrollAccel = Read<int>("ScrollAccel", 5);
			_scrollHotkey = Read<int>("ScrollHotkey", 0);
			_successSound = Read<string>("SuccessSound", Constants.SoundSystem);
			_failureSound = Read<string>("FailureSound", Constants.SoundSystem);
			_logonType = (TLogonType)Read<int>("LogonType", (int)TLogonType.WINDOWS);
		}

		static T Read<T>(string name, T defaultValue)
		{
			return InfraTools.ReadValue(Registry.LocalMachine, SettingsKey, name, defaultValue);
		}

		/// <summary>
		/// Running as administrator, so Save can write.
		/// </summary>
		public bool IsElevated
		{
			get { return InfraTools.IsAdministrator; }
		}

		/// <summary>
		/// Bit masks of the policies on for administrators and for users.
		/// </summary>
		public uint AdminSecurity
		{
			get { return _adminSecurity; }
			set { _adminSecurity = value; }
		}

		public uint UserSecurity
		{
			get { return _userSecurity; }
			set { _userSecurity = value; }
		}

		public int ScrollSpeed
		{
			get { return _scrollSpeed; }
			set { _scrollSpeed = value; }
		}

		public int ScrollAccel
		{
			get { return _scrollAccel; }
			set { _scrollAccel = value; }
		}

		/// <summary>
		/// Modifiers in the high 16 bits, the virtual key in the low 16.
		/// </summary>
		public int ScrollHotkey
		{
			get { return _scrollHotkey; }
			set { _scrollHotkey = value; }
		}

		public string SuccessSound
		{
			get { return _successSound; }
			set { _successSound = value; }
		}

		public string FailureSound
		{
			get { return _failureSound; }
			set { _failureSound = value; }
		}

		public TLogonType LogonType
		{
			get { return _logonType; }
		}

		/// <summary>
		/// Sets a named machine policy (read by InfraTools.GetPolicy) at the next Save.
		/// </summary>
		public void SetCustomPolicy(string name, int value)
		{
			_customPolicies[name] = value;
		}

		public void Save()
		{
			using(RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
			{
				key.SetValue("AdminSecurity", unchecked((int)_adminSecurity), RegistryValueKind.DWord);
				key.SetValue("UserSecurity", unchecked((int)_userSecurity), RegistryValueKind.DWord);
				key.SetValue("ScrollSpeed", _scrollSpeed, RegistryValueKind.DWord);
				key.SetValue("ScrollAccel", _scrollAccel, RegistryValueKind.DWord);
				key.SetValue("ScrollHotkey", _scrollHotkey, RegistryValueKind.DWord);
				key.SetValue("SuccessSound", _successSound);
				key.SetValue("FailureSound", _failureSound);
			}

			if(_customPolicies.Count > 0)
				using(RegistryKey key = Registry.LocalMachine.CreateSubKey(InfraTools.PolicyKey))
				{
					foreach(KeyValuePair<string, int> policy in _customPolicies)
						key.SetValue(policy.Key, policy.Value, RegistryValueKind.DWord);
					_customPolicies.Clear();
				}
		}

		/// <summary>
		/// Starts this program again as administrator and ends this one; a refused prompt leaves
		/// things as they are.
		/// </summary>
		public void Elevate()
		{
			if(InfraTools.IsAdministrator || !InfraTools.IsElevationPossible)
				return;

			ProcessStartInfo info = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "/restart");
			info.Verb = "runas";
			info.UseShellExecute = true;
			try
			{
				Process.Start(info);
			}
			catch(Win32Exception ex)
			{
				if(ex.NativeErrorCode != ERROR_CANCELLED)
					throw;
				return;
			}
			Application.Current.Shutdown();
		}
	}
}
