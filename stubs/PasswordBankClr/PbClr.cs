// Stand-in for PbClr and PbClrImpl of the outside PasswordBankClr library, the store of saved
// logons. It keeps one store per user (a working tree for the process and the tree last written,
// which lasts between runs in one file, PasswordBankClr.state, beside QlClr's: in the folder
// CONTROLCENTER_STATE_DIR names, else ControlCenter in the user's local application data), works
// on the real folder tree, exports and imports password-encrypted files and, for a replay, opens
// the web page of a web registration in the default browser; it fills no forms and watches no
// browser or dialog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace PasswordBankClr
{
	/// <summary>
	/// The members the program calls through a PbClr reference.
	/// </summary>
	public interface PbClr
	{
		void SetPassport(IntPtr passport);
		Registration GetRegistration(string guid);
		ValidationResult GetValidRegistrationName(string folderGuid, string oldName, ref string newName);
		void WriteChanges();
		void ModuleEnabledDisabled();
	}

	/// <summary>
	/// Works on the store of the user whose passport (QlClr User.GetPassport(), an opaque key) was
	/// set; IntPtr.Zero, the default, is the store of the user QlClr has identified now. All instances with the same
	/// passport share one store. Folders are named by GUID, the root by "", and indices are positions
	/// in the store's lists. Every tree handed out or taken in is copied, so callers hold detached
	/// snapshots.
	/// </summary>
	public class PbClrImpl : PbClr
	{
		class Store
		{
			public RegistrationFolder Work = new RegistrationFolder();
			public RegistrationFolder Saved = new RegistrationFolder();
		}

		static readonly string StateFile = Path.Combine(QlClr.Store.StateFolder, "PasswordBankClr.state");
		static readonly Dictionary<IntPtr, Store> _stores = Load();
		static readonly object _sync = new object();
		static XmlSerializer _serializer;
		const string Magic = "PBX1";
		const int HeadLength = 4 + 16 + 16, TagLength = 32;

		IntPtr _passport = IntPtr.Zero;

		public void SetPassport(IntPtr passport)
		{
			_passport = passport;
		}

		// Callers hold _sync. IntPtr.Zero is the passport of the user identified now, if any.
		Store Current
		{
			get
			{
				IntPtr passport = _passport;
				QlClr.User identified = passport == IntPtr.Zero ? QlClr.BioFrame.GetBioFrame().CurrentIdentifiedUser : null;
				if (identified != null)
					passport = identified.GetPassport();
				Store s;
				if (!_stores.TryGetValue(passport, out s))
					_stores[passport] = s = new Store();
				return s;
			}
		}

		public RegistrationFolder GetRootFolder()
		{
			lock (_sync)
				return Current.Work.Copy();
		}

		/// <summary>
		/// A copy of the registration with that GUID anywhere in the tree, or null.
		/// </summary>
		public Registration GetRegistration(string guid)
		{
			lock (_sync)
			{
				Registration r = FindRegistration(Current.Work, guid);
				return r == null ? null : r.Copy();
			}
		}

		/// <summary>
		/// Keeps a copy of the working tree as the tree last written, and writes the trees last
		/// written of all stores to the file.
		/// </summary>
		public void WriteChanges()
		{
			lock (_sync)
			{
				Current.Saved = Current.Work.Copy();
				Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
				using (FileStream stream = File.Create(StateFile))
					new BinaryFormatter().Serialize(stream, _stores.ToDictionary(s => s.Key, s => s.Value.Saved));
			}
		}

		/// <summary>
		/// The stores of the file, by passport: the trees last written, and working trees copied from them.
		/// </summary>
		static Dictionary<IntPtr, Store> Load()
		{
			Dictionary<IntPtr, Store> stores = new Dictionary<IntPtr, Store>();
			if (File.Exists(StateFile))
				using (FileStream stream = File.OpenRead(StateFile))
					foreach (KeyValuePair<IntPtr, RegistrationFolder> saved in (Dictionary<IntPtr, RegistrationFolder>)new BinaryFormatter().Deserialize(stream))
						stores[saved.Key] = new Store { Work = saved.Value.Copy(), Saved = saved.Value };
			return stores;
		}

		public void CancelChanges()
		{
			lock (_sync)
				Current.Work = Current.Saved.Copy();
		}

		/// <summary>
		/// The stand-in hooks no browser or dialog, so there is no module to switch on or off.
		/// </summary>
		public void ModuleEnabledDisabled()
		{
		}

		#region Registrations and folders

		/// <summary>
		/// Appends a copy; a registration without GUID gets one, written into reg as well.
		/// </summary>
		public bool AddRegistration(string folderGuid, Registration reg)
		{
			if (String.IsNullOrEmpty(reg.mGuid))
				reg.mGuid = Guid.NewGuid().ToString();
			Registration copy = reg.Copy();
			return Change(folderGuid, false, list => list.Add(copy));
		}

		public bool UpdateRegistration(string folderGuid, uint index, Registration reg)
		{
			Registration copy = reg.Copy();
			return Change(folderGuid, false, list => list[(int)index] = copy, index);
		}

		public bool DeleteRegistration(string folderGuid, uint index)
		{
			return Change(folderGuid, false, list => list.RemoveAt((int)index), index);
		}

		public bool MoveRegistration(string folderGuid, uint oldIndex, uint newIndex)
		{
			return Change(folderGuid, false, list => Move(list, oldIndex, newIndex), oldIndex, newIndex);
		}

		/// <summary>
		/// Appends a new empty folder and returns a copy of it, or null if the parent is unknown.
		/// </summary>
		public RegistrationFolder CreateSubfolder(string parentGuid, string name)
		{
			RegistrationFolder folder = new RegistrationFolder { mName = name, mGuid = Guid.NewGuid().ToString() };
			RegistrationFolder copy = folder.Copy();
			return Change(parentGuid, true, list => list.Add(copy)) ? folder : null;
		}

		/// <summary>
		/// Appends a copy of the folder with its contents; a folder without GUID gets one.
		/// </summary>
		public bool AddSubfolder(string parentGuid, RegistrationFolder folder)
		{
			if (String.IsNullOrEmpty(folder.mGuid))
				folder.mGuid = Guid.NewGuid().ToString();
			RegistrationFolder copy = folder.Copy();
			return Change(parentGuid, true, list => list.Add(copy));
		}

		public bool DeleteSubfolder(string parentGuid, uint index)
		{
			return Change(parentGuid, true, list => list.RemoveAt((int)index), index);
		}

		public bool RenameSubfolder(string parentGuid, uint index, string newName)
		{
			return Change(parentGuid, true, list => ((RegistrationFolder)list[(int)index]).mName = newName, index);
		}

		public bool MoveSubfolder(string parentGuid, uint oldIndex, uint newIndex)
		{
			return Change(parentGuid, true, list => Move(list, oldIndex, newIndex), oldIndex, newIndex);
		}

		/// <summary>
		/// Runs change on the subfolders or registrations of the folder; false, with nothing
		/// changed, when the folder is unknown or an index is outside the list.
		/// </summary>
		bool Change(string folderGuid, bool subfolders, Action<ArrayList> change, params uint[] indices)
		{
			lock (_sync)
			{
				RegistrationFolder folder = FindFolder(Current.Work, folderGuid ?? "");
				if (folder == null)
					return false;
				ArrayList list = subfolders ? folder.mSubfolders : folder.mRegistrations;
				if (indices.Any(i => i >= list.Count))
					return false;
				change(list);
				return true;
			}
		}

		/// <summary>
		/// Remove, then insert: newIndex is a position in the list without the item.
		/// </summary>
		static void Move(ArrayList list, uint oldIndex, uint newIndex)
		{
			object item = list[(int)oldIndex];
			list.RemoveAt((int)oldIndex);
			list.Insert((int)newIndex, item);
		}

		static RegistrationFolder FindFolder(RegistrationFolder folder, string guid)
		{
			if (folder.mGuid == guid)
				return folder;
			foreach (RegistrationFolder f in folder.mSubfolders)
			{
				RegistrationFolder found = FindFolder(f, guid);
				if (found != null)
					return found;
			}
			return null;
		}

		static Registration FindRegistration(RegistrationFolder folder, string guid)
		{
			foreach (Registration r in folder.mRegistrations)
				if (r.mGuid == guid)
					return r;
			foreach (RegistrationFolder f in folder.mSubfolders)
			{
				Registration found = FindRegistration(f, guid);
				if (found != null)
					return found;
			}
			return null;
		}

		#endregion

		#region Names

		public ValidationResult GetValidRegistrationName(string folderGuid, string oldName, ref string newName)
		{
			return Validate(folderGuid, false, oldName, ref newName);
		}

		public ValidationResult GetValidSubfolderName(string parentGuid, string oldName, ref string newName)
		{
			return Validate(parentGuid, true, oldName, ref newName);
		}

		/// <summary>
		/// Checks newName against the registrations or subfolders of the folder, leaving out the
		/// one named oldName, without regard to case. Whatever the answer, newName comes back as an
		/// acceptable name: control characters dropped, a default for an empty name, " (2)", " (3)"...
		/// appended to a name in use.
		/// </summary>
		ValidationResult Validate(string folderGuid, bool subfolders, string oldName, ref string newName)
		{
			List<string> taken = new List<string>();
			lock (_sync)
			{
				RegistrationFolder folder = FindFolder(Current.Work, folderGuid ?? "");
				if (folder != null)
					foreach (object o in subfolders ? folder.mSubfolders : folder.mRegistrations)
						taken.Add(subfolders ? ((RegistrationFolder)o).mName : ((Registration)o).mName);
			}
			taken.Remove(oldName);

			ValidationResult result = ValidationResult.VR_OK;
			string name = newName ?? "";
			if (name.Any(Char.IsControl))
			{
				result = ValidationResult.VR_BAD_CHARS;
				name = new string(name.Where(c => !Char.IsControl(c)).ToArray());
			}
			if (name.Trim().Length == 0)
			{
				if (result == ValidationResult.VR_OK)
					result = ValidationResult.VR_EMPTY_NAME;
				name = subfolders ? "Folder" : "Registration";
			}
			string proposal = name;
			for (int n = 2; taken.Any(t => String.Equals(t, proposal, StringComparison.OrdinalIgnoreCase)); n++)
				proposal = name + " (" + n + ")";
			if (result == ValidationResult.VR_OK && proposal != name)
				result = ValidationResult.VR_ALREADY_EXISTS;
			newName = proposal;
			return result;
		}

		#endregion

		#region Export and import

		static XmlSerializer Serializer
		{
			get
			{
				lock (_sync)
					return _serializer ?? (_serializer = new XmlSerializer(typeof(RegistrationFolder), new Type[] {
						typeof(WebRegistration), typeof(DlgRegistration), typeof(WebField), typeof(DlgField), typeof(WebOptionElement) }));
			}
		}

		/// <summary>
		/// The given tree as XML, encrypted with AES under a key derived from the password:
		/// "PBX1", salt, IV, cipher text, HMAC-SHA256 of all before it. flags: no options are known.
		/// </summary>
		public byte[] ExportRegistrations(RegistrationFolder folder, string password, int flags)
		{
			MemoryStream plain = new MemoryStream();
			Serializer.Serialize(plain, folder);
			byte[] salt = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(salt);
			byte[] macKey;
			using (Aes aes = Aes.Create())
			using (ICryptoTransform encryptor = aes.CreateEncryptor(DeriveKeys(password, salt, out macKey), aes.IV))
			using (HMACSHA256 mac = new HMACSHA256(macKey))
			{
				byte[] cipher = encryptor.TransformFinalBlock(plain.ToArray(), 0, (int)plain.Length);
				byte[] data = Encoding.ASCII.GetBytes(Magic).Concat(salt).Concat(aes.IV).Concat(cipher).ToArray();
				return data.Concat(mac.ComputeHash(data)).ToArray();
			}
		}

		/// <summary>
		/// Reads an export back into a detached tree whose folders (but a root without GUID) and
		/// registrations get fresh GUIDs. Throws on a wrong password or bad data.
		/// </summary>
		public RegistrationFolder ImportRegistrations(byte[] data, string password)
		{
			if (data.Length < HeadLength + TagLength || Encoding.ASCII.GetString(data, 0, 4) != Magic)
				throw new InvalidDataException("pbclr-bad-data");
			byte[] macKey;
			byte[] key = DeriveKeys(password, data.Skip(4).Take(16).ToArray(), out macKey);
			using (HMACSHA256 mac = new HMACSHA256(macKey))
				if (!mac.ComputeHash(data, 0, data.Length - TagLength).SequenceEqual(data.Skip(data.Length - TagLength)))
					throw new CryptographicException("pbclr-bad-password");
			using (Aes aes = Aes.Create())
			using (ICryptoTransform decryptor = aes.CreateDecryptor(key, data.Skip(20).Take(16).ToArray()))
			{
				byte[] plain = decryptor.TransformFinalBlock(data, HeadLength, data.Length - HeadLength - TagLength);
				RegistrationFolder root = (RegistrationFolder)Serializer.Deserialize(new MemoryStream(plain));
				NewGuids(root);
				return root;
			}
		}

		static byte[] DeriveKeys(string password, byte[] salt, out byte[] macKey)
		{
			using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256))
			{
				byte[] key = kdf.GetBytes(32);
				macKey = kdf.GetBytes(32);
				return key;
			}
		}

		static void NewGuids(RegistrationFolder folder)
		{
			if (folder.mGuid.Length > 0)
				folder.mGuid = Guid.NewGuid().ToString();
			foreach (Registration r in folder.mRegistrations)
				r.mGuid = Guid.NewGuid().ToString();
			foreach (RegistrationFolder f in folder.mSubfolders)
				NewGuids(f);
		}

		#endregion

		/// <summary>
		/// Replay: opens the page of a web registration (its frameset, else its frame URL, http or
		/// https only) with the default browser. Fills nothing; false for anything else.
		/// flags: no options are known.
		/// </summary>
		public bool LaunchRegistration(Registration reg, int flags)
		{
			WebRegistration web = reg as WebRegistration;
			Uri uri;
			if (web == null || !Uri.TryCreate(web.mFrameSetUrl.Length > 0 ? web.mFrameSetUrl : web.mFrameUrl, UriKind.Absolute, out uri)
				|| (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
				return false;
			Process.Start(uri.AbsoluteUri);
			return true;
		}
	}
}
