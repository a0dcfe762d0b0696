using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using VistaBridge.UI;
using Microsoft.Win32;
using System.Drawing;
using ControlCenter;
using ControlCenter.EnhancedListBox;
using PasswordBankClr;
using ControlCenter.Controls;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace PasswordBankAsm {
	/// <summary>
	/// PbHelper class provides common initialization and other services for 
	/// PbRegistration and PbFolder classes.
	/// </summary>
	public class PbHelper {

		// Bitmap icon for web registrations.
		public BitmapSource _webRegIcon;

		// Bitmap icon for dialog registrations.
		public BitmapSource _dlgRegIcon;

		// Bitmap resource for folder registration items.
		public BitmapSource _folderIcon;

		// Registration operations that user can poerform on a web registration item.
		// Example: Rename, Clone, Delete, etc.
		public Operations _webRegOps;

		// Registration operations that user can poerform on a dialog registration item.
		// Dialog registration objects support some operations less than web registrations.
		// Example: Rename, Clone, Delete, etc.
		public Operations _dlgRegOps;

		// Operations on a folder item.
		// Example: Rename, Delete, NewFolder, etc.
		public Operations _folderOps;

		// Operations that can be performed when user clicks in an empty area of the password bank.
		// Example: new folder, new password, etc.
		public Operations _emptyAreaOps;

		public Operations _moveToFolderOps;

		public Operations _exportOps;

		//
		// Common operations for registration and folder items used to instantiate
		// Operations objects.
		//
		public EnhancedListBoxOperation _opReplay;
		public EnhancedListBoxOperation _opEdit;
		public EnhancedListBoxOperation _opDelete;
		public EnhancedListBoxOperation _opRename;
		public EnhancedListBoxOperation _opClone;
		public EnhancedListBoxOperation _opNewFolder;
		public EnhancedListBoxOperation _opMoveUp;
		public EnhancedListBoxOperation _opMoveDown;
		public EnhancedListBoxOperation _opMoveToFolderItem;
		public EnhancedListBoxOperation _opExportSelected;
		public EnhancedListBoxOperation _opExportAll;
		public EnhancedListBoxOperation _opImport;
		public EnhancedListBoxMultiOperation _opMoveToFolder;
		public EnhancedListBoxMultiOperation _opExport;

		// Icons that are created during creation of the operations above.
		public BitmapSource _icoReplay;
		public BitmapSource _icoEdit;
		public BitmapSource _icoDelete;

		// Main PwdBnk CLR object.
		public PbClrImpl _pbclr;

		// UI element that receives commands.
		public IInputElement _commandTarget;

		/// <summary>
		/// PbHelper object is created and associated with a PasswordBank object.
		/// </summary>
		/// <param name="owner">This is the PasswordBank object.</param>
		/// <param name="resources">Resource dictionary of the owner.</param>
		public PbHelper(IInputElement owner, ResourceDictionary resources) {
			_pbclr = new PbClrImpl();
			_commandTarget = owner;

			_webRegIcon = new BitmapImage(
				new Uri(Skin.GetSkinPath() + "/Web.ico"));
			_dlgRegIcon = new BitmapImage(
				new Uri(Skin.GetSkinPath() + "/Dialog.ico"));

			_folderIcon = StockIcons.Folder;

			//
			// Load the operation objects from resource dictionary of the owner.
			//

			// Common
			_opReplay = (EnhancedListBoxOperation) resources["OperationReplay"];
			_opEdit = (EnhancedListBoxOperation) resources["OperationEdit"];
			_opDelete = (EnhancedListBoxOperation) resources["OperationDelete"];
			_opRename = (EnhancedListBoxOperation) resources["OperationRename"];
			_opClone = (EnhancedListBoxOperation) resources["OperationClone"];
			_opNewFolder = (EnhancedListBoxOperation) resources["OperationNewFolder"];
			_opMoveUp = (EnhancedListBoxOperation) resources["OperationMoveUp"];
			_opMoveDown = (EnhancedListBoxOperation) resources["OperationMoveDown"];
			_opMoveToFolder = (EnhancedListBoxMultiOperation) resources["OperationMoveToFolder"];
			_opMoveToFolderItem = (EnhancedListBoxOperation) resources["OperationMoveToFolderItem"];
			_opExport = (EnhancedListBoxMultiOperation) resources["OperationExport"];
			_opExportAll = (EnhancedListBoxOperation) resources["OperationExportAll"];
			_opExportSelected = (EnhancedListBoxOperation) resources["OperationExportSelected"];
			_opImport = (EnhancedListBoxOperation) resources["OperationImport"];

			//
			// Compose the operations for the individual item types.
			//

			// Multi-opearions sub-op lists must be initialized first.
			_moveToFolderOps = new Operations(_commandTarget);
			(_opMoveToFolder).SubOperations = _moveToFolderOps;

			_exportOps = new Operations(_commandTarget);
			_opExport.SubOperations = _exportOps;
			_exportOps.Add(_opExportAll);
			_exportOps.Add(_opExportSelected);


			_icoReplay = _opReplay.Icon;
			_icoEdit = _opEdit.Icon; 
			_icoDelete = _opDelete.Icon;

			var mainItems = new List<EnhancedListBoxOperation>() { 
				_opEdit, _opRename, _opDelete, _opClone, 
			};

			// Each list builds its own OperationSeparator instance, while the operation objects
			// themselves are shared across lists.
			var exportItems = new List<EnhancedListBoxOperation>() {
					new OperationSeparator(), _opExport, _opImport
			};

			var commonItems = new List<EnhancedListBoxOperation>() {
				new OperationSeparator(), _opNewFolder, _opMoveUp, _opMoveDown, _opMoveToFolder
			};

			// Web registrations get Replay plus a separator ahead of the shared items. Dialog
			// registrations get the same list without Replay.
			var webRegItems = new List<EnhancedListBoxOperation>();
			webRegItems.Add(_opReplay);
			webRegItems.Add(new OperationSeparator());
			webRegItems.AddRange(mainItems);
			webRegItems.AddRange(commonItems);
			webRegItems.AddRange(exportItems);

			_webRegOps = new Operations(_commandTarget, webRegItems);

			var dlgRegItems = new List<EnhancedListBoxOperation>();
			dlgRegItems.AddRange(mainItems);
			dlgRegItems.AddRange(commonItems);
			dlgRegItems.AddRange(exportItems);

			_dlgRegOps = new Operations(_commandTarget, dlgRegItems);

			var folderItems = new List<EnhancedListBoxOperation>() { 
				_opRename, _opDelete, _opClone,
			};

			folderItems.AddRange(commonItems);
			// Folders share the common list but cannot be moved into another folder, so
			// MoveToFolder is removed after the AddRange.
			folderItems.Remove(_opMoveToFolder);
			folderItems.AddRange(exportItems);

			_folderOps = new Operations(_commandTarget, folderItems);

			var rootAreaItems = new List<EnhancedListBoxOperation>() { 
				_opNewFolder
			};
			rootAreaItems.AddRange(exportItems);
			_emptyAreaOps = new Operations(_commandTarget, rootAreaItems);
		}

		/// <summary>
		/// Helper function that finds an index of a registration in a folder. This is
		/// a very time consuming operation.
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="registration"></param>
		/// <returns>Registration index.</returns>
		public uint GetRegistrationIndex(
				RegistrationFolder folder, Registration registration) {
			// This scan matches by GUID, not by reference, and throws when the GUID is absent from
			// this folder's own registrations. Subfolders are not searched.
			uint idx = 0;
			foreach (Registration r in folder.mRegistrations) {
				if (r.mGuid == registration.mGuid) {
					return idx;
				}
				++idx;
			}
			throw new Exception("reg-not-found");
		}

		/// <summary>
		/// Helper function to get a registration icon.
		/// </summary>
		/// <param name="registration"></param>
		/// <returns></returns>
		public BitmapSource GetRegIcon(Registration registration) {
			// A stored icon is decoded from its bytes on every call. Only when no bytes are stored
			// does the shared type icon get returned.
			if (registration.mIcon != null) {
				BitmapImage bi = new BitmapImage();
				bi.BeginInit();
				bi.StreamSource = new MemoryStream(registration.mIcon);
				bi.EndInit();
				return bi;
			} else {
				if (registration.mType == RegType.RT_WEBREGISTRATION) {
					return _webRegIcon;
				} else if (registration.mType == RegType.RT_DIALOGREGISTRATION) {
					return _dlgRegIcon;
				} else {
					throw new ArgumentException("inv-reg-tpe");
				}
			}
		}

		/// <summary>
		/// Helper function to get operations for Web and Dialog registrations.
		/// </summary>
		/// <param name="type"></param>
		/// <returns>Operations object.</returns>
		public Operations GetRegOperations(RegType type) {
			if (type == RegType.RT_WEBREGISTRATION) {
				return _webRegOps;
			} else if (type == RegType.RT_DIALOGREGISTRATION) {
				return _dlgRegOps;
			} else {
				throw new ArgumentException("inv-reg-tpe");
			}
		}

		/// <summary>
		/// Returns true only for VR_OK or when the user answers Yes to the proposed name. Cancel
		/// sets RevertChange and No sets CancelChange on the edit box, when there is one.
		/// </summary>
		public static bool ProcessValidationResult(
			ValidationResult result, InPlaceEditBox ipe, string typedName, string newName) {
			if (result == ValidationResult.VR_OK) {
				return true;
			}
			string msg = InfraTools.GetString("PbValidationFailed") + " ";
			switch (result) {
			  case ValidationResult.VR_EMPTY_NAME: 
					msg = msg + InfraTools.GetString("PbVfEmptyName");
					break;
				case ValidationResult.VR_ALREADY_EXISTS: 
					// Quotes the name the user tried to use, not the proposed replacement.
					msg = msg + string.Format(InfraTools.GetString("PbVfAlreadyExists"), typedName);
					break;
				case ValidationResult.VR_BAD_CHARS:
					msg = msg + InfraTools.GetString("PbVfBadChars");
					break;
			}

			// newName here is the proposal from validation. Accepting applies it instead of the
			// typed text.
			msg += "\r\n" + string.Format(InfraTools.GetString("PbVfAcceptProposed"), newName);

			MessageBoxResult box = MessageBox.Show(msg, InfraTools.GetString("Caption"),
				MessageBoxButton.YesNoCancel, MessageBoxImage.Hand);
			if (ipe != null) {
				if (box == MessageBoxResult.Cancel) {
					// Revert changes;
					ipe.RevertChange = true;
				} else if (box == MessageBoxResult.No) {
					ipe.CancelChange = true;
				}
			}

			return (box == MessageBoxResult.Yes);
		}

		/// <summary>
		/// Helper function to clone a web registration object.
		/// </summary>
		/// <param name="reg">Registration to clone.</param>
		/// <param name="setIsTemplateFlag">Boolean flag that indicates whether 
		/// the registration template flag should be set on the new registration.</param>
		/// <returns>New cloned registration.</returns>
		public static WebRegistration CloneWebRegistration(WebRegistration reg, bool setIsTemplateFlag) {
			WebRegistration clonedReg = new WebRegistration();
			CloneCommonRegistration(reg, clonedReg);

			if (reg.mFields != null) {
				clonedReg.mFields = new ArrayList(reg.mFields.Capacity);
				foreach (WebField f in reg.mFields) {
					WebField clonedf = new WebField();
					CloneCommonRegistrationField(f, clonedf);
					// Assumes mOptions is never null on a web field. Only mFields is null-checked.
					clonedf.mOptions = new ArrayList(f.mOptions.Capacity);
					foreach (WebOptionElement we in f.mOptions) {
						WebOptionElement copyWe = new WebOptionElement();
						copyWe.mName = we.mName;
						copyWe.mSelected = we.mSelected;
						copyWe.mText = we.mText;
						clonedf.mOptions.Add(copyWe);
					}
					clonedReg.mFields.Add(clonedf);
				}
			} else {
				clonedReg.mFields = new ArrayList();
			}

			if (setIsTemplateFlag) {
				clonedReg.mFlags |= RegFlags.IS_TEMPLATE;
			}

			clonedReg.mBrowser = reg.mBrowser;
			clonedReg.mFormName = reg.mFormName;
			clonedReg.mFrameNumber = reg.mFrameNumber;
			clonedReg.mFrameSetUrl = reg.mFrameSetUrl;
			clonedReg.mFrameUrl = reg.mFrameUrl;
			clonedReg.mUrl = reg.mUrl;
			return clonedReg;
		}

		/// <summary>
		/// Helper function to clone a dialog object.
		/// </summary>
		/// <param name="reg">Registration to clone.</param>
		/// <returns>New cloned registration.</returns>
		public static DlgRegistration CloneDlgRegistration(DlgRegistration reg) {
			DlgRegistration clonedReg = new DlgRegistration();
			CloneCommonRegistration(reg, clonedReg);

			if (reg.mFields != null) {
				clonedReg.mFields = new ArrayList(reg.mFields.Capacity);
				foreach (DlgField f in reg.mFields) {
					DlgField clonedf = new DlgField();
					CloneCommonRegistrationField(f, clonedf);
					clonedf.mDlgCode = f.mDlgCode;
					clonedf.mRect = f.mRect;
					// The ArrayList copy constructor copies the entries into a new list, so the
					// two registrations do not share one list.
					clonedf.mSelectedItems = new ArrayList(f.mSelectedItems);
					clonedReg.mFields.Add(clonedf);
				}
			} else {
				clonedReg.mFields = new ArrayList();
			}

			clonedReg.mCaption = reg.mCaption;
			clonedReg.mExStyle = reg.mExStyle;
			clonedReg.mHeight = reg.mHeight;
			clonedReg.mStyle = reg.mStyle;
			clonedReg.mWidth = reg.mWidth;
			return clonedReg;
		}

		private static void CloneCommonRegistration(Registration src, Registration dst) {
			dst.mAutoSubmit = src.mAutoSubmit;
			dst.mClass = src.mClass;
			dst.mFlags = src.mFlags;
			// Every clone gets a fresh GUID, because GUIDs identify registrations in lookups and
			// XML.
			dst.mGuid = Guid.NewGuid().ToString();
			// The icon bytes are copied so that a later icon refresh on one registration does not
			// alter the other.
			dst.mIcon = src.mIcon == null ? null : (byte[]) src.mIcon.Clone();
			dst.mIsLaunchable = src.mIsLaunchable;
			dst.mIsVisible = src.mIsVisible;
			dst.mName = src.mName;
			dst.mSubmitElementId = src.mSubmitElementId;
			dst.mSubmitX = src.mSubmitX;
			dst.mSubmitY = src.mSubmitY;
			dst.mType = src.mType;
		}

		private static void CloneCommonRegistrationField(RegistrationField src, RegistrationField dst) {
			dst.mChecked = src.mChecked;
			dst.mCustomFieldId = src.mCustomFieldId;
			dst.mFieldName = src.mFieldName;
			dst.mFieldText = src.mFieldText;
			dst.mFieldType = src.mFieldType;
			dst.mFillType = src.mFillType;
		}

		public void ShowLimitMessage() {
			// Assumes the command target is a PasswordBank whose DataContext is a DataSource. Any
			// other owner makes these casts throw.
			MessageBox.Show(string.Format(
				InfraTools.GetString("PbLimitMessage"),
				((DataSource) ((PasswordBank) _commandTarget).DataContext).ApplicationName),
				InfraTools.GetString("DefaultCaption"), MessageBoxButton.OK, 
				MessageBoxImage.Exclamation);
		}

		/// <summary>
		/// Finds a registration with a particular guid. Searches the passed
		/// root folder and all its subfolders.
		/// </summary>
		/// <param name="root"></param>
		/// <param name="guid"></param>
		/// <returns></returns>
		public static Registration FindPbClrRegistration(RegistrationFolder root, string guid) {
			// The search covers this folder's registrations before descending depth-first into
			// subfolders. Null means the GUID occurs nowhere under root.
			foreach (Registration r in root.mRegistrations) {
				if (r.mGuid == guid) {
					return r;
				}
			}
			foreach (RegistrationFolder subFolder in root.mSubfolders) {
				Registration r = FindPbClrRegistration(subFolder, guid);
				if (r != null) {
					return r;
				}
			}
			return null;
		}

		/// <summary>
		/// ADMX policy for maximum Web registrations allowed per user.
		/// </summary>
		/// <returns></returns>
		public static int GetMaxWebRegs() {
				// The default is 3 when the policy is not set.
				return InfraTools.GetPolicy<int>("MaxWebRegs", 3);
		}

		/// <summary>
		/// ADMX policy for maximum Dialog registrations allowed per user.
		/// </summary>
		/// <returns></returns>
		public static int GetMaxDlgRegs() {
				// The default is 0 when the policy is not set.
				return InfraTools.GetPolicy<int>("MaxDlgRegs", 0);
		}
	}

	/// <summary>
	/// PbRegistration represents a UI item that reresents a registration.
	/// </summary>
	public class PbRegistration : Item, IPbItem {
		private Registration _pbclrRegistration;

		private PbHelper _pbHelper;

		internal PbItems _masterCollection;

		public PbRegistration(
			PbHelper pbHelper, PbItems masterCollection,
			Registration registration, PbFolder parent, int level)
		: base(
				pbHelper.GetRegIcon(registration), 
				registration.mName, null,
				pbHelper.GetRegOperations(registration.mType), parent, level) {
			_pbHelper = pbHelper;
			_masterCollection = masterCollection;
			_pbclrRegistration = registration;
		}

		/// <summary>
		/// Accessor for the PWDBNK CLR registration.
		/// </summary>
		public Registration PbClrRegistration {
			get { return _pbclrRegistration; }
			set { _pbclrRegistration = value; }
		}

		/// <summary>
		/// Accessor for the guid of the parent PWDBNK CLR registration folder.
		/// </summary>
		public string ParentGuid {
			get {
				// Assumes the parent is always a PbFolder. Items without a parent throw here.
				return ((PbFolder) Parent).PbClrFolder.mGuid;
			}
		}

		/// <summary>
		/// Accesssor for the parent folder index.
		/// </summary>
		public uint ParentIndex {
			get {
				return ((PbFolder) Parent).GetPbClrRegistrationIndex(_pbclrRegistration);
			}
		}

		/// <summary>
		/// Deletes the PWDBNK CLR registration and then the UI item.
		/// </summary>
		public void Delete() {
			// The store delete is done first and the UI item is removed only on success.
			// ParentIndex must be read before the UI removal, because it searches the parent
			// folder.
			if (! _pbHelper._pbclr.DeleteRegistration(ParentGuid, ParentIndex)) {
				throw new Exception("pbclr-del-reg");
			}
			((PbFolder) Parent).DeleteRegistration(this);
		}

		/// <summary>
		/// Commits the changes made to this PWDBNK CLR set.
		/// </summary>
		/// <param name="registration"></param>
		public void Update(Registration registration) {
			// The UI name and icon are refreshed only after the store accepts the update.
			if (! _pbHelper._pbclr.UpdateRegistration(ParentGuid, ParentIndex, registration)) {
				throw new Exception("pbclr-upd-reg");
			}
			Name = registration.mName; // Update UI.
			Icon = _pbHelper.GetRegIcon(registration);
		}

		/// <summary>
		/// Checks for invalid names, empty names, etc. and if verification 
		/// succeeds sets the new name. Commits the changes if successfull.
		/// </summary>
		public bool Rename(string newName, InPlaceEditBox ipe) {
			// GetValidRegistrationName may rewrite newName through ref into a proposed name. That
			// proposed name is the one shown to the user and applied on Yes.
			string typedName = newName;
			ValidationResult result =
				_pbHelper._pbclr.GetValidRegistrationName(ParentGuid, 
				PbClrRegistration.mName, ref newName);
			if (! PbHelper.ProcessValidationResult(result, ipe, typedName, newName)) {
				return false;
			}
			PbClrRegistration.mName = newName; // Set new name
			Update(PbClrRegistration); // And apply change.
			// ipe is dereferenced here even though ProcessValidationResult accepts null. Reaching
			// this line with a null ipe throws after the rename is already committed.
			ipe.Text = newName; 
			return true;
		}


		/// <summary>
		/// Clones the registration.
		/// </summary>
		/// <param name="pwdPank">PasswordBank object.</param>
		/// <param name="targetFolder">Folder that receives the clone.</param>
		/// <returns>True if the Clone was successful.</returns>
		public bool Clone(PasswordBank pwdPank, PbFolder targetFolder) {
			Registration newReg;
			bool isWeb = (PbClrRegistration is WebRegistration);
			// Only the limit for the type being cloned is tested: a dialog clone tests the dialog
			// limit.
			if (! pwdPank.Registrations.TestLimits(/*forWebRegs*/ isWeb, /*shouldBeOver*/ false)) {
				_pbHelper.ShowLimitMessage();
				return false;
			}
			if (isWeb) {
				newReg = PbHelper.CloneWebRegistration(
					(WebRegistration) PbClrRegistration, false);
			} else {
				newReg = PbHelper.CloneDlgRegistration(
					(DlgRegistration) PbClrRegistration);
			}
			PbRegistration copiedRegistration =
				new PbRegistration(_pbHelper, _masterCollection, newReg, targetFolder, targetFolder.Level + 1);
			targetFolder.AddRegistration(copiedRegistration);
			return true;
		}

		public bool Clone(PasswordBank pwdPank) {
			return Clone(pwdPank, (PbFolder) Parent);
		}

		public void RefreshFavIcon() {
			if (PbClrRegistration.mType != RegType.RT_WEBREGISTRATION) {
				return;
			}
			// An icon that is already stored is refreshed only when PasswordBank says refreshes
			// are due. A registration without an icon is always fetched.
			if (PbClrRegistration.mIcon != null && ! PasswordBank.ShouldRefreshFavIcons()) {
				return;
			}

			var bw = new BackgroundWorker();
			bw.WorkerReportsProgress = true;
			bw.DoWork += new DoWorkEventHandler((sender, e) => {
				BitmapImage newIcon =
					InfraTools.GetFavIcon(((WebRegistration) PbClrRegistration).mFrameUrl);
				if (newIcon == null) {
					// Abort, no favicon for this url.
					return;
				}
				PngBitmapEncoder enc = new PngBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(newIcon));
				MemoryStream ms = new MemoryStream();
				enc.Save(ms);
				byte[] newIconBytes = ms.ToArray();

				// Compare to current icon by size. Only update the icon
				// if it is a reasonably smaller icon then the current one.
				if (PbClrRegistration.mIcon != null && 
					PbClrRegistration.mIcon.Length > 
					Math.Max(4096, newIconBytes.Length * 2)) {
						return; // Abort
				}
				// The refresh timestamp is written only when an icon is actually replaced. Early
				// returns for a missing favicon or a smaller current icon leave it untouched.
				InfraTools.SetLocalPolicy<long>(Constants.Policies.PbLastFavIconsRefresh,
					DateTime.Now.ToBinary());
				PbClrRegistration.mIcon = newIconBytes;
				// Passing this as UserState lets the ProgressChanged handler, which runs on the
				// thread that started the worker, update the UI item and write to the store.
				bw.ReportProgress(50, this);
			});
			bw.ProgressChanged += new ProgressChangedEventHandler((sender, e) => {
				// Failures of Update or WriteChanges are swallowed, so a failed icon refresh never
				// surfaces to the user.
				try {
					PbRegistration pbr = (PbRegistration) e.UserState;
					pbr.Update(pbr.PbClrRegistration);
					_pbHelper._pbclr.WriteChanges();

				} catch (Exception) {
				}
			});
			bw.RunWorkerAsync();
			// The sleep blocks the calling thread for 100 ms after starting the worker. The
			// worker's own work continues after that, and Update and WriteChanges run later
			// through ProgressChanged.
			Thread.Sleep(100); // Give it a moment to write the icon. Hacky but effective.
		}

		/// <summary>
		/// Moves the UI item and commits the change to PWDBNK CLR.
		/// </summary>
		/// <param name="up">True to move up, false to move down.</param>
		public void Move(bool up) {
			// ParentIndex is a linear search. Moving up from index 0 yields -1, which the uint
			// cast below turns into uint.MaxValue.
			Move((int) ParentIndex + (up ? -1 : 1));
		}

		/// <summary>
		/// Moves the UI item and commits the change to PWDBNK CLR.
		/// </summary>
		/// <param name="newIndex">Destination index.</param>
		public void Move(int newIndex) {
			// The store is changed first. The UI list is reordered only if the store reports
			// success, so the two do not diverge on failure.
			if (! _pbHelper._pbclr.MoveRegistration(ParentGuid, 
				ParentIndex, (uint) newIndex)) {
				throw new Exception("pbclr-mov-reg");
			}
			((PbFolder) Parent).MoveRegistration(newIndex, this);
		}

		public int GetIndex() {
			return _masterCollection.IndexOf(this);
		}

		/// <summary>
		/// Moves the UI element and commits the change to PWDBNK CLR.
		/// </summary>
		/// <param name="folder">Destination folder.</param>
		public void MoveToFolder(PbFolder folder) {
			// The store removal and the UI removal happen before the item is added to the
			// destination. If Delete throws, the item stays where it was.
			Delete();
			folder.AddRegistration(this);
		}

		// IPbItem methods follow:

		protected override string GetXmlTagName() {
			return "Registration";
		}

		protected override Dictionary<String, String> GetXmlAttributes() {
			Dictionary<String, String> attributes = base.GetXmlAttributes();
			attributes.Add("GUID", PbClrRegistration.mGuid);
			attributes.Add("Class", PbClrRegistration.mClass);
			attributes.Add("AutoSubmit", PbClrRegistration.mAutoSubmit.ToString());
			attributes.Add("IsLaunchable", PbClrRegistration.mIsLaunchable.ToString());
			attributes.Add("IsInBiomenu", PbClrRegistration.mIsVisible.ToString());
			attributes.Add("Flags", PbClrRegistration.mFlags.ToString());
			attributes.Add("SubmitElementId", PbClrRegistration.mSubmitElementId);
			attributes.Add("SubmitX", PbClrRegistration.mSubmitX.ToString());
			attributes.Add("SubmitY", PbClrRegistration.mSubmitY.ToString());
			return attributes;
		}

		protected override List<XmlElement> GetXmlSubelements(XmlDocument doc) {
			List<XmlElement> result = base.GetXmlSubelements(doc);

			if (PbClrRegistration is WebRegistration) {
				// Add web registration subelements.
				XmlElement el = doc.CreateElement("WebRegistrationData");
				WebRegistration wr = (WebRegistration) PbClrRegistration;
				el.SetAttribute("FormName", wr.mFormName);
				el.SetAttribute("FrameURL", wr.mFrameUrl);
				el.SetAttribute("FrameSetURL", wr.mFrameSetUrl);
				el.SetAttribute("FrameNumber", wr.mFrameNumber.ToString());
				el.SetAttribute("FrameUsage", wr.mUrl.ToString());
				el.SetAttribute("Browser", wr.mBrowser);
				// The icon is stored as Base64 only when present, so a registration with no icon
				// has no Icon attribute.
				if (wr.mIcon != null) {
					el.SetAttribute("Icon", Convert.ToBase64String(wr.mIcon));
				}
				result.Add(el);

			} else {
				// Add dialog registration subelements.
				XmlElement el = doc.CreateElement("DialogRegistrationData");
				DlgRegistration dr = (DlgRegistration) PbClrRegistration;
				el.SetAttribute("Caption", dr.mCaption);
				el.SetAttribute("Style", dr.mStyle.ToString());
				el.SetAttribute("StyleEx", dr.mExStyle.ToString());
				el.SetAttribute("Width", dr.mWidth.ToString());
				el.SetAttribute("Height", dr.mHeight.ToString());
				result.Add(el);
			}

			//
			// Add fields.
			//
			XmlElement elFields = doc.CreateElement("Fields");
			foreach (RegistrationField rf in PbClrRegistration.mFields) {
				XmlElement elField = doc.CreateElement("Field");
				elField.SetAttribute("Name", rf.mFieldName);
				elField.SetAttribute("Text", rf.mFieldText);
				elField.SetAttribute("Checked", rf.mChecked.ToString());
				elField.SetAttribute("FieldType", rf.mFieldType.ToString());
				// The custom field id is written as an unsigned number through the uint cast.
				elField.SetAttribute("CustomFieldId", ((uint) rf.mCustomFieldId).ToString());
				elField.SetAttribute("FillType", rf.mFillType.ToString());
				
				if (rf is WebField) {
					XmlElement elWebData = doc.CreateElement("WebFieldData");
					WebField wf = (WebField) rf;
					XmlElement elOptions = doc.CreateElement("Options");
					foreach (WebOptionElement opt in wf.mOptions) {
						XmlElement elOption = doc.CreateElement("Option");
						elOption.SetAttribute("Name", opt.mName);
						elOption.SetAttribute("Text", opt.mText);
						elOption.SetAttribute("IsSelected", opt.mSelected.ToString());
						elOptions.AppendChild(elOption);
					}
					// Empty option lists produce no Options element. WebFieldData is always
					// written, even when empty.
					if (wf.mOptions.Count > 0) {
						elWebData.AppendChild(elOptions);
					}
					elField.AppendChild(elWebData);

				} else {
					XmlElement elDialogData = doc.CreateElement("DialogFieldData");
					DlgField df = (DlgField) rf;
					elDialogData.SetAttribute("DlgCode", df.mDlgCode.ToString());
					XmlElement elRect = doc.CreateElement("Rect");
					Rectangle rect = df.mRect;
					elRect.SetAttribute("Left", rect.Left.ToString());
					elRect.SetAttribute("Top", rect.Top.ToString());
					elRect.SetAttribute("Width", rect.Width.ToString());
					elRect.SetAttribute("Height", rect.Height.ToString());
					elDialogData.AppendChild(elRect);
					XmlElement elSelected = doc.CreateElement("SelectedItems");
					foreach (uint selection in df.mSelectedItems) {
						XmlElement elSelection = doc.CreateElement("SelectedItem");
						elSelection.SetAttribute("Index", selection.ToString());
						elSelected.AppendChild(elSelection);
					}
					// SelectedItems is written only when the list is non-empty, as Options is.
					if (df.mSelectedItems.Count > 0) {
						elDialogData.AppendChild(elSelected);
					}
					elField.AppendChild(elDialogData);
				}
				elFields.AppendChild(elField);
			}
			// Fields is written even when empty: the import requires it.
			result.Add(elFields);

			return result;
		}

		/// <summary>
		/// Resets the image for the pbr.
		/// </summary>
		public void ClearIcon() {
			// Clearing the icon makes the Update below fall back to the type icon from GetRegIcon.
			Icon = null;
			PbClrRegistration.mIcon = null;
			Update(PbClrRegistration);
		}
	}
}
