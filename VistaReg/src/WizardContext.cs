/*
 * Drives a multi-page wizard that finishes a single password-store registration, looked up by id,
 * as shared state for every page. The constructor loads the registration and builds a DataSource
 * over five page assemblies. It then tries to pair the registration's fields with the user's
 * generated passwords and OTP tokens, creates the first page at once and queues the other pages.
 * Pages read and bind to the detection results through property-change notifications. CancelDlg or
 * FinishDlg ends the flow: one deletes the registration, the other files it into a folder,
 * persists the store and closes the window.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PasswordBankClr;
using QlClr;
using ControlCenter;
using QlClr.Otp;
namespace VistaReg
{
    /// <summary>
    /// Holds the wizard's shared state and raises PropertyChanged so page bindings follow each
    /// detection or flag change.
    /// </summary>
    public class WizardContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Store wrapper that every registration and folder call goes through; it stays null only
        /// if its own construction throws.
        /// </summary>
        public PbClrImpl _pbclr = null;
        /// <summary>
        /// Registration being edited; when it is null the constructor stops early and leaves _ds
        /// and every page null.
        /// </summary>
        public Registration _registration = null;
        public DataSource _ds = null;

        /// <summary>
        /// Only _page1 exists when the constructor returns; the other pages are filled in later by
        /// a queued Background-priority callback.
        /// </summary>
        public Page1 _page1 = null;
        public Page2a _page2a = null;
        public Page2 _page2 = null;
        public Page3 _page3 = null;
        public Page4 _page4 = null;
        public Page5 _page5 = null;
        public Page5a _page5a = null;
        public Page6 _page6 = null;
        public Page7 _page7 = null;

        /// <summary>
        /// Set to null after cancel or finish so that a second call to either becomes a no-op.
        /// </summary>
        private MainWindow _dlgWindow;

        /// <summary>
        /// Password field paired with generated passwords by AutoDetectSpg, or null when no pairing
        /// was made.
        /// </summary>
        private RegistrationField _detectedSpgField = null;
        private RegistrationField _detectedOtpField = null;
        private RegistrationField _detectedOtpNameField = null;


        /// <summary>
        /// List of generated passwords offered for the detected field; AutoDetectSpg assigns it
        /// even when detection fails.
        /// </summary>
        private PasswordsData _spgPasswords = null;
        private TokenInfoData _otpTokens = null;


        public WizardContext(MainWindow dlgWindow, string registrationId)
        {
            _dlgWindow = dlgWindow;

            // A failure while loading is shown to the user rather than thrown, and the null check
            // below ends construction.
            try
            {
                _pbclr = new PbClrImpl();
                _registration = _pbclr.GetRegistration(registrationId);
            }
            catch (Exception e)
            {
                InfraTools.ShowError(dlgWindow, e);
            }

            if (_registration == null)
            {
                return;
            }
            
            // Page sources: the executing assembly plus four named assembly types, none of them
            // preloaded, because the filter uses PreloadType.None.
            List<ControlCenter.PageCache.AssemblySource> pasConfig = new List<ControlCenter.PageCache.AssemblySource>(5);
            ControlCenter.PageCache.AssemblySource.PageFilter pasFilter = new ControlCenter.PageCache.AssemblySource.PageFilter(ControlCenter.PageCache.AssemblySource.PageFilter.PreloadType.None);

            pasConfig.Add(new ControlCenter.PageCache.AssemblySource(System.Reflection.Assembly.GetExecutingAssembly(), pasFilter));
            pasConfig.Add(new ControlCenter.PageCache.AssemblySource(ControlCenter.PageCache.AssemblyInfo.AssemblyType.PbsLite, pasFilter));
            pasConfig.Add(new ControlCenter.PageCache.AssemblySource(ControlCenter.PageCache.AssemblyInfo.AssemblyType.Spg, pasFilter));
            pasConfig.Add(new ControlCenter.PageCache.AssemblySource(ControlCenter.PageCache.AssemblyInfo.AssemblyType.Otp, pasFilter));
            pasConfig.Add(new ControlCenter.PageCache.AssemblySource(ControlCenter.PageCache.AssemblyInfo.AssemblyType.BasicEWallet, pasFilter));

            _ds = new DataSource("pbregv", pasConfig);

            // The identified user must be set before the AutoDetect calls, because they read its
            // generated passwords and OTP tokens.
            BioFrame bioFrame = BioFrame.GetBioFrame();
            _ds.IdentifiedUser = bioFrame.CurrentIdentifiedUser;

            AutoDetectSpg();
            AutoDetectOtp();
            AutoDetectEWallet();

            // Page1 is built at once so the window has a first page; the rest are built after
            // pending dispatcher work.
            _page1 = new Page1(this);

            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate(object o)
            {
                _page2 = new Page2(this);
                // Page2a is created only when detection found something, so it stays null
                // otherwise and must be null-checked.
                if (IsSmartFeatureDetected)
                {
                    _page2a = new Page2a(this);
                }
                _page3 = new Page3(this);
                _page4 = new Page4(this);
                _page5 = new Page5(this);
                _page5a = new Page5a(this);
                _page6 = new Page6(this);
                _page7 = new Page7(this);
                return null;
            } ), null);
        }

        #region INotifyPropertyChanged Members

        ///
        /// Occurs when the value of a property has changed.
        ///
        public event PropertyChangedEventHandler PropertyChanged;

        ///
        /// Called when the value of a property has changed.
        ///
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        /// <summary>
        /// True once any detection result is present; setters of the detected fields raise its
        /// change notification too.
        /// </summary>
        public bool IsSmartFeatureDetected
        {
            get { return (DetectedSpgField != null ||
                            DetectedOtpField != null ||
                            DetectedEWalletFields.Count > 0 ||
                            DetectedVariableFields.Count > 0); }
        }

        public RegistrationField DetectedSpgField
        {
            get { return _detectedSpgField;  }
            set 
            {
                _detectedSpgField = value;

                OnPropertyChanged("DetectedSpgField");
                OnPropertyChanged("IsSmartFeatureDetected");
            }
        }

        public PasswordsData SpgPasswords
        {
            get { return _spgPasswords;  }
            set 
            {
                _spgPasswords = value;
                OnPropertyChanged("SpgPasswords");
            }
        }

        public RegistrationField DetectedOtpField
        {
            get { return _detectedOtpField; }
            set 
            {
                _detectedOtpField = value;

                OnPropertyChanged("DetectedOtpField");
                OnPropertyChanged("IsSmartFeatureDetected");
            }
        }

        public TokenInfoData OtpTokens
        {
            get { return _otpTokens; }
            set
            {
                _otpTokens = value;
                OnPropertyChanged("OtpTokens");
            }
        }

        public RegistrationField DetectedOtpNameField
        {
            get { return _detectedOtpNameField; }
            set
            {
                _detectedOtpNameField = value;

                OnPropertyChanged("DetectedOtpNameField");
                OnPropertyChanged("IsSmartFeatureDetected");
            }
        }

        public List<RegistrationField> DetectedEWalletFields
        {
            get { return new List<RegistrationField>(); }
        }

        public List<RegistrationField> DetectedVariableFields
        {
            get { return new List<RegistrationField>(); }
        }

        /// <summary>
        /// Reads and writes the NO_PWDVALUE bit of the registration's flags, leaving the other bits
        /// alone.
        /// </summary>
        public bool HasNoPwdFields
        {
            get { return ((_registration.mFlags & (uint)RegFlags.NO_PWDVALUE) > 0); }
            set 
            {
                if (value)
                {
                    _registration.mFlags |= (uint)RegFlags.NO_PWDVALUE;
                }
                else
                {
                    _registration.mFlags &= ~((uint)RegFlags.NO_PWDVALUE);
                }
                OnPropertyChanged("HasNoPwdFields");
            }
        }

        /// <summary>
        /// Counts registrations recursively over the folder tree, e.g. root with 2 plus one
        /// subfolder with 1 gives 3.
        /// </summary>
        private int CountRegistrations(RegistrationFolder folder)
        {
            int count = folder.mRegistrations.Count;
            foreach (RegistrationFolder fld in folder.mSubfolders)
            {
                count += CountRegistrations(fld);
            }
            return count;
        }

        /// <summary>
        /// Without a valid license it is true only while the store holds at most 3 registrations in
        /// total and this one is not a DlgRegistration. That total includes the registration being
        /// edited, so 2 others plus this one gives 3, which is true.
        /// </summary>
        public bool IsFullVersion
        {
            get 
            { 
                return (_ds.IsValidLicense || 
                        (CountRegistrations(_pbclr.GetRootFolder()) <= 3 &&
                         !(_registration is DlgRegistration))); 
            }
        }

        public string ApplicationName
        {
            get 
            { 
                // _ds is null when the constructor returned early, and an empty name is returned
                // then.
                if (_ds != null)
                {
                    return _ds.ApplicationName;
                }
                return ""; 
            }
        }

        /// <summary>
        /// Compares y against x, so sorting with it puts the newest DateAndTime first.
        /// </summary>
        class PasswordTimeComparer : IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                return ((GenPwd.GeneratedPassword)y).DateAndTime.CompareTo(((GenPwd.GeneratedPassword)x).DateAndTime);
            }
        }

        /// <summary>
        /// Pairs the registration's single password field with the user's generated passwords and
        /// returns whether a pairing was made.
        /// </summary>
        private bool AutoDetectSpg()
        {
            ArrayList sameDomainPasswords = new ArrayList();
            // Assigns an empty list first, so SpgPasswords is never null even on the early returns
            // below.
            SpgPasswords = CreateSpgList(sameDomainPasswords);
            ArrayList pwdFields = new ArrayList();
            foreach (RegistrationField field in _registration.mFields)
            {
                if (field.mFieldType == FieldType.Password)
                {
                    pwdFields.Add(field);
                }
            }
            // Detection needs exactly one password field; zero or several leave DetectedSpgField
            // null.
            if (pwdFields.Count == 0 || pwdFields.Count > 1)
            {
                return false;
            }

            WebRegistration webReg = _registration as WebRegistration;

            ArrayList otherGeneratedPasswords = new ArrayList();
            // For web registrations a password belongs to the site when the last two domain labels
            // match, e.g. a.shop.com and b.shop.com both give shop.com. Otherwise only passwords
            // with an empty WebSite count.
            foreach (GenPwd.GeneratedPassword genPwd in _ds.IdentifiedUser.GeneratedPasswords)
            {
                if (webReg != null)
                {
                    if (GetDomainFromUrl(genPwd.WebSite, 2) == GetDomainFromUrl(webReg.mFrameUrl, 2))
                    {
                        sameDomainPasswords.Add(genPwd);
                    }
                    else
                    {
                        otherGeneratedPasswords.Add(genPwd);
                    }
                }
                else
                {
                    if (genPwd.WebSite == "")
                    {
                        sameDomainPasswords.Add(genPwd);
                    }
                    else
                    {
                        otherGeneratedPasswords.Add(genPwd);
                    }
                }
                
            }

            // Without a same-site password nothing is detected, and SpgPasswords stays the empty
            // list.
            if (sameDomainPasswords.Count == 0)
            {
                return false;
            }

            // Same-site passwords end up newest first; the others are appended afterwards in their
            // original order.
            sameDomainPasswords.Sort(new PasswordTimeComparer());

            DetectedSpgField = (RegistrationField)pwdFields[0];

            sameDomainPasswords.AddRange(otherGeneratedPasswords);
            SpgPasswords = CreateSpgList(sameDomainPasswords);
            return true; 
        }

        /// <summary>
        /// Finds the OTP password field, and an optional user-name field, using field names
        /// supplied by the store. It returns true when the password field was found.
        /// </summary>
        private bool AutoDetectOtp()
        {
            // Reset to an empty list so OtpTokens is non-null whatever path returns.
            OtpTokens = new TokenInfoData();

            // Detection is skipped when no OTP module is available or the user has no tokens.
            if (!QlClr.Otp.Module.IsSomeAvailable() || _ds.IdentifiedUser.OtpTokens.Count == 0)
            {
                return false;
            }
            // Only registrations already flagged IS_OTP are examined.
            if ((_registration.mFlags & (uint)RegFlags.IS_OTP) > 0)
            {
                ArrayList passwordFieldNames = _pbclr.GetOtpPassfieldNames();
                ArrayList userFieldNames = _pbclr.GetOtpUserfieldNames();

                if (passwordFieldNames.Count > 0 && userFieldNames.Count > 0)
                {
                    // The first field whose name is in the password list becomes the OTP field.
                    // The user-name search runs only from that field onward, so a name field
                    // listed before it is never picked.
                    foreach (RegistrationField field in _registration.mFields)
                    {
                        if (DetectedOtpField == null)
                        {
                            if (passwordFieldNames.Contains(field.mFieldName))
                            {
                                DetectedOtpField = field;
                            }
                        }
                        if (DetectedOtpField != null)
                        {
                            if (userFieldNames.Contains(field.mFieldName))
                            {
                                DetectedOtpNameField = field;
                                break;
                            }
                        }
                    }

                    if (DetectedOtpField != null)
                    {
                        OtpTokens = CreateOtpList(_ds.IdentifiedUser.OtpTokens);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool AutoDetectEWallet()
        {
            return false;
        }

        /// <summary>
        /// Wraps each GeneratedPassword in a PasswordInfo, keeping list order; an empty input gives
        /// an empty list.
        /// </summary>
        private PasswordsData CreateSpgList(ArrayList passwords)
        {
            PasswordsData passData = new PasswordsData();
            foreach (GenPwd.GeneratedPassword password in passwords)
            {
                passData.Add(new SpgSelector.PasswordInfo(password));
            }
            return passData;
        }

        private static string GetDomainFromUrl(string url, int level)
        {
            // Skips the scheme by moving past "://" when it is present.
            int idx = url.IndexOf("://");
            if (idx != -1)
            {
                url = url.Substring(idx + 3);
            }
            // Keeps only the part before the first slash, dropping the path.
            idx = url.IndexOf('/');
            if (idx != -1)
            {
                url = url.Substring(0, idx);
            }
            char[] delimiterChars = { '.' };
            string[] words = url.Split(delimiterChars);
            if (level <= words.Length)
            {
                url = "";
                // Joins words[Length-level] through the last word with dots, e.g. level 2 over
                // [www, shop, com] gives "shop" then "com".
                for (int i = level; i > 0; i--)
                {
                    url += words[words.Length - i];
                    if (i > 1)
                    {
                        url += ".";
                    }
                }
            }
            return url;
        }

        /// <summary>
        /// Wraps each Token in a TokenInfo for the OTP selector, keeping order.
        /// </summary>
        private TokenInfoData CreateOtpList(List<Token> tokens)
        {
            TokenInfoData tokData = new TokenInfoData();
            foreach (Token token in tokens)
            {
                tokData.Add(new OtpSelector.TokenInfo(token));
            }
            return tokData;
        }

        /// <summary>
        /// Returns the zero-based position of the registration among the folder's direct
        /// registrations, matched by mGuid. It throws "pbclr-index" when none matches, and
        /// subfolders are not searched.
        /// </summary>
        private uint GetRegistrationIndex(RegistrationFolder folder, Registration registration)
        {
            uint idx = 0;

            foreach (Registration reg in folder.mRegistrations)
            {
                if (reg.mGuid == registration.mGuid)
                {
                    return idx;
                }
                idx++;
            }

            throw new Exception("pbclr-index");
        }

        /// <summary>
        /// Nothing happens if the dialog was already closed or the registration never loaded.
        /// </summary>
        public void CancelDlg()
        {
            if (_dlgWindow == null || _registration == null)
            {
                return;
            }
            // The registration is looked up in the root folder, where the wizard keeps it until
            // FinishDlg moves it.
            RegistrationFolder folder = _pbclr.GetRootFolder();
            // Delete temporary registration
            _pbclr.DeleteRegistration(folder.mGuid, GetRegistrationIndex(folder, _registration));
            // Persists the deletion before the window closes.
            _pbclr.WriteChanges();

            _dlgWindow.Close();
            _dlgWindow.Shutdown();
            _dlgWindow = null;
        }

        /// <summary>
        /// Needs _page6, which is created only by the queued background callback, so it must have
        /// run before this is called.
        /// </summary>
        public void FinishDlg()
        {
            if (_dlgWindow == null)
            {
                return;
            }
            RegistrationFolder rootFolder = _pbclr.GetRootFolder();

            RegistrationFolder selectedFolder = rootFolder;
            // A chosen folder is matched by name among root's direct subfolders only. If none
            // matches, the selection turns into a new folder named from SelectedFolderName and
            // falls into the branch below.
            if (_page6.FolderSelection == Page6.FolderSelectionType.SelectFolder)
            {
                foreach (RegistrationFolder folder in rootFolder.mSubfolders)
                {
                    if (folder.mName == _page6.FolderName)
                    {
                        selectedFolder = folder;
                        break;
                    }
                }
                if (selectedFolder == rootFolder)
                {
                    _page6.FolderSelection = Page6.FolderSelectionType.NewFolder;
                    _page6.NewFolderName = _page6.SelectedFolderName;
                }
            }
            if (_page6.FolderSelection == Page6.FolderSelectionType.NewFolder)
            {
                string folderName = _page6.FolderName;
                // The name is passed by ref so the store can replace it with a valid,
                // non-conflicting subfolder name before creating it.
                _pbclr.GetValidSubfolderName(rootFolder.mGuid, "", ref folderName);
                selectedFolder = _pbclr.CreateSubfolder(rootFolder.mGuid, folderName);
                // Root is read again after the subfolder is added, so the root data used below
                // reflects the store after that change.
                rootFolder = _pbclr.GetRootFolder();
            }
            bool isOtp = false;
            bool allPasswords = true;
            // A field with an OTP fill type marks the registration as OTP. While NO_PWDVALUE is
            // set, any undefined-fill password, radio or listbox field with empty text means
            // values are still missing.
            foreach (RegistrationField field in _registration.mFields)
            {
                if (field.mFillType == FillType.OtpUserPassword ||
                    field.mFillType == FillType.OtpPassword)
                {
                    isOtp = true;
                }
                if (HasNoPwdFields && field.mFillType == FillType.Undefined)
                {
                    if (field.mFieldType == FieldType.Password || 
                        field.mFieldType == FieldType.Radio   ||
                        field.mFieldType == FieldType.Listbox)
                    {
                        if (String.IsNullOrEmpty(field.mFieldText))
                        {
                            allPasswords = false;
                        }
                    }
                }
            }
            if (isOtp)
            {
                _registration.mFlags |= (uint)RegFlags.IS_OTP;
            }
            else
            {
                _registration.mFlags &= ~((uint)RegFlags.IS_OTP);
            }
            // Once every such field has text, the flag is cleared through the property so bindings
            // are notified.
            if (HasNoPwdFields)
            {
                if (allPasswords)
                {
                    HasNoPwdFields = false;
                }
            }

            _registration.mName = _page6.RegistrationName;

            // Moving to another folder deletes from root, then adds to the target. The index is
            // taken before the deletion, and each failure throws its own code.
            if (selectedFolder.mGuid != rootFolder.mGuid)
            {
                if (!_pbclr.DeleteRegistration(rootFolder.mGuid, GetRegistrationIndex(rootFolder, _registration)))
                {
                    throw new Exception("pbclr-del-reg");
                }

                if (!_pbclr.AddRegistration(selectedFolder.mGuid, _registration))
                {
                    throw new Exception("pbclr-add-reg");
                }
            }
            else
            {
                // Staying in root updates the registration in place at its current index.
                if (!_pbclr.UpdateRegistration(
                    rootFolder.mGuid,
                    GetRegistrationIndex(rootFolder, _registration),
                    _registration))
                {
                    throw new Exception("pbclr-upd-reg");
                }
            }

            // Every folder and registration change above is persisted in this one call.
            _pbclr.WriteChanges();

            if (_ds.CanAutoExportUser())
            {
                _ds.OnAutoExportUser(null,
                                     null);
            }

            // Set Vista Registration Dialog Enabled state
            RegistryKey rootUserKey = Registry.CurrentUser;
            // The settings key is created when it does not exist yet.
            RegistryKey settingsKey = rootUserKey.CreateSubKey("Software\\Protector Suite QL\\1.0\\settings");
            // Stores 1 or 0 as a DWORD depending on Page1's IsFinishEnabled, in a key created when
            // it is missing.
            settingsKey.SetValue("PbwizStatus",
                                   _page1.IsFinishEnabled ? 1 : 0,
                                   RegistryValueKind.DWord);
            settingsKey.Close();

            // Closing and clearing _dlgWindow makes any later CancelDlg or FinishDlg call return
            // at once.
            _dlgWindow.Close();
            _dlgWindow.Shutdown();
            _dlgWindow = null;
        }
    }

}
