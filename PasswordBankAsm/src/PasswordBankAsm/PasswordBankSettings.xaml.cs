/*
 * Shows the password bank's on/off options as bindable bool properties and stores them as integers
 * under a per-user registry key. Initialize sets the DataSource as DataContext; each OnActivated
 * then rebuilds the navigation links and calls LoadValues, which reads every option through
 * GetPwdSetting and falls back to GetDefaultValue. Every property setter raises PropertyChanged
 * and sets IsDirty, and IsDirty is what enables ApplyCmd. Apply writes the options back through
 * SetPwdSetting and then calls the PbClr object once. GetInternalAttrName is the single map from
 * SettingItem to the stored value name, and both the read path and the write path use it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using ControlCenter;
using PasswordBankClr;  // needed for the password bank
using QlClr;   // needed for the biosession
using System.IO;
using Microsoft.Win32;  

namespace PasswordBankAsm
{
    /// <summary>
    /// Interaction logic for PasswordBankSettings.xaml
    /// </summary>
    public partial class PasswordBankSettings : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Always true, so the host treats this page as one that needs a verified user.
        /// </summary>
        public bool NeedsUserVerified()
        {
            return true;  
        }

        /// <summary>
        /// One PbClrImpl is created per page instance, and Apply uses it after the registry writes.
        /// </summary>
        PbClr _pbclr;   // calls to password bank dll

        /// <summary>
        /// Backing field for IsDirty. Code should assign IsDirty rather than this field so that
        /// change notifications fire.
        /// </summary>
        bool _dirty;  // any changes made?

        /// <summary>
        /// The numbers here are never written to the registry; only the names from
        /// GetInternalAttrName are stored. Renumbering therefore leaves existing data readable, but
        /// adding a member also needs new cases in GetDefaultValue and GetInternalAttrName.
        /// </summary>
        public enum SettingItem
        {
            NONE                   = 0, // reserved
            DLG_ON_REPLAY          = 1, // dialog only, even if only one web page
            BUBBLE_REPLAY          = 3, // bubble ahowing that a replay is possible
            BUBBLE_RPL_FORM        = 4, // do bubble only for forms with a replay
            BUBBLE_RPL_DLG         = 5, // do bubble only for dialogs with a replay
            BUBBLE_REG_FORM        = 6, // do bubble only for forms registration
            BUBBLE_REG_DLG         = 7, // do bubble only for dialogs for registration
            MODULE_IE              = 9,  // IE module 
            MODULE_GECKO           = 10,  // Gecko module 
            MODULE_DLG             = 11,  // windows dialog module
            REGGED_WIN_SIZE         = 12,  
            REGGED_WIN_COLOR        = 13,

            REPLAY_WIN_SIZE         = 14,
            REPLAY_WIN_COLOR        = 15,

            AUTOREPLAY_WIN_SIZE     = 16,
            AUTOREPLAY_WIN_COLOR    = 17,

            REGMADE_WIN_SIZE        = 18,
            REGMADE_WIN_COLOR       = 19,

            ENABLE_REGISTERONSUBMIT = 20, // On/off the register on submit function

            ENABLE_FIREFOX          = 21, // for internal use
            SHOW_WALLET             = 22,
            
        }

        /// <summary>
        /// ApplyCmd is static, so every instance shares it. RegisterCommands binds it for each
        /// instance.
        /// </summary>
        public static readonly ICommand ApplyCmd = new RoutedCommand("Apply", typeof(PasswordBank));

        public PasswordBankSettings()
        {
            _pbclr = new PbClrImpl();

            InitializeComponent();

            // The lambda ignores the sender and event args and only runs the install action.
            firefoxLink.Click += (e, f) => OnFirefoxInstallLink();
            
            RegisterCommands();
        }

        void RegisterCommands()
        {
            // CanApply enables the command only while IsDirty is true, so Apply runs only when
            // there are unsaved edits.
            this.CommandBindings.Add(new CommandBinding(ApplyCmd, OnApply, CanApply));
        }

        /// <summary>
        /// Writes each bound option as 1 or 0. The return value is always true, and
        /// IsChangePossible depends on that to allow navigation after saving.
        /// </summary>
        bool Apply()
        {
            SetPwdSetting(SettingItem.MODULE_DLG, WindowsDialogsOn ? 1 : 0);
            SetPwdSetting(SettingItem.MODULE_IE, InternetExplorerOn ? 1 : 0);
            SetPwdSetting(SettingItem.ENABLE_REGISTERONSUBMIT, RegisterOnSubmitOn ? 1 : 0);
            SetPwdSetting(SettingItem.DLG_ON_REPLAY, DialogOnReplayOn ? 1 : 0);
            SetPwdSetting(SettingItem.BUBBLE_RPL_DLG, BubbleDialogReplayPossibleOn ? 1 : 0);
            SetPwdSetting(SettingItem.BUBBLE_REG_DLG, BubbleDialogRegisteringPossibleOn ? 1 : 0);
            SetPwdSetting(SettingItem.BUBBLE_RPL_FORM, BubbleFormReplayPossibleOn ? 1 : 0);
            SetPwdSetting(SettingItem.BUBBLE_REG_FORM, BubbleFormRegisteringPossibleOn ? 1 : 0);
            // The wallet bubble item is written from the same checkbox as form registering.
            // LoadValues turns that checkbox on only when both stored values are nonzero.
            SetPwdSetting(SettingItem.SHOW_WALLET, BubbleFormRegisteringPossibleOn ? 1 : 0);
			
            // Called once, after every value has been written.
            _pbclr.ModuleEnabledDisabled();

            // Set last, so the Apply command is disabled again only after all writes have
            // succeeded. If an earlier write throws, the page stays dirty.
            IsDirty = false;
            return true;
        }
       
        void OnApply(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        void CanApply(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsDirty;
        }

        // From IPage
        public void OnActivated(IPage lastPage)
        {
            // set instruction
           DataSource ds = DataContext as DataSource;

            // The link string uses "/Name|PageId/" segments separated by carriage returns; two of
            // them create a gap. The Applications segment and its separator are included only when
            // that page's WillActivate returns true.
            ds.Instructions = "";
                                  //set links to nerby pages
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" +
                                "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" + 
                                "\r/" + (ds.GetPage("Applications").WillActivate() ? (ds.GetPage("Applications").GetName() + "|Applications/") + "\r/" : "") +                            
                                ds.GetPage("Settings").GetName() + "|Settings/" +
                                "\r/" + ds.GetPage("Help").GetName() + "|Help/";

           
            // LoadValues assigns through the property setters, and each setter marks the page
            // dirty.
            LoadValues();

            // IsFirefoxExtensionAvailable has no backing field and is recomputed from the file
            // system. This notification makes bindings query it again on every activation.
            OnPropertyChanged("IsFirefoxExtensionAvailable");
           
            // Clears the dirty flag that LoadValues just set, so freshly loaded values do not
            // count as edits.
            IsDirty = false;            
        }

        // From IPage
        public bool IsChangePossible(ref object page)
        {
            // A clean page lets navigation go ahead with no prompt.
            if (IsDirty)
            {
                switch (MessageBox.Show(
                            Application.Current.MainWindow,
                            InfraTools.GetString("SavePageConirm"),
                            InfraTools.GetString("Caption"),
                            MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        // Choosing No throws the edits away: the flag is cleared, and the next
                        // activation reloads the values from the registry.
                        IsDirty = false;
                        return true;

                    case MessageBoxResult.Yes:
                        // Choosing Yes saves the values. Apply always returns true, so IsDirty
                        // becomes false and navigation is allowed.
                        IsDirty = !Apply();
                        return !IsDirty;

                    case MessageBoxResult.Cancel:
                        return false;

                    // Cancel and any other dialog result keep the user on this page.
                    default:
                        return false;
                }
            }
            return true;
        }

        public bool WillActivate()
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("PbSettingsName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("PbSettingsDescription");
        }

        public Array GetLinks()
        {
            // A ten-slot array where every slot is null, because this page offers no links of its
            // own.
            return new string[10];  // empty links
        }

        public BitmapSource GetIcon()
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            // The icon is loaded from the current skin folder. RelativeOrAbsolute accepts either
            // kind of skin path.
            img.UriSource = new System.Uri(Skin.GetSkinPath() + @"/capwdbas.png", UriKind.RelativeOrAbsolute);
            img.EndInit();

            return img;
        }

        public BitmapSource GetIcon2()
        {
            return null;
        }

        public void LinkFired(byte number)
        {
        }

        public PagePresenter GetPresenter() //we're real page
        {
            // Wraps this control in a new presenter on each call, and no reference to it is kept.
            PagePresenter pp = new PagePresenter();
            pp.ChildPage = this;
            return pp;
        }

        public void Initialize(DataSource ds)
        {
            DataContext = ds;
        }

        public double GetMaxHeight()
        {
            // Measuring against an infinite size gives the content's natural height, with no limit
            // from the window.
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height; ;
        }

        public double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width; ;
        }

        public string GetId()
        {
            return "PasswordBankSettings";
        }

        public virtual void CustomAction(string param)
        {
        }

        public virtual bool IsAvailable()
        {
            // only show when current user is same as logged on one

            DataSource ds = DataContext as DataSource;

            BioFrame bf = BioFrame.GetBioFrame();
            // Available when no user is identified yet, or when the identified user matches the
            // bio frame's current user.
            return ds.IdentifiedUser == null || ds.IdentifiedUser.UserIdentity == bf.CurrentUser;
        }

        public bool IsDirty
        {
            get { return _dirty; }

            set
            {
                // Every assignment raises IsDirty, even when the value does not change.
                _dirty = value;
                OnPropertyChanged("IsDirty");
            }
        }

        public bool IsFirefoxExtensionAvailable
        {
            // check if the firefox extension is installed
            get { return File.Exists(FirefoxInstallPath); }
        }

        public string FirefoxInstallPath
        {
            get
            {
                // The folder comes from the first module of the executing assembly.
                string asmpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                // The language id is formatted as four uppercase hex digits. For example, 1033
                // becomes "0409", which gives "<folder>\lng\0409\ExtInst.html".
                return asmpath + string.Format(@"\lng\{0:X4}\ExtInst.html", BioFrame.GetBioFrame().LanguageId);
            }
        }

        /// <summary>
        /// Every option property below follows the same pattern: store the value, raise its own
        /// change, then mark the page dirty. Setting the same value again still marks the page
        /// dirty.
        /// </summary>
        public bool WindowsDialogsOn
        {
            get
            {
                return _windowsDialogsOn;
            }

            set
            {
                _windowsDialogsOn = value; 
                OnPropertyChanged("WindowsDialogsOn");
                IsDirty = true;
            }
        } bool _windowsDialogsOn;

        public bool InternetExplorerOn
        {
            get
            {
                return _internetExplorerOn;
            }

            set
            {
                _internetExplorerOn = value;
                OnPropertyChanged("InternetExplorerOn");
                IsDirty = true;
            }
        } bool _internetExplorerOn;

        public bool RegisterOnSubmitOn
        {
            get
            {
                return _registerOnSubmitOn;
            }

            set
            {
                _registerOnSubmitOn = value;
                OnPropertyChanged("RegisterOnSubmitOn");
                IsDirty = true;
            }
        } bool _registerOnSubmitOn;

        public bool DialogOnReplayOn
        {
            get
            {
                return _dialogOnReplayOn;
            }

            set
            {
                _dialogOnReplayOn = value;
                OnPropertyChanged("DialogOnReplayOn");
                IsDirty = true;
            }
        } bool _dialogOnReplayOn;

        public bool BubbleDialogReplayPossibleOn
        {
            get
            {
                return _bubbleDialogReplayPossibleOn;
            }

            set
            {
                _bubbleDialogReplayPossibleOn = value;
                OnPropertyChanged("BubbleDialogReplayPossibleOn");
                IsDirty = true;
            }
        } bool _bubbleDialogReplayPossibleOn;

        public bool BubbleDialogRegisteringPossibleOn
        {
            get
            {
                return _bubbleDialogRegisteringPossibleOn;
            }

            set
            {
                _bubbleDialogRegisteringPossibleOn = value;
                OnPropertyChanged("BubbleDialogRegisteringPossibleOn");
                IsDirty = true;
            }
        } bool _bubbleDialogRegisteringPossibleOn;

        public bool BubbleFormReplayPossibleOn
        {
            get
            {
                return _bubbleFormReplayPossibleOn;
            }

            set
            {
                _bubbleFormReplayPossibleOn = value;
                OnPropertyChanged("BubbleFormReplayPossibleOn");
                IsDirty = true;
            }
        } bool _bubbleFormReplayPossibleOn;

        public bool BubbleFormRegisteringPossibleOn
        {
            get
            {
                return _bubbleFormRegisteringPossibleOn;
            }

            set
            {
                _bubbleFormRegisteringPossibleOn = value;
                OnPropertyChanged("BubbleFormRegisteringPossibleOn");
                IsDirty = true;
            }
        } bool _bubbleFormRegisteringPossibleOn;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local first means the null check and the call use the same
            // delegate, even if a subscriber detaches in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // The only reason i add this is to fix a problem where the keyboard shortcut for Save changes
        // did not work directly after moving to the page
        //
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Just for setting the keyboard focus.					
            FocusHelper.Focus(TopText);
        }

        /// <summary>
        /// Used when the settings key is missing or a stored value is not an int. Every defined
        /// item except NONE has a nonzero default, so with no stored data every checkbox loads as
        /// on.
        /// </summary>
        int GetDefaultValue(SettingItem item)
        {
            switch (item)
            {
                case SettingItem.DLG_ON_REPLAY: return 1;
                case SettingItem.BUBBLE_REPLAY: return 1;
                case SettingItem.BUBBLE_RPL_FORM: return 1;
                case SettingItem.BUBBLE_RPL_DLG: return 1;
                case SettingItem.BUBBLE_REG_FORM: return 1;
                case SettingItem.BUBBLE_REG_DLG: return 1;
                case SettingItem.MODULE_IE: return 1;  // by default enabled
                case SettingItem.MODULE_DLG: return 1;  // by default enabled
                case SettingItem.MODULE_GECKO: return 1;  // by default enabled
                case SettingItem.REGGED_WIN_SIZE: return 3;   // default size for notification window
                case SettingItem.REGMADE_WIN_SIZE: return 3;
                case SettingItem.REPLAY_WIN_SIZE: return 3;
                case SettingItem.AUTOREPLAY_WIN_SIZE: return 3;
                case SettingItem.REGGED_WIN_COLOR: return 0xFF; // default color for notification window
                case SettingItem.REGMADE_WIN_COLOR: return 0x00FF00; // default color for notification window
                case SettingItem.REPLAY_WIN_COLOR: return 0x0000FF;
                case SettingItem.AUTOREPLAY_WIN_COLOR: return 0xFF00FF;  // default is violett
                case SettingItem.ENABLE_REGISTERONSUBMIT: return 1;
                case SettingItem.ENABLE_FIREFOX: return 1;
                case SettingItem.SHOW_WALLET: return 1;

                default: return 0;
            }
        }

        /// <summary>
        /// The returned strings are the stored value names and must stay exactly as written,
        /// including their spelling. Any change makes existing values unreadable, and reads then
        /// fall back to the defaults.
        /// </summary>
        string GetInternalAttrName(SettingItem item) // this data is stored in the hive! Changes here provide compatibility pb to the hive!
        {
            switch (item)
            {
                case SettingItem.DLG_ON_REPLAY: return "DialogOnRegReplay";
                case SettingItem.BUBBLE_REPLAY: return "BubbleIfGlobalReplayPossible";
                case SettingItem.BUBBLE_RPL_FORM: return "BubbleIfFormReplayPossible";
                case SettingItem.BUBBLE_RPL_DLG: return "BubbleIfDialogReplayPossible";
                case SettingItem.BUBBLE_REG_FORM: return "BubbleIfFormRegisteringPossible";
                case SettingItem.BUBBLE_REG_DLG: return "BubbleIfDialogRegisteringPossible";
                case SettingItem.MODULE_IE: return "ModuleIeOn";
                case SettingItem.MODULE_DLG: return "ModuleDlgOn";
                case SettingItem.MODULE_GECKO: return "ModuleGeckoOn";
                case SettingItem.REGGED_WIN_SIZE: return "RegisteredFlashSize";
                case SettingItem.REGMADE_WIN_SIZE: return "RegistrationCreatedFlashSize";
                case SettingItem.REPLAY_WIN_SIZE: return "ReplayFlashSize";
                case SettingItem.AUTOREPLAY_WIN_SIZE: return "AutoReplayFlashSize";
                case SettingItem.REGGED_WIN_COLOR: return "RegisteredFlashColor";
                case SettingItem.REGMADE_WIN_COLOR: return "RegistrationCreatedFlashColor";
                case SettingItem.REPLAY_WIN_COLOR: return "ReplayFlashColor";
                case SettingItem.AUTOREPLAY_WIN_COLOR: return "AutoReplayFlashColor";
                case SettingItem.ENABLE_REGISTERONSUBMIT: return "RegisterOnSumbit";
                case SettingItem.ENABLE_FIREFOX: return "ShowFirefoxSupport";
                case SettingItem.SHOW_WALLET: return "BubbleIfWallet"; // hijack this registry para here


                // NONE and any undefined enum value throw here. For NONE this happens even though
                // GetDefaultValue returns 0 for it.
                default: throw new ApplicationException("inv-prm");
            }
        }

        int GetPwdSetting(SettingItem item)
        {
            RegistryKey basekey = Registry.CurrentUser;
            // The key is opened read-only. A null result means it has never been created, so the
            // default is returned.
            RegistryKey pwkey = basekey.OpenSubKey(@"Software\Protector Suite QL\1.0\settings"); // This key can come only from PB and is so allowed.
            if (pwkey == null) return GetDefaultValue(item); // then there is a settings error in this page

            // A value name that does not exist returns the default that was passed in.
            object regval = pwkey.GetValue(GetInternalAttrName(item), GetDefaultValue(item));
            pwkey.Close();
            // Registry DWORD values come back as int. A value stored as any other type, such as a
            // string, is ignored and the default is used.
            if (regval.GetType() == typeof(int)) return (int)regval;

            return GetDefaultValue(item);
        }

        /// <summary>
        /// The settings key is created when it does not exist yet.
        /// </summary>
        void SetPwdSetting(SettingItem item, int value)
        {
            RegistryKey basekey = Registry.CurrentUser;
            // CreateSubKey opens the key for writing, or creates it if it is missing. The first
            // Apply on a new profile therefore succeeds.
            RegistryKey pwkey = basekey.CreateSubKey(@"Software\Protector Suite QL\1.0\settings"); // This key can come only from PB and is so allowed.
            // An int value is stored as a DWORD, which GetPwdSetting then reads back as int.
            pwkey.SetValue(GetInternalAttrName(item), value);
            pwkey.Close();
        }

        void LoadValues()
        {
            // Any nonzero stored value counts as on. For example, a stored 3 loads as true, and
            // the next Apply writes 1.
            WindowsDialogsOn = GetPwdSetting(SettingItem.MODULE_DLG) != 0;
            InternetExplorerOn = GetPwdSetting(SettingItem.MODULE_IE) != 0;

            RegisterOnSubmitOn = GetPwdSetting(SettingItem.ENABLE_REGISTERONSUBMIT) != 0;

            DialogOnReplayOn = GetPwdSetting(SettingItem.DLG_ON_REPLAY) != 0;
            BubbleDialogReplayPossibleOn = GetPwdSetting(SettingItem.BUBBLE_RPL_DLG) != 0;
            BubbleDialogRegisteringPossibleOn = GetPwdSetting(SettingItem.BUBBLE_REG_DLG) != 0;
            BubbleFormReplayPossibleOn = GetPwdSetting(SettingItem.BUBBLE_RPL_FORM) != 0;
            // For example, BUBBLE_REG_FORM = 1 with SHOW_WALLET = 0 loads as false. If the user
            // then presses Apply, 0 is written to both values.
            BubbleFormRegisteringPossibleOn = GetPwdSetting(SettingItem.BUBBLE_REG_FORM) != 0 && GetPwdSetting(SettingItem.SHOW_WALLET) != 0;
        }

        void OnFirefoxInstallLink()
        {
            try
            {
                // Passes the html path to the shell, which opens it with the program associated
                // with that file type.
                Process.Start(FirefoxInstallPath);
            }
            catch (Exception) // its possible that only NT authorities can open the html file by double click
            {
                // then open firefox directly:

                RegistryKey mozreg = Registry.LocalMachine.OpenSubKey(@"Software\Mozilla\Mozilla Firefox", false);
                // If Process.Start fails, the Firefox location is read from the machine registry:
                // first the current version, then that version's Main subkey, then PathToExe.
                string curver = (string)mozreg.GetValue("CurrentVersion");

                RegistryKey mozverreg = mozreg.OpenSubKey(String.Format(@"{0}\Main", curver));
                string installpath = (string)mozverreg.GetValue("PathToExe");

                // Starts Firefox with the "runas" verb, which asks for elevation, and opens the
                // install page in a new window. If this fallback throws, the exception leaves the
                // method before the flag below is cleared.
                Process.Start(new ProcessStartInfo(installpath, String.Format(@"-new-window ""{0}""", FirefoxInstallPath)) { UseShellExecute = true, Verb = "runas" });
            }
            // Runs only after one of the two launch attempts succeeds, and then writes 0 to turn
            // the Firefox prompt off.
            SetPwdSetting(SettingItem.ENABLE_FIREFOX, 0); // firefox plugin was triggered indeed, so disable that item
        }
    }
}
