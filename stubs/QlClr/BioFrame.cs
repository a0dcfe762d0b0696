// Stand-in for the outside QlClr library: the biometric frame over one simulated fingerprint
// sensor, its pre-boot (TBX) and BIOS password slots, the TPM, settings and the licence calls
// (which always refuse, whatever is saved). The state lasts between runs (Store.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace QlClr
{
	public delegate void BioEventHandler(Event e);

	// A sensor notification for the feedback display: Attributes "uitext" and "uiimage".
	public class Event
	{
		internal Event(string id, string text, string image)
		{
			Id = id;
			Attributes = new Hashtable();
			Attributes["uitext"] = text;
			Attributes["uiimage"] = image;
		}

		public string Id { get; private set; }
		public Hashtable Attributes { get; private set; }
	}

	public class BioDevice
	{
		public uint Version
		{
			get { return Store.SensorVersion; }
		}
	}

	public class LicenseData
	{
	}

	// Unassigned: the slot does not exist. NotSet: it exists without a password. Available: it
	// has a password that can be assigned to users.
	public enum TBXPasswordStatus
	{
		Unassigned,
		NotSet,
		Available
	}

	public class BioFrame : IDisposable
	{
		static readonly BioFrame _frame = new BioFrame();
		static readonly BioDevice _device = new BioDevice();

		BioFrame()
		{
		}

		public static BioFrame GetBioFrame()
		{
			return _frame;
		}

		// Releases this handle only; the state stays.
		public void Dispose()
		{
		}

		public event BioEventHandler OnBioEvent;

		internal void Raise(string id, string text, string image)
		{
			BioEventHandler handler = OnBioEvent;
			if (handler != null)
				handler(new Event(id, text, image));
		}

		// One simulated swipe on the sensor; throws when no sensor is selected.
		internal void Swipe(string text)
		{
			if (CurrentDevice == null)
				throw new BioException(Store.NoDevice, "No fingerprint sensor is available.");
			Raise("swipe", text, "swipe");
			Thread.Sleep(250);
		}

		public UserId CurrentUser
		{
			get
			{
				string domain = Environment.UserDomainName;
				return new UserId(Environment.UserName, string.IsNullOrEmpty(domain) ? Environment.MachineName : domain);
			}
		}

		public User CurrentIdentifiedUser
		{
			get
			{
				lock (Store.Sync)
				{
					UserRecord record;
					if (Store.Identified == null || !Store.Users.TryGetValue(Store.Identified, out record))
						return null;
					return new User(new UserId(record.UserName, record.DomainName));
				}
			}
		}

		public List<UserId> EnrolledUsers
		{
			get
			{
				lock (Store.Sync)
				{
					List<UserId> list = new List<UserId>();
					foreach (UserRecord record in Store.Users.Values)
						list.Add(new UserId(record.UserName, record.DomainName));
					return list;
				}
			}
		}

		public UserId GetUserId(string userName, string domain)
		{
			return new UserId(userName, domain);
		}

		public void DeleteAllUsers()
		{
			using (Store.Change())
			{
				Store.Users.Clear();
				Store.DeviceTemplates.Clear();
				Store.Identified = null;
			}
		}

		// Without biometric data (templates on the sensor), the fingers are left out of the backup.
		public byte[] ExportAll(string password, bool unused, bool withBiometricData)
		{
			List<UserRecord> records = new List<UserRecord>();
			lock (Store.Sync)
			{
				foreach (UserRecord record in Store.Users.Values)
					records.Add(withBiometricData ? record : record.WithoutFingers());
				return Store.Seal(records, password);
			}
		}

		// Replaces all users. Without biometric data, the fingers come from the sensor's memory.
		public void ImportAll(byte[] data, string password, bool unused1, bool withBiometricData, bool unused2, bool unused3)
		{
			List<UserRecord> records = Store.Open(data, password);
			using (Store.Change())
			{
				Store.Users.Clear();
				foreach (UserRecord record in records)
				{
					List<uint> templates;
					if (!withBiometricData && Store.DeviceTemplates.TryGetValue(record.Key, out templates))
						record.Fingers = new List<uint>(templates);
					Store.Put(record);
				}
			}
		}

		// Restores one user from User.Export. An existing user is replaced only with overwrite.
		public void ImportUser(byte[] data, string password, bool unused, bool overwrite)
		{
			List<UserRecord> records = Store.Open(data, password);
			if (records.Count != 1)
				throw new BioException(Store.BadData, "The file does not hold the backup of one user.");
			using (Store.Change())
			{
				if (!overwrite && Store.Users.ContainsKey(records[0].Key))
					throw new BioException(Store.UserExists, "The user " + records[0].Key + " already exists.");
				Store.Put(records[0]);
			}
		}

		public uint DeviceBio
		{
			get { lock (Store.Sync) return Store.DeviceBio; }
			set { using (Store.Change()) Store.DeviceBio = value; }
		}

		// The simulated sensor is unit 1; a fixed unit selection (AutoSelect 0) of another unit
		// leaves no sensor.
		public BioDevice CurrentDevice
		{
			get
			{
				lock (Store.Sync)
				{
					if (Store.Setting("AutoSelect", 1) == 0 && Store.Setting("UnitId", 0) != Store.SensorUnit)
						return null;
					return _device;
				}
			}
		}

		public void Calibrate(int mode)
		{
			Swipe("Calibrating the sensor, do not touch it");
			Raise("calibrated", "The sensor is calibrated", "good");
		}

		public IDisposable PauseBioNotification()
		{
			return new Pause();
		}

		class Pause : IDisposable
		{
			bool _released;

			public Pause()
			{
				lock (Store.Sync)
					Store.Pauses++;
			}

			public void Dispose()
			{
				lock (Store.Sync)
				{
					if (!_released)
						Store.Pauses--;
					_released = true;
				}
			}
		}

		public void SetValue(string name, uint value)
		{
			using (Store.Change())
				Store.Settings[name] = value;
		}

		public bool IsTBXPresent
		{
			get { return true; }
		}

		public bool IsTBXEnabled
		{
			get { lock (Store.Sync) return Store.TbxEnabled; }
			set { using (Store.Change()) Store.TbxEnabled = value; }
		}

		public bool IsPOAEnabled
		{
			get { lock (Store.Sync) return Store.PoaEnabled; }
			set { using (Store.Change()) Store.PoaEnabled = value; }
		}

		public List<TBXPasswordStatus> TBXPasswordStatuses
		{
			get
			{
				lock (Store.Sync)
				{
					List<TBXPasswordStatus> list = new List<TBXPasswordStatus>();
					foreach (string pwd in Store.BiosPasswords)
						list.Add(pwd == null ? TBXPasswordStatus.Unassigned : pwd.Length == 0 ? TBXPasswordStatus.NotSet : TBXPasswordStatus.Available);
					return list;
				}
			}
		}

		public bool TestPBAPassword(int slot, string pwd)
		{
			lock (Store.Sync)
				return !string.IsNullOrEmpty(BiosPassword(slot)) && BiosPassword(slot) == pwd;
		}

		// Sets (old ""), changes or removes (new "") a slot's password. Users' assignments of the
		// old password follow it.
		public void SetPBAPassword(int slot, string newPwd, string oldPwd)
		{
			using (Store.Change())
			{
				if (BiosPassword(slot) != (oldPwd ?? ""))
					throw new BioException(Store.WrongPassword, "The current BIOS password is wrong.");
				Store.BiosPasswords[slot] = newPwd ?? "";
				foreach (UserRecord record in Store.Users.Values)
				{
					string assigned;
					if (!record.PbaPasswords.TryGetValue(slot, out assigned) || assigned != oldPwd)
						continue;
					if (Store.BiosPasswords[slot].Length == 0)
						record.PbaPasswords.Remove(slot);
					else
						record.PbaPasswords[slot] = Store.BiosPasswords[slot];
				}
			}
		}

		internal static string BiosPassword(int slot)
		{
			if (slot < 0 || slot >= Store.BiosPasswords.Length || Store.BiosPasswords[slot] == null)
				throw new BioException(Store.BadSlot, "The BIOS has no password slot " + slot + ".");
			return Store.BiosPasswords[slot];
		}

		public SmartCardManager CreateSmartCardManager()
		{
			return new SmartCardManager();
		}

		// 0 unusable, 1 ready, 2 needs initialisation.
		public int TPMStatus
		{
			get { lock (Store.Sync) return Store.TpmStatus; }
		}

		public void InitializeTPM(int mode, string ownerPassword, string newOwnerPassword)
		{
			using (Store.Change())
			{
				if (Store.TpmStatus == 0)
					throw new BioException(Store.TpmFailed, "The TPM cannot be used.");
				Store.TpmStatus = 1;
			}
		}

		// English: the language of the only string tables and policies.xml installed.
		public int LanguageId
		{
			get { return 0x0409; }
		}

		// The policy bits overridden at admin or user level, from the settings.
		public uint GetSecurityOverride(bool admin)
		{
			lock (Store.Sync)
				return Store.Setting(admin ? "AdminSecurityOverride" : "UserSecurityOverride", 0);
		}

		public bool ShowLicense
		{
			get { lock (Store.Sync) return Store.ShowLicense; }
			set { using (Store.Change()) Store.ShowLicense = value; }
		}

		// The stand-in holds no licence key: no licence verifies.
		public bool VerifyLicense(byte[] license, LicenseData data)
		{
			return false;
		}

		public void SaveLicense(byte[] license)
		{
			using (Store.Change())
				Store.License = license;
		}

		public bool IsLicenseValid
		{
			get
			{
				byte[] license;
				lock (Store.Sync)
					license = Store.License;
				return license != null && VerifyLicense(license, new LicenseData());
			}
		}

		public bool VerifyLimitations(byte[] limitations)
		{
			return false;
		}

		public void SaveLimitations(byte[] limitations)
		{
			using (Store.Change())
				Store.Limitations = limitations;
		}

		// Reads "key=number" under "[section]" from the saved limitations, else the default.
		public int GetLimitationNumber(string section, string key, int dflt)
		{
			byte[] limitations;
			lock (Store.Sync)
				limitations = Store.Limitations;
			if (limitations == null)
				return dflt;
			string current = null;
			foreach (string raw in Encoding.UTF8.GetString(limitations).Split('\n'))
			{
				string line = raw.Trim();
				int number;
				if (line.StartsWith("[") && line.EndsWith("]"))
					current = line.Substring(1, line.Length - 2);
				else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
					&& line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)
					&& int.TryParse(line.Substring(key.Length + 1), out number))
					return number;
			}
			return dflt;
		}

		public void RegisterProduct()
		{
			using (Store.Change())
				Store.Registered = true;
		}
	}
}
