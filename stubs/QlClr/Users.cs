// Stand-in for the outside QlClr library: user ids and user handles over the records it keeps
// (fingers with pending enrolment operations, passwords, pre-boot fingers and passwords, OTP
// tokens, generated passwords, e-wallet, personal safe and file safes). Each change is written to
// the state file (Store.cs); pending finger operations and an unlocked safe last for the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using QlClr.Otp;

namespace QlClr
{
	public delegate void AddFingerFinishedHandler(Exception error);

	// An account, enrolled or not. Equal when domain and name are equal, ignoring case.
	public class UserId : IDisposable
	{
		internal UserId(string userName, string domainName)
		{
			UserName = userName;
			DomainName = domainName;
		}

		public string UserName { get; private set; }
		public string DomainName { get; private set; }

		internal string Key
		{
			get { return Store.Key(UserName, DomainName); }
		}

		public bool IsEnrolled
		{
			get { lock (Store.Sync) return Store.Users.ContainsKey(Key); }
		}

		public bool HasTemplateOnDevice
		{
			get
			{
				if (BioFrame.GetBioFrame().CurrentDevice == null)
					return false;
				lock (Store.Sync)
				{
					List<uint> templates;
					return Store.DeviceTemplates.TryGetValue(Key, out templates) && templates.Count > 0;
				}
			}
		}

		// Creates the record, taking the fingers the sensor holds for this account, or opens it.
		public User Enroll()
		{
			using (Store.Change())
			{
				if (!Store.Users.ContainsKey(Key))
				{
					UserRecord record = new UserRecord();
					record.UserName = UserName;
					record.DomainName = DomainName;
					List<uint> templates;
					if (Store.DeviceTemplates.TryGetValue(Key, out templates))
						record.Fingers.AddRange(templates);
					Store.Put(record);
				}
			}
			return new User(this);
		}

		// A simulated swipe, matched against the first enrolled finger; null when nothing matches.
		public User Verify()
		{
			BioFrame frame = BioFrame.GetBioFrame();
			frame.Swipe("Swipe your finger to verify " + UserName);
			uint finger = 0;
			bool matched = false;
			using (Store.Change())
			{
				UserRecord record;
				if (Store.Users.TryGetValue(Key, out record) && record.Fingers.Count > 0)
				{
					finger = record.Fingers[0];
					matched = true;
					Store.Identified = Key;
				}
			}
			if (!matched)
			{
				frame.Raise("nomatch", "The finger was not recognised", "bad");
				return null;
			}
			frame.Raise("match", "Finger " + finger + " recognised", "good");
			return new User(this);
		}

		public User Verify(string password)
		{
			using (Store.Change())
			{
				if (Store.Find(Key).WindowsPassword != password)
					throw new BioException(Store.WrongPassword, "The Windows password is wrong.");
				Store.Identified = Key;
			}
			return new User(this);
		}

		// Removes the record and the sensor's templates of this account.
		public void Delete()
		{
			using (Store.Change())
				Store.Remove(Key);
		}

		public void Dispose()
		{
		}

		public override bool Equals(object obj)
		{
			UserId other = obj as UserId;
			return other != null && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Key);
		}

		public static bool operator ==(UserId a, UserId b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(UserId a, UserId b)
		{
			return !(a == b);
		}
	}

	// A handle on an enrolled user's record; every call reads the shared record.
	public class User : IDisposable
	{
		readonly UserId _id;

		internal User(UserId id)
		{
			_id = new UserId(id.UserName, id.DomainName);
		}

		UserRecord Record
		{
			get { return Store.Find(_id.Key); }
		}

		public UserId UserIdentity
		{
			get { return new UserId(_id.UserName, _id.DomainName); }
		}

		public void Dispose()
		{
		}

		public string WindowsPassword
		{
			get { lock (Store.Sync) return Record.WindowsPassword; }
			set { using (Store.Change()) Record.WindowsPassword = value ?? ""; }
		}

		public string BackupPassword
		{
			get { lock (Store.Sync) return Record.BackupPassword; }
			set { using (Store.Change()) Record.BackupPassword = value ?? ""; }
		}

		public IntPtr GetPassport()
		{
			lock (Store.Sync)
				return new IntPtr(Record.Passport);
		}

		// The user's backup, read by BioFrame.ImportUser.
		public byte[] Export(string password)
		{
			lock (Store.Sync)
				return Store.Seal(new List<UserRecord> { Record }, password);
		}

		public List<uint> EnrolledFingers
		{
			get { lock (Store.Sync) return new List<uint>(Record.CurrentFingers); }
		}

		public List<uint> EnrolledPBAFingers
		{
			get { lock (Store.Sync) return new List<uint>(Record.CurrentPbaFingers); }
		}

		public event AddFingerFinishedHandler OnAddFingerFinished;

		// Captures the finger with three simulated swipes on a worker thread, adds it as a pending
		// operation, then raises OnAddFingerFinished once (null on success).
		public void AddFingerStart(uint fingerId)
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				Exception error = null;
				try
				{
					BioFrame frame = BioFrame.GetBioFrame();
					if (fingerId > 9)
						throw new BioException(Store.BadFinger, "There is no finger " + fingerId + ".");
					lock (Store.Sync)
						Store.Find(_id.Key);
					for (int i = 1; i <= 3; i++)
						frame.Swipe("Swipe finger " + fingerId + " (" + i + " of 3)");
					lock (Store.Sync)
					{
						UserRecord record = Record;
						record.Begin();
						if (!record.WorkFingers.Contains(fingerId))
							record.WorkFingers.Add(fingerId);
					}
					frame.Raise("enrolled", "Finger " + fingerId + " enrolled", "good");
				}
				catch (Exception ex)
				{
					error = ex;
				}
				AddFingerFinishedHandler handler = OnAddFingerFinished;
				if (handler != null)
					handler(error);
			});
		}

		public void DeleteFinger(uint fingerId)
		{
			lock (Store.Sync)
			{
				UserRecord record = Record;
				record.Begin();
				if (!record.WorkFingers.Remove(fingerId))
					throw new BioException(Store.BadFinger, "Finger " + fingerId + " is not enrolled.");
				record.WorkPbaFingers.Remove(fingerId);
			}
		}

		public void AddPBAFinger(uint fingerId)
		{
			lock (Store.Sync)
			{
				UserRecord record = Record;
				record.Begin();
				if (!record.WorkFingers.Contains(fingerId))
					throw new BioException(Store.BadFinger, "Finger " + fingerId + " is not enrolled.");
				if (!record.WorkPbaFingers.Contains(fingerId))
					record.WorkPbaFingers.Add(fingerId);
			}
		}

		public void DeletePBAFinger(uint fingerId)
		{
			lock (Store.Sync)
			{
				UserRecord record = Record;
				record.Begin();
				if (!record.WorkPbaFingers.Remove(fingerId))
					throw new BioException(Store.BadFinger, "Finger " + fingerId + " is not registered for pre-boot logon.");
			}
		}

		// Commits or rolls back the pending finger operations. Committed fingers go to the
		// sensor's memory too when templates are kept on the device (DeviceBio 1).
		public void FinishEnrollmentOperations(bool commit)
		{
			using (Store.Change())
			{
				UserRecord record = Record;
				if (commit && record.WorkFingers != null)
				{
					record.Fingers = record.WorkFingers;
					record.PbaFingers = record.WorkPbaFingers;
				}
				record.WorkFingers = null;
				record.WorkPbaFingers = null;
				if (commit && Store.DeviceBio == 1)
					Store.DeviceTemplates[record.Key] = new List<uint>(record.Fingers);
			}
		}

		// Finger id to the ApplicationRecords launched by it; the record's own dictionary, which
		// callers change in place: each reading writes the state, so such a change is kept from the
		// next reading on.
		public Dictionary<uint, ArrayList> Applications
		{
			get { using (Store.Change()) return Record.Applications; }
		}

		public List<bool> AssignedPBAPasswords
		{
			get
			{
				lock (Store.Sync)
				{
					UserRecord record = Record;
					List<bool> list = new List<bool>();
					for (int i = 0; i < Store.BiosPasswords.Length; i++)
						list.Add(record.PbaPasswords.ContainsKey(i));
					return list;
				}
			}
		}

		// Assigns the slot's BIOS password to the user; "" takes the assignment back.
		public void AssignPBAPassword(int slot, string pwd)
		{
			using (Store.Change())
			{
				UserRecord record = Record;
				if (string.IsNullOrEmpty(pwd))
				{
					record.PbaPasswords.Remove(slot);
					return;
				}
				if (BioFrame.BiosPassword(slot) != pwd)
					throw new BioException(Store.WrongPassword, "The BIOS password is wrong.");
				record.PbaPasswords[slot] = pwd;
			}
		}

		public List<GenPwd.GeneratedPassword> GeneratedPasswords
		{
			get { lock (Store.Sync) return new List<GenPwd.GeneratedPassword>(Record.GeneratedPasswords); }
		}

		public void DeleteGeneratedPassword(GenPwd.GeneratedPassword password)
		{
			using (Store.Change())
				Record.GeneratedPasswords.Remove(password);
		}

		public List<Token> OtpTokens
		{
			get { lock (Store.Sync) return new List<Token>(Record.OtpTokens); }
		}

		public void DeleteOtpToken(Token token)
		{
			using (Store.Change())
				Record.OtpTokens.Remove(token);
		}

		// The e-wallet as XML: categories of records of items; "" when empty.
		public string EWallet
		{
			get { lock (Store.Sync) return Record.EWallet; }
		}

		public bool IsPersonalSafeInitialized
		{
			get { lock (Store.Sync) return Record.SafeInitialized; }
		}

		public bool IsPersonalSafeUnlocked()
		{
			lock (Store.Sync)
				return Record.SafeUnlocked;
		}

		// Unlocks the safe, creating it on first use.
		public void OpenPersonalSafe()
		{
			using (Store.Change())
			{
				UserRecord record = Record;
				record.SafeInitialized = true;
				record.SafeUnlocked = true;
			}
		}

		public void LockPersonalSafe()
		{
			lock (Store.Sync)
				Record.SafeUnlocked = false;
		}

		public bool IsPersonalSafeOnDesktop
		{
			get { lock (Store.Sync) return Record.SafeOnDesktop; }
			set { using (Store.Change()) Record.SafeOnDesktop = value; }
		}

		public bool IsPersonalSafeInMyComputer
		{
			get { lock (Store.Sync) return Record.SafeInMyComputer; }
			set { using (Store.Change()) Record.SafeInMyComputer = value; }
		}

		public List<MyFileSafeRecord> MyFileSafes
		{
			get { lock (Store.Sync) return new List<MyFileSafeRecord>(Record.FileSafes); }
			set { using (Store.Change()) Record.FileSafes = new List<MyFileSafeRecord>(value); }
		}

		// The stand-in's file safe (*.uea, *.ueaf) starts with its 16-byte GUID, followed by the
		// owner as "DOMAIN\user" in UTF-8. Anything else gives an empty array.
		public byte[] GetFileSafeGuid(string path)
		{
			string ext = Path.GetExtension(path).ToLowerInvariant();
			if ((ext != ".uea" && ext != ".ueaf") || !File.Exists(path))
				return new byte[0];
			byte[] guid = new byte[16];
			using (FileStream stream = File.OpenRead(path))
				return stream.Read(guid, 0, 16) == 16 ? guid : new byte[0];
		}

		public bool IsFileSafeOwned(string path)
		{
			if (GetFileSafeGuid(path).Length == 0)
				return false;
			byte[] data = new byte[528];
			int length;
			using (FileStream stream = File.OpenRead(path))
				length = stream.Read(data, 0, data.Length);
			string owner = Encoding.UTF8.GetString(data, 16, length - 16).Split('\0')[0];
			return string.Equals(owner, _id.Key, StringComparison.OrdinalIgnoreCase);
		}

		// Gives an owned file safe the user's current backup password; false without one.
		public bool UpdateFileSafePassword(string path)
		{
			if (!IsFileSafeOwned(path))
				return false;
			using (Store.Change())
			{
				string backup = Record.BackupPassword;
				if (backup.Length == 0)
					return false;
				Store.FileSafePasswords[new Guid(GetFileSafeGuid(path)).ToString()] = backup;
				return true;
			}
		}
	}
}
