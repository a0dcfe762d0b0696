// Stand-in for the outside QlClr library: the state it keeps (users, the simulated sensor's
// memory, BIOS password slots, TPM, settings, licence) and its password-protected backup format.
// The state lasts between runs in one file, QlClr.state, read on first use in a process and
// written after each change; its folder is the one CONTROLCENTER_STATE_DIR names, else
// ControlCenter in the user's local application data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QlClr.Otp;

namespace QlClr
{
	internal class BioException : Exception
	{
		public BioException(uint code, string message) : base(message)
		{
			HResult = unchecked((int)code);
			Data["ERRCODE"] = code;
		}
	}

	// One user's record. Finger changes go to the working lists until FinishEnrollmentOperations.
	[Serializable]
	internal class UserRecord
	{
		public string UserName;
		public string DomainName;
		public List<uint> Fingers = new List<uint>();
		public List<uint> PbaFingers = new List<uint>();
		[NonSerialized] public List<uint> WorkFingers;
		[NonSerialized] public List<uint> WorkPbaFingers;
		public int Passport;
		[NonSerialized] public bool SafeUnlocked;
		public string WindowsPassword = "";
		public string BackupPassword = "";
		public string EWallet = "";
		public Dictionary<uint, ArrayList> Applications = new Dictionary<uint, ArrayList>();
		public Dictionary<int, string> PbaPasswords = new Dictionary<int, string>();
		public List<GenPwd.GeneratedPassword> GeneratedPasswords = new List<GenPwd.GeneratedPassword>();
		public List<Token> OtpTokens = new List<Token>();
		public bool SafeInitialized;
		public bool SafeOnDesktop;
		public bool SafeInMyComputer;
		public List<MyFileSafeRecord> FileSafes = new List<MyFileSafeRecord>();

		public string Key
		{
			get { return Store.Key(UserName, DomainName); }
		}

		public List<uint> CurrentFingers
		{
			get { return WorkFingers ?? Fingers; }
		}

		public List<uint> CurrentPbaFingers
		{
			get { return WorkPbaFingers ?? PbaFingers; }
		}

		public void Begin()
		{
			if (WorkFingers != null)
				return;
			WorkFingers = new List<uint>(Fingers);
			WorkPbaFingers = new List<uint>(PbaFingers);
		}

		public UserRecord WithoutFingers()
		{
			UserRecord copy = (UserRecord)MemberwiseClone();
			copy.Fingers = new List<uint>();
			copy.PbaFingers = new List<uint>();
			return copy;
		}
	}

	internal static class Store
	{
		public const uint NotEnrolled = 0xE72B0001;
		public const uint NoDevice = 0xE72B0002;
		public const uint WrongPassword = 0xE72B0003;
		public const uint BadData = 0xE72B0004;
		public const uint BadSlot = 0xE72B0005;
		public const uint BadFinger = 0xE72B0006;
		public const uint TpmFailed = 0xE72B0007;
		public const uint BadName = 0xE72B0008;
		public const uint UserExists = 0xE72B000E;

		public const uint SensorUnit = 1;
		public const uint SensorVersion = 0x04020000;

		// The folder of the state files, this one's and PasswordBankClr's.
		internal static readonly string StateFolder = Environment.GetEnvironmentVariable("CONTROLCENTER_STATE_DIR")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlCenter");
		static readonly string StateFile = Path.Combine(StateFolder, "QlClr.state");

		// The public static fields are the state the file keeps, but for those marked NonSerialized.
		[NonSerialized] public static readonly object Sync = new object();
		public static Dictionary<string, UserRecord> Users = new Dictionary<string, UserRecord>(StringComparer.OrdinalIgnoreCase);
		// Templates held in the simulated sensor's memory (DeviceBio 1), by user key.
		public static Dictionary<string, List<uint>> DeviceTemplates = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
		public static Dictionary<string, uint> Settings = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
		// BIOS password slots: supervisor, power-on, hard disk 1, hard disk 2 (absent: null).
		public static string[] BiosPasswords = { "", "", "", null };
		// Backup passwords written into file safes, by file-safe GUID.
		public static Dictionary<string, string> FileSafePasswords = new Dictionary<string, string>();
		[NonSerialized] public static readonly List<Module> OtpModules = new List<Module> { new Module("Simulated OTP module") };
		public static string Identified;
		public static int LastPassport;
		public static uint DeviceBio;
		public static bool TbxEnabled;
		public static bool PoaEnabled;
		public static bool ShowLicense = true;
		public static bool Registered;
		public static int TpmStatus = 2;
		[NonSerialized] public static int Pauses;
		public static byte[] License;
		public static byte[] Limitations;

		static Store()
		{
			if (!File.Exists(StateFile))
				return;
			using (FileStream stream = File.OpenRead(StateFile))
				foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)new BinaryFormatter().Deserialize(stream))
					typeof(Store).GetField(field.Key).SetValue(null, field.Value);
		}

		// Takes Sync like lock (Sync) around a change, and writes the state to the file on Dispose.
		public static IDisposable Change()
		{
			Monitor.Enter(Sync);
			return new Changed();
		}

		class Changed : IDisposable
		{
			public void Dispose()
			{
				try
				{
					Dictionary<string, object> state = new Dictionary<string, object>();
					foreach (System.Reflection.FieldInfo field in typeof(Store).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
						if (!field.IsLiteral && !field.IsNotSerialized)
							state[field.Name] = field.GetValue(null);
					Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
					using (FileStream stream = File.Create(StateFile))
						new BinaryFormatter().Serialize(stream, state);
				}
				finally
				{
					Monitor.Exit(Sync);
				}
			}
		}

		public static string Key(string userName, string domainName)
		{
			return domainName + "\\" + userName;
		}

		public static uint Setting(string name, uint dflt)
		{
			uint value;
			return Settings.TryGetValue(name, out value) ? value : dflt;
		}

		public static UserRecord Find(string key)
		{
			UserRecord record;
			if (!Users.TryGetValue(key, out record))
				throw new BioException(NotEnrolled, "The user " + key + " is not enrolled.");
			return record;
		}

		public static void Put(UserRecord record)
		{
			record.Passport = ++LastPassport;
			Users[record.Key] = record;
		}

		public static void Remove(string key)
		{
			Users.Remove(key);
			DeviceTemplates.Remove(key);
		}

		// Backup format: "QLBK", salt, IV, AES-256 cipher text of the serialized records, and an
		// HMAC-SHA256 of all before it. Both keys come from the password (PBKDF2).
		public static byte[] Seal(List<UserRecord> records, string password)
		{
			byte[] plain;
			using (MemoryStream ms = new MemoryStream())
			{
				new BinaryFormatter().Serialize(ms, records);
				plain = ms.ToArray();
			}
			byte[] salt = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(salt);
			using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
			using (HMACSHA256 mac = new HMACSHA256(kdf.GetBytes(32)))
			using (Aes aes = Aes.Create())
			using (MemoryStream output = new MemoryStream())
			{
				aes.Key = kdf.GetBytes(32);
				aes.GenerateIV();
				byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				output.Write(Encoding.ASCII.GetBytes("QLBK"), 0, 4);
				output.Write(salt, 0, 16);
				output.Write(aes.IV, 0, 16);
				output.Write(cipher, 0, cipher.Length);
				byte[] tag = mac.ComputeHash(output.ToArray());
				output.Write(tag, 0, tag.Length);
				return output.ToArray();
			}
		}

		public static List<UserRecord> Open(byte[] data, string password)
		{
			if (data == null || data.Length < 68 || Encoding.ASCII.GetString(data, 0, 4) != "QLBK")
				throw new BioException(BadData, "The file is not a backup of the biometric data.");
			byte[] salt = new byte[16];
			byte[] iv = new byte[16];
			Array.Copy(data, 4, salt, 0, 16);
			Array.Copy(data, 20, iv, 0, 16);
			int bodyEnd = data.Length - 32;
			using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
			using (HMACSHA256 mac = new HMACSHA256(kdf.GetBytes(32)))
			using (Aes aes = Aes.Create())
			{
				byte[] tag = mac.ComputeHash(data, 0, bodyEnd);
				for (int i = 0; i < 32; i++)
					if (tag[i] != data[bodyEnd + i])
						throw new BioException(WrongPassword, "The password is wrong or the backup is damaged.");
				aes.Key = kdf.GetBytes(32);
				aes.IV = iv;
				byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 36, bodyEnd - 36);
				using (MemoryStream ms = new MemoryStream(plain))
					return (List<UserRecord>)new BinaryFormatter().Deserialize(ms);
			}
		}
	}
}
