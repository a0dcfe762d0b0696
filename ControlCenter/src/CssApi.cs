/*
 * Queries and drives a native security-suite installation through DLLs that are loaded at call
 * time. Registry values under HKLM give either the install folder or an installed flag. Each
 * public method loads the DLL it needs with UnmanagedLibrary, binds exports to the delegate types
 * declared here, calls them, and disposes the library when its using block ends. The constructor
 * runs DetectCSS once, so isCssPresent reflects the registry at construction unless a caller sets
 * it later. Only IsTVTGina and DetectCSS catch exceptions; the other methods let registry, cast,
 * load and call failures reach the caller.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
namespace ControlCenter
{
    using System;
    using System.Text;
    using Microsoft.Win32;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Forms;
    using System.Security.Principal;
    using System.Security;

    class CssApi
    {
        /// <summary>
        /// The native export gives its answer twice: as the return value and as the flag written
        /// through rbStatus. IsCSSLogon requires both to be true. Default marshaling treats each
        /// bool as a 4-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate bool TVT_isCredProvEnabled(ref bool rbStatus);

        /// <summary>
        /// Winapi resolves to the platform default calling convention, which is StdCall on Windows,
        /// so these delegates match the StdCall ones around them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        public delegate bool TVT_IsTVTGinaActive();

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        public delegate bool TVT_IsGinaInChainingList(string str);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        public delegate bool TVT_IsGinaInPluginList(string str);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void TShowCSSHelp();

        /// <summary>
        /// The four StringBuilder parameters are caller-allocated output buffers that the native
        /// side fills. Each buffer's size comes from the capacity that ShowCSSEnrollment gives its
        /// builder.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate byte TShowCSSEnrollOption(
            string wcsUsername,
            System.Text.StringBuilder wcsTitle,
            System.Text.StringBuilder wcsSubTitle,
            System.Text.StringBuilder wcsTextString,
            System.Text.StringBuilder wcsCheckboxString);

        /// <summary>
        /// The password crosses as a plain managed string, so EnrollUserInCSS has to turn its
        /// SecureString into one for the duration of the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate byte TEnrollUserInCSS(
            string wcsWindowsPassword,
            string wcsUsername);

        /// <summary>
        /// Written by DetectCSS from the constructor. The public setter lets callers replace the
        /// detected value.
        /// </summary>
        private bool _isCssPresent = false;

        public bool isCssPresent
        {
            get { return _isCssPresent; }
            set { _isCssPresent = value; }
        }

        public CssApi()
        {
            DetectCSS();
        }

        /// <summary>
        /// All three exports must bind, and the active check must succeed together with at least
        /// one list check. Example: chaining check false, plugin check true and active check true
        /// gives true. Any exception or any null delegate gives false.
        /// </summary>
        public bool IsTVTGina()
        {
            try
            {
                using (UnmanagedLibrary dll = new UnmanagedLibrary("tvt_gina_api.dll"))
                {
                    var isInChainingList = dll.GetUnmanagedFunction<TVT_IsGinaInChainingList>(
                        "TVT_IsGinaInChainingList"
                        );

                    var isInPluginList = dll.GetUnmanagedFunction<TVT_IsGinaInPluginList>(
                        "TVT_IsGinaInPluginList"
                        );

                    var isGinaActive = dll.GetUnmanagedFunction<TVT_IsTVTGinaActive>(
                        "TVT_IsTVTGinaActive"
                        );

                    // The || short-circuits, so the plugin-list check runs only when the
                    // chaining-list check for "tvt_gina.dll" returns false.
                    if (isInChainingList != null && isInPluginList != null && isGinaActive != null)
                        if (isInChainingList("tvt_gina.dll") ||
                            isInPluginList("css_gina_plugin.dll"))
                            if (isGinaActive())
                                return true;
                }
            }
            catch (Exception)
            {}
            return false;
        }

        /// <summary>
        /// Loads css_credprov_manager.dll from the folder in installPath and returns true only when
        /// isCredProvEnabled both returns true and sets its flag to true. For example, a true
        /// return with the flag left false yields false. When the OS major version is below 6, or
        /// the key is absent, it returns false without loading anything.
        /// </summary>
        public bool IsCSSLogon()
        {
            if (Environment.OSVersion.Version.Major >= 6)
            {
                RegistryKey key = Registry.LocalMachine;
                RegistryKey rk = key.OpenSubKey("Software\\Evritra\\Client Security Solution");
                if (rk != null)
                {
                    var installationFolderKey = rk.GetValue("installPath", "", RegistryValueOptions.None);
                    // The key is closed right after the value is read, before any DLL work, so a
                    // later failure cannot leave it open.
                    rk.Close();
                    if (installationFolderKey != null)
                    {
                        string cssCredProvManager = System.IO.Path.Combine((string)installationFolderKey, "css_credprov_manager.dll");
                        using (UnmanagedLibrary dll = new UnmanagedLibrary(cssCredProvManager))
                        {
                            var function = dll.GetUnmanagedFunction<TVT_isCredProvEnabled>("isCredProvEnabled");
                            // The flag starts false, so a native call that never writes it counts
                            // as disabled.
                            bool isEnabled = false;
                            var result = function(ref isEnabled);
                            return isEnabled ? result : false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets _isCssPresent only when the CSSInstall value reads as the integer 1. A missing
        /// value falls back to the default 0 and leaves the flag false. Any exception, including
        /// the int cast throwing on a non-integer value, goes to InfraTools.ShowError and also
        /// leaves the flag false.
        /// </summary>
        private void DetectCSS()
        {
            // Cleared before the lookup, so every early exit and every caught exception ends with
            // false.
            _isCssPresent = false;

            try
            {
                RegistryKey key = Registry.LocalMachine;
                RegistryKey rk = key.OpenSubKey("Software\\Evritra\\TVT Common\\Client Security Solution");
                if (rk != null)
                {
                    var installationFolderKey = rk.GetValue("CSSInstall", 0, RegistryValueOptions.None);
                    rk.Close();
                    if (installationFolderKey != null)
                    {
                        if ((int)installationFolderKey == 1)
                        {
                            _isCssPresent = true;
                        }
                    }
                }
            }
            catch (Exception exception) { InfraTools.ShowError(null, exception); }
        }

        /// <summary>
        /// Uses the same installPath lookup as the enrollment methods, then calls the ShowCSSHelp
        /// export of css_enroll.dll with no arguments. If the key is absent, the method does
        /// nothing.
        /// </summary>
        public void ShowCSSHelp()
        {
            RegistryKey key = Registry.LocalMachine;
            RegistryKey rk = key.OpenSubKey("Software\\Evritra\\Client Security Solution");
            if (rk != null)
            {
                var installationFolderKey = rk.GetValue("installPath", "", RegistryValueOptions.None);
                rk.Close();
                if (installationFolderKey != null)
                {
                    string cssEnrollDll = System.IO.Path.Combine((string)installationFolderKey, "css_enroll.dll");
                    using (UnmanagedLibrary dll = new UnmanagedLibrary(cssEnrollDll))
                    {
                        var f = dll.GetUnmanagedFunction<TShowCSSHelp>("ShowCSSHelp");
                        f();
                    }
                }
            }
        }

        public bool ShowCSSEnrollment(ref string title, ref string subtitle, ref string text, ref string checkbox)
        {
            string username = WindowsIdentity.GetCurrent().Name;

            RegistryKey key = Registry.LocalMachine;
            RegistryKey rk = key.OpenSubKey("Software\\Evritra\\Client Security Solution");
            if (rk != null)
            {
                var installationFolderKey = rk.GetValue("installPath", "", RegistryValueOptions.None);
                rk.Close();
                if (installationFolderKey != null)
                {
                    string cssEnrollDll = System.IO.Path.Combine((string)installationFolderKey, "css_enroll.dll");
                    using (UnmanagedLibrary dll = new UnmanagedLibrary(cssEnrollDll))
                    {
                        var enrollmentProcedure = dll.GetUnmanagedFunction<TShowCSSEnrollOption>("ShowCSSEnrollOption");
                        // The capacities set the native buffer sizes in characters: 256 each for
                        // title, subtitle and checkbox, and 200 * 2 + 1 = 401 for the body text.
                        StringBuilder sTitle = new StringBuilder(256);
                        StringBuilder sSubTitle = new StringBuilder(256);
                        StringBuilder sText = new StringBuilder((200 * 2 + 1));
                        StringBuilder sCheckBox = new StringBuilder(256);

                        var status = enrollmentProcedure(username, sTitle, sSubTitle, sText, sCheckBox);

                        // The strings are copied out whatever status comes back, so callers
                        // receive the native text even when the method returns false.
                        title = sTitle.ToString();
                        subtitle = sSubTitle.ToString();
                        text = sText.ToString();
                        checkbox = sCheckBox.ToString();

                        return status == 1; // VT_OK
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Enrolls the current Windows user with the given password through the EnrollUserInCSS
        /// export. The password is unpacked into an unmanaged BSTR only for the duration of the
        /// call, and true means the export returned 1.
        /// </summary>
        public bool EnrollUserInCSS(SecureString password)
        {
            string username = WindowsIdentity.GetCurrent().Name;

            RegistryKey key = Registry.LocalMachine;
            RegistryKey rk = key.OpenSubKey("Software\\Evritra\\Client Security Solution");
            if (rk != null)
            {
                var installationFolderKey = rk.GetValue("installPath", "", RegistryValueOptions.None);
                rk.Close();
                if (installationFolderKey != null)
                {
                    string cssEnrollDll = System.IO.Path.Combine((string)installationFolderKey, "css_enroll.dll");
                    using (UnmanagedLibrary dll = new UnmanagedLibrary(cssEnrollDll))
                    {
                        var enrollmentProcedure = dll.GetUnmanagedFunction<TEnrollUserInCSS>("EnrollUserInCSS");
                        

                        // SecureStringToBSTR copies the plain password into unmanaged memory. The
                        // finally block below zeros and frees that copy even if the native call
                        // throws.
                        IntPtr bstr = Marshal.SecureStringToBSTR(password);

                        // Declared as int, so the byte returned by the delegate widens on
                        // assignment and the later comparison with 1 matches a native return of 1.
                        var status = 0;
                        try
                        {
                            // PtrToStringBSTR builds an ordinary managed string holding the
                            // password. ZeroFreeBSTR clears only the BSTR, so this string stays on
                            // the managed heap until it is collected.
                            status = enrollmentProcedure(Marshal.PtrToStringBSTR(bstr), username);
                        }
                        finally
                        {
                            Marshal.ZeroFreeBSTR(bstr);
                        }

                        return status == 1; // VT_OK
                    }
                }
            }

            return false;
        }
    }
}
