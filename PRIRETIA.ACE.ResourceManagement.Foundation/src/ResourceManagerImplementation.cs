using PRIRETIA.ACE.CLI.Component.Runtime.Shared;
using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.ResourceManagement.Foundation.Private;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace PRIRETIA.ACE.ResourceManagement.Foundation.Implementation
{
    /// <summary>
    /// The class use to localize elements (control, text, pictures etc) based on culture
    /// </summary>
    public sealed class ResourceManagerImplementation : ResourceManager
    {
        private static readonly string Software_Wow6432Node_Name = @"software\wow6432node";

        private static readonly string Software_Name = @"software";

        private static readonly string Languages_Name = @"Software\PRIRETIA\ACE\Languages\{0}";

        private static readonly string Location_Name = @"Location";

        private static readonly string Core_Static = "Core-Static";

        /// <summary>
        /// Information about a PictureBox
        /// </summary>
        public class PictureBoxInfo
        {
            /// <summary>
            /// The PictureBox
            /// </summary>
            public PictureBox pictureBox;

            /// <summary>
            /// picture names
            /// </summary>
            public string[] pbNames;

            /// <summary>
            /// Category name
            /// </summary>
            public string categoryName;

            /// <summary>
            /// Category values - can be null
            /// </summary>
            public string[] categoryValues;

            /// <summary>
            /// Indicates if this picture is the Branding one
            /// </summary>
            public bool isBranding;

            /// <summary>
            /// Initializes a new instance of the PictureBoxInfo class.
            /// </summary>
            /// <param name="picture">The PictureBox</param>
            /// <param name="pbNames_">Picture Names</param>
            /// <param name="categoryName_">Category name</param>
            /// <param name="categoryValues_">Category values - can be null</param>
            /// <param name="isBranding_">True if the picture is the Branding one</param>
            public PictureBoxInfo(PictureBox picture, string[] pbNames_, string categoryName_, string[] categoryValues_, bool isBranding_)
            {
                pictureBox = picture;
                pbNames = pbNames_;
                categoryName = categoryName_;
                categoryValues = categoryValues_;
                isBranding = isBranding_;
            }
        }

        /// <summary>
        /// Implementation of ILocalizedStrings to provide localized strings
        /// </summary>
        private class LocalizedStrings : ILocalizedStrings
        {
            #region Members

            /// <summary>
            /// List of localized strings
            /// </summary>
            private Dictionary<string, string> LocalizedStrings_;

            /// <summary>
            /// The resource manager
            /// </summary>
            private ComponentResourceManager Resources_;

            #endregion

            #region Constructors

            /// <summary>
            /// Constructor for LocalizedStrings class.
            /// Initialize with Resource reader only
            /// </summary>
            internal LocalizedStrings(ComponentResourceManager resources)
            {
                LocalizedStrings_ = new Dictionary<string, string>();
                Resources_ = resources;
            }

            /// <summary>
            /// Constructor for LocalizedStrings class.
            /// Initialize with localized strings and with Resource reader
            /// </summary>
            /// <param name="localizedStrings">Localized strings</param>
            /// <param name="resources">Resource reader</param>
            internal LocalizedStrings(Dictionary<string, string> localizedStrings, ComponentResourceManager resources)
                : this(resources)
            {
                // The entries are copied, so reloading the culture dictionary later does not
                // change strings already handed out.
                foreach (var key in localizedStrings.Keys)
                {
                    LocalizedStrings_[key] = localizedStrings[key];
                }
            }

            #endregion

            /// <summary>
            /// Get the localized string based on the key
            /// </summary>
            /// <param name="key"></param>
            /// <returns></returns>
            public string GetLocalizedString(string key)
            {
                string text = null;

                if (Resources_ != null)
                {
                    text = Resources_.GetString(key);
                }

                // A dictionary entry wins over the compiled resource. The result is null when
                // neither source has the key.
                if (LocalizedStrings_.ContainsKey(key))
                {
                    text = LocalizedStrings_[key];
                }

                return text;
            }
        }

        /// <summary>
        /// Restricts the types read from a culture dictionary file to string dictionaries
        /// </summary>
        private sealed class CultureDictionaryBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Unexpected type in culture dictionary: " + typeName);
                }

                return type;
            }

            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }

                if (type.Assembly != typeof(string).Assembly)
                {
                    return false;
                }

                if (type != typeof(string) && type.Namespace != "System.Collections.Generic")
                {
                    return false;
                }

                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowed(argument))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        #region Members

        /// <summary>
        /// The current culture
        /// </summary>
        private string CurrentCulture_ = "";

        /// <summary>
        /// List of localized strings per control
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> CultureDictionary_;

        /// <summary>
        /// PictureBox Dictionary
        /// </summary>
        private Dictionary<string, PictureBoxInfo> PictureDictionary = null;

        /// <summary>
        /// The synch object
        /// </summary>
        private object SynchObj_ = new object();

        #endregion

        /// <summary>
        /// Apply the resources to all the control - Form elements.
        /// </summary>
        /// <param name="obj">the control to be localized</param>
        protected override void ApplyResourcesImp(Control obj)
        {
            // The lock serializes dictionary loading and control updates across callers.
            // GetImageImpl does not take it, so its lazy picture load can run alongside these
            // methods.
            Monitor.Enter(SynchObj_);

            try
            {
                LoadCultureDictionaryIfNeeded();
                // The picture dictionary is loaded once per instance. If it loaded empty, it
                // stays null and is retried on the next call.
                LoadPictureDictionaryIfNeeded();               
                ApplyResourcesToControl(obj);
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
            }
            finally
            {
                Monitor.Exit(SynchObj_);
            }
        }

        /// <summary>
        /// Get a localized string based on the UI culture - for elements like message boxes
        /// </summary>
        /// <param name="obj">Control</param>
        /// <param name="key">Key</param>
        /// <returns>The localized text</returns>
        protected override string GetLocalizedStringImpl(Control obj, string key)
        {
            string retVal = null;
            Monitor.Enter(SynchObj_);
            try
            {
                var type = obj.GetType();
                var resources = new ComponentResourceManager(type);
                // The compiled resource value is the fallback. A dictionary entry for the same key
                // replaces it.
                retVal = resources.GetString(key);

                if (LoadCultureDictionaryIfNeeded())
                {
                    // The dictionary key is "<assembly name>.<namespace>.<type name>". For
                    // example, assembly "App" with type "App.UI.MainForm" gives
                    // "App.App.UI.MainForm". The same format is built in GetLocalizedStringsImpl
                    // and ApplyResourcesToControl, and all three must stay in step.
                    string typeKey = type.Assembly.GetName().Name + "." + type.Namespace + '.' + type.Name;
                    if (CultureDictionary_.ContainsKey(typeKey))
                    {
                        var typeDictionary = CultureDictionary_[typeKey];
                        if (typeDictionary.ContainsKey(key))
                        {
                            retVal = typeDictionary[key];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
            }
            finally
            {
                Monitor.Exit(SynchObj_);
            }

            return retVal;
        }

        /// <summary>
        /// Return the localized strings as a single object
        /// </summary>
        protected override ILocalizedStrings GetLocalizedStringsImpl(Control obj)
        {
            ILocalizedStrings localizedStrings = null;

            Monitor.Enter(SynchObj_);

            try
            {
                Type type = obj.GetType();
                ComponentResourceManager resources = new ComponentResourceManager(type);

                if (LoadCultureDictionaryIfNeeded())
                {
                    string typeKey = type.Assembly.GetName().Name + "." + type.Namespace + '.' + type.Name;
                    if (CultureDictionary_.ContainsKey(typeKey))
                    {
                        // If an exception is thrown before assignment, null is returned after the
                        // exception is logged.
                        localizedStrings = new LocalizedStrings(CultureDictionary_[typeKey], resources);
                    }
                    else
                    {
                        localizedStrings = new LocalizedStrings(resources);
                    }
                }
                else
                {
                    localizedStrings = new LocalizedStrings(resources);
                }
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
            }
            finally
            {
                Monitor.Exit(SynchObj_);
            }

            return localizedStrings;
        }

        /// <summary>
        /// Get the Picture based on the name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected override Image GetImageImpl(string name)
        {
            LoadPictureDictionaryIfNeeded();

            Image picture = null;
            PictureBoxInfo pictureBoxInfo = null;

            if (PictureDictionary != null && PictureDictionary.TryGetValue(name, out pictureBoxInfo))
            {
                // The image is cloned so the caller owns and may dispose it. Unknown names, or no
                // dictionary at all, return null.
                picture = pictureBoxInfo.pictureBox.Image.Clone() as Image;
            }

            return picture;
        }

        #region private methods

        /// <summary>
        /// Apply the resources to all the control - Form elements.
        /// </summary>
        /// <param name="obj">The control to be localized</param>
        private void ApplyResourcesToControl(Control obj)
        {
            Dictionary<string, string> typeDictionary = null;
            Dictionary<string, string> localizedTexts = null;

            if (CultureDictionary_ != null)
            {
                Type type = obj.GetType();
                string typeKey = type.Assembly.GetName().Name + "." + type.Namespace + '.' + type.Name;

                if (CultureDictionary_.ContainsKey(typeKey))
                {
                    typeDictionary = CultureDictionary_[typeKey];

                    // dictionary where we add all the localized texts
                    localizedTexts = new Dictionary<string, string>();
                }
                else
                {
                    LogMessages.LogError("No localization info found for " + typeKey);
                }
            }

            ApplyResourcesToControl(obj, typeDictionary, localizedTexts);

            // if there are some elements that are not Control(Text and similar)
            if (CultureDictionary_ != null && localizedTexts != null
                && (typeDictionary != null && localizedTexts.Keys.Count != typeDictionary.Keys.Count))
            {
                LocalizeNotControlElements(obj, typeDictionary, localizedTexts);
            }
        }

        /// <summary>
        /// Apply the resources to all the ToolStrip elements.
        /// </summary>
        /// <param name="obj">The control to be localized</param>
        private void LocalizeNotControlElements(Control obj, Dictionary<string, string> typeDictionary, Dictionary<string, string> localizedTexts)
        {
            var objType = obj.GetType();

            foreach (string key in typeDictionary.Keys)
            {
                if (!localizedTexts.ContainsKey(key))
                {
                    // "$this.Text" is the designer's key for the form's own caption.
                    if (key == "$this.Text")
                    {
                        obj.Text = typeDictionary[key];
                    }
                    else
                    {
                        bool found = false;
                        // Keys are split at the last dot into a field name and a public property
                        // name. For example, "menuItem1.Text" sets the Text property of the field
                        // menuItem1.
                        int index = key.LastIndexOf(".");
                        if (index != -1)
                        {
                            string parentPropertyFieldName = key.Substring(0, index);
                            string childPropertyName = key.Substring(index + 1);
                            // Public and non-public instance fields are searched only on the
                            // runtime type itself, so a field declared in a base class is not
                            // found.
                            var field = objType.GetField(parentPropertyFieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                            if (field != null)
                            {
                                var parentPropertyFieldValue = field.GetValue(obj);
                                if (parentPropertyFieldValue != null)
                                {
                                    Type parentPropertyFieldValueType = parentPropertyFieldValue.GetType();
                                    var prop = parentPropertyFieldValueType.GetProperty(childPropertyName, BindingFlags.Instance | BindingFlags.Public);
                                    if (prop != null)
                                    {
                                        try
                                        {
                                            prop.SetValue(parentPropertyFieldValue, typeDictionary[key], null);
                                            found = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMessages.Exception(ex);
                                        }
                                    }
                                }
                            }
                        }
                        if (!found)
                        {
                            LogMessages.LogError(string.Format("Failed to find corresponnding element for type {0} key {1}", objType.FullName, key));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Apply the resources to all the control - Form elements.
        /// </summary>
        /// <param name="obj">obj</param>
        /// <param name="typeDictionary">List of localized strings for the object</param>
        /// <param name="localizedTexts">List of localized strings for the object - where we keep track of which strings were already localized</param>
        private void ApplyResourcesToControl(Control obj, Dictionary<string, string> typeDictionary, Dictionary<string, string> localizedTexts)
        {
            if(typeDictionary != null && localizedTexts != null)
            {
                // Only the "<control name>.Text" key is used here. Keys found are marked in
                // localizedTexts so that the leftover pass can skip them.
                string key = obj.Name + ".Text";

                // if we have a translation for control's text
                if(typeDictionary.ContainsKey(key)) 
                {
                    obj.Text = typeDictionary[key];
                    // Only the key matters here; the null value is just a marker.
                    localizedTexts[key] = null;
                }
            }

            // if this is a picture box - just set the image
            if (obj != null && obj is PictureBox && PictureDictionary != null && PictureDictionary.ContainsKey(obj.Name))
            {
                var pictureBox = obj as PictureBox;
                // Each control gets its own clone, so disposing that image does not affect the
                // shared source picture.
                pictureBox.Image = PictureDictionary[pictureBox.Name].pictureBox.Image.Clone() as Image;
            }

            // apply for the other children
            foreach(Control child in obj.Controls)
            {
                ApplyResourcesToControl(child, typeDictionary, localizedTexts);
            }
        }

        /// <summary>
        /// Get the texts.bin file path associated with the given culture
        /// </summary>
        /// <param name="cultureName">Culture Name</param>
        /// <returns></returns>
        private string GetCultureDictionaryPath(string cultureName)
        {
            string cultureDictionaryPath = null;

            // first, check if the language files are overwritten in the extensions
            // that is, if there is a different localization package
            var package = PRIRETIA.ACE.LOG.Foundation.Private.Settings.ReadPackage(Core_Static);
            // A package location takes priority over the registry. Its file is used only if
            // "<Location>\<culture>\Texts.<culture>.bin" exists; otherwise the registry entry for
            // the culture decides.
            if (package.Location != null && package.Location != string.Empty)
            {
                cultureDictionaryPath = Path.Combine(package.Location, @"{0}\Texts.{1}.bin");
                // The culture name fills both placeholders. For example, "de-DE" gives
                // "<Location>\de-DE\Texts.de-DE.bin".
                cultureDictionaryPath = string.Format(cultureDictionaryPath, cultureName, cultureName);
                if (!File.Exists(cultureDictionaryPath))
                {
                    // overwriting issues - meaning it would take the localization files from the extension,
                    // in case we're looking for different language than english.
                    // So, Core-Static localization can't be overwritten !
                    cultureDictionaryPath = null;
                }
            }

            if (cultureDictionaryPath == null)
            {
                string cultureRegistryPath = string.Format(Languages_Name, cultureName);
                if (IntPtr.Size == 8)
                {
                    // On a 64-bit process, the path is lowercased and its "software" root is
                    // redirected to "software\wow6432node", so the 32-bit registry view is read.
                    // For example, "Software\PRIRETIA\ACE\Languages\fr-FR" becomes
                    // "software\wow6432node\priretia\ace\languages\fr-fr". Registry key names are
                    // case-insensitive, so lowercasing does not change which key is opened.
                    cultureRegistryPath = cultureRegistryPath.ToLower(CultureInfo.InvariantCulture);
                    // The check keeps the node from being inserted twice. Replace would also
                    // rewrite any later "software" segment in the path, not only the root.
                    if (!cultureRegistryPath.Contains(Software_Wow6432Node_Name))
                        cultureRegistryPath = cultureRegistryPath.Replace(Software_Name.ToLower(CultureInfo.InvariantCulture), Software_Wow6432Node_Name.ToLower(CultureInfo.InvariantCulture));
                }

                RegistryKey key = Registry.LocalMachine.OpenSubKey(cultureRegistryPath);
                if (key != null)
                {
                    // The registry Location value is taken as the full file path, not a folder. A
                    // missing or non-string value leaves the result null.
                    cultureDictionaryPath = key.GetValue(Location_Name) as string;
                    key.Close();
                }
            }

            return cultureDictionaryPath;
        }

        /// <summary>
        /// Load the localization dictionary for the current culture
        /// </summary>
        /// <returns>True if a culture dictionary is in use</returns>
        private bool LoadCultureDictionaryIfNeeded()
        {
            // A null UI culture is only reported, and the method still returns true with no
            // dictionary loaded.
            bool culturePresent = true;
            var currentCulture = Thread.CurrentThread.CurrentUICulture;
            if (currentCulture == null)
            {
                LogMessages.ReportNullObject("currentCulture");
            }
            else
            {
                string cultureToUse = currentCulture.Name;
                
                // it's almost impossible to have CurrentCulture_ as ACECultureInfo, because when asking for CurrentCulture or CurrentUICulture, the parent can be just CultureInfo
                if(currentCulture is ACECultureInfo)
                {
                    // A texts culture set on ACECultureInfo overrides the culture's own name when
                    // choosing the dictionary file.
                    cultureToUse = (currentCulture as ACECultureInfo).TextsCultureName;
                }

                // "en-US" is the built-in language and has no dictionary file. Choosing it drops
                // any loaded dictionary, and the method returns false so that only the compiled
                // resources are used.
                if (cultureToUse != "en-US")
                {
                    // A dictionary is reloaded only when the culture has changed. An unchanged
                    // non-English culture returns true even if its earlier load failed and left
                    // CultureDictionary_ null.
                    if (CurrentCulture_ != cultureToUse)
                    {
                        if (!LoadCultureDictionary(cultureToUse))
                        {
                            culturePresent = false;
                        }
                    }
                }
                else
                {
                    CultureDictionary_ = null;
                    CurrentCulture_ = cultureToUse;
                    culturePresent = false;
                }
            }

            return culturePresent;
        }

        /// <summary>
        /// Load the localization dictionary for the given culture
        /// </summary>
        /// <returns></returns>
        private bool LoadCultureDictionary(string cultureName)
        {
            string path = GetCultureDictionaryPath(cultureName);
            bool success = false;
            // The old dictionary and culture are cleared first. A failed load then leaves no stale
            // translations, and the next call tries to load again because CurrentCulture_ no
            // longer matches.
            CultureDictionary_ = null;
            CurrentCulture_ = "";
            if (path != null)
            {
                if (File.Exists(path))
                {
                    IFormatter formatter = new BinaryFormatter();
                    // The binder allows only types from the core library that are string or lie in
                    // System.Collections.Generic, together with arrays of them and generic
                    // arguments that pass the same check. Any other type in the stream aborts
                    // deserialization with a SerializationException.
                    formatter.Binder = new CultureDictionaryBinder();
                    // FileShare.Read lets another process read the same file at the same time.
                    using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A stream holding some other root type makes "as" yield null, which counts
                        // as a failed load.
                        CultureDictionary_ = formatter.Deserialize(stream) as Dictionary<string, Dictionary<string, string>>;
                        success = CultureDictionary_ != null;
                        if (success)
                            CurrentCulture_ = cultureName;
                    }
                }
                else
                {
                    LogMessages.LogError("No culture dictionary found " + path);
                }
            }

            return success;
        }

        private void LoadPictureDictionaryIfNeeded()
        {
            // Only a null dictionary triggers a reload. An empty load is stored as null, so it is
            // retried each time.
            if(PictureDictionary == null)
            {
                LoadPictureDictionary();
            }
        }

        /// <summary>
        /// Load the picture dictionary - for branding or localization
        /// </summary>
        private void LoadPictureDictionary()
        {
            Dictionary<string, PictureBoxInfo> pictureDictionary = new Dictionary<string, PictureBoxInfo>();
            List<PictureBoxInfo> pictureList = GetCombinedPicturesList();

            // An invalid list leaves the dictionary empty, so it is not loaded again and the texts
            // are still applied.
            if (IsPictureListValid(pictureList))
            {
                try
                {
                    Dictionary<string, string> systemConfiguration = GetSystemConfiguration();
                    
                    bool hasCategory, shouldAdd;
                    foreach (PictureBoxInfo pictureBoxInfo in pictureList)
                    {
                        // Pictures without a category act as defaults and always overwrite an
                        // earlier entry. Localized pictures are listed before branding ones, so an
                        // uncategorized branding picture replaces a localized default.
                        hasCategory = (null != pictureBoxInfo.categoryName);
                        shouldAdd = false;
                        if (hasCategory)
                        {
                            shouldAdd = IsPictureBoxCorrectConfig(systemConfiguration, pictureBoxInfo);
                        }

                        if (null != pictureBoxInfo.pbNames)
                        {
                            foreach (string pbName in pictureBoxInfo.pbNames)
                            {
                                if (!hasCategory)
                                {
                                    // if no tag, add only when not already added ( from Brandings ) -> will add default picture
                                    if (pictureDictionary.ContainsKey(pbName))
                                    {
                                        pictureDictionary[pbName] = pictureBoxInfo;
                                    }
                                    else
                                    {
                                        pictureDictionary.Add(pbName, pictureBoxInfo);
                                    }
                                }
                                else
                                {
                                    // A categorized picture counts only when the system
                                    // configuration matches it. A matching localized picture fills
                                    // only free names, while a matching branding picture
                                    // overwrites existing entries.
                                    if (shouldAdd)
                                    {
                                        // from local resources - all localized pictures
                                        if (!pictureDictionary.ContainsKey(pbName))
                                        {
                                            pictureDictionary.Add(pbName, pictureBoxInfo);
                                        }
                                        // from Brandings
                                        else if (pictureBoxInfo.isBranding)
                                        {
                                            // from pictures Branding - overwrite
                                            pictureDictionary[pbName] = pictureBoxInfo;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessages.Exception(ex, "Localization - ");
                }

                // An empty result is stored as null, so callers can test for null alone.
                if (pictureDictionary.Count == 0)
                {
                    pictureDictionary = null;
                }
            }

            PictureDictionary = pictureDictionary;
        }

        /// <summary>
        /// Combine pictures from Branding and Localized Pictures ( Strings Holder )
        /// </summary>
        /// <returns></returns>
        private List<PictureBoxInfo> GetCombinedPicturesList()
        {
            // user's branding pictures
            List<PictureBox> brandingPictures = Brandings.GetPictures();

            // localized pictures
            List<PictureBox> localizedPictures = GetPicturesFromStringHolder();

            // come up with a list of PictureBox that contain branding or localized pictures
            List<PictureBoxInfo> pictureList = new List<PictureBoxInfo>();

            string[] pbNames;
            string categoryName;
            string[] categoryValues;

            if (localizedPictures != null)
            {
                foreach (PictureBox picture in localizedPictures)
                {
                    try
                    {
                        ParseImageTag(picture, out pbNames, out categoryName, out categoryValues);
                        pictureList.Add(new PictureBoxInfo(picture, pbNames, categoryName, categoryValues, false));
                    }
                    catch (Exception ex)
                    {
                        LogMessages.Exception(ex);
                    }
                }
            }

            if (brandingPictures != null)
            {
                foreach (PictureBox picture in brandingPictures)
                {
                    try
                    {
                        ParseImageTag(picture, out pbNames, out categoryName, out categoryValues);
                        pictureList.Add(new PictureBoxInfo(picture, pbNames, categoryName, categoryValues, true));
                    }
                    catch (Exception ex)
                    {
                        LogMessages.Exception(ex);
                    }
                }
            }

            return pictureList;
        }

        /// <summary>
        /// Validate picture list - if there are duplicate entries, invalid tags etc
        /// </summary>
        /// <param name="pictureList">Picture List to validate</param>
        /// <returns>True if the list is valid</returns>
        private bool IsPictureListValid(List<PictureBoxInfo> pictureList)
        {
            bool retVal = true;

            Dictionary<string, string> names = new Dictionary<string, string>(); // name, category
            string nameCategory = null;

            foreach (PictureBoxInfo pictureBoxInfo in pictureList)
            {
                if (null != pictureBoxInfo.categoryName && null != pictureBoxInfo.pbNames)
                {
                    // Each name may belong to only one category across all pictures. Uncategorized
                    // pictures and pictures without names are not checked.
                    foreach (string name in pictureBoxInfo.pbNames)
                    {
                        if (!names.TryGetValue(name, out nameCategory))
                        {
                            names.Add(name, pictureBoxInfo.categoryName);
                        }
                        else
                        {
                            if (!nameCategory.Equals(pictureBoxInfo.categoryName))
                            {
                                retVal = false;

                                LogMessages.LogError(string.Format("Picture box {0} is invalid - {1} is in more than one category.", pictureBoxInfo.pictureBox.Name, name));
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get system configuration from Runtime component
        /// </summary>
        /// <returns>Collection of configuration types</returns>
        private Dictionary<string, string> GetSystemConfiguration()
        {
            Dictionary<string, string> systemConfig;
            IRTComponent runtime = Communications.ConnectToObject("Runtime") as IRTComponent;
            if (null == runtime)
            {
                throw new Exception("Cannot connect to Runtime from Localization");
            }

            var component = runtime.Get();
            // A copy of the configuration list is taken, so the lookups that follow do not depend
            // on the runtime's collection.
            systemConfig = new Dictionary<string, string>(component.ConfigurationType.ConfigurationTypeList);

            return systemConfig;
        }

        /// <summary>
        /// Parse Image Tag: 
        ///     category format: key1 = value1 | value2, key2 = value3 | value4
        ///     naming format: name = value1 | value2
        /// </summary>
        /// <param name="picture"></param>
        /// <param name="pbNames"></param>
        /// <param name="categoryName"></param>
        /// <param name="categoryValues"></param>
        private void ParseImageTag(PictureBox picture, out string[] pbNames, out string categoryName, out string[] categoryValues)
        {
            pbNames = null;
            categoryName = null;
            categoryValues = null;

            string tag = picture.Tag as string;
            
            if (null != tag && string.Empty != tag)
            {
                var keyValues = tag.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

                // A tag allows at most two comma-separated parts: one name part and one category
                // part. For example, "name = logo|icon, edition = pro|lite" gives names {logo,
                // icon}, category "edition", and values {pro, lite}.
                if (keyValues.Length > 2)
                {
                    throw new Exception(string.Format("{0} - Picture cannot belong to more than one category", picture.Name));
                }

                string[] keyValuePair;

                foreach (string keyValue in keyValues)
                {
                    keyValuePair = keyValue.Split(new char[] { '=' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // A part without exactly one '=' and text on both sides rejects the whole tag.
                    // The exception is caught by GetCombinedPicturesList, which then skips that
                    // picture.
                    if (null != keyValuePair && 2 == keyValuePair.Length)
                    {
                        if (keyValuePair[0].Trim().Equals("name", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Names are split on '|' and on spaces, and empty entries are removed.
                            // Category values keep empty entries, because the empty-entry option
                            // is not passed there.
                            pbNames = keyValuePair[1].Split(new char[] { '|', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        }
                        else
                        {
                            categoryName = keyValuePair[0].Trim();
                            categoryValues = keyValuePair[1].Split(new char[] { '|', ' ' });
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("{0} - Incorrect tag format", picture.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Get Pictures from Strings Holder configured for Localization
        /// </summary>
        /// <returns></returns>
        private List<PictureBox> GetPicturesFromStringHolder()
        {
            StringHolder stringHolder = new StringHolder();
            List<PictureBox> localizedPictures = new List<PictureBox>();

            foreach (Control control in stringHolder.Controls)
            {
                // Only top-level picture boxes on the holder are collected; nested controls are
                // not searched. An empty result returns null rather than an empty list.
                if (control is PictureBox && null != control)
                {
                    localizedPictures.Add(control as PictureBox);
                }
            }

            if (localizedPictures.Count != 0)
            {
                return localizedPictures;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Check if the picture is for the correct configuration
        /// </summary>
        /// <param name="systemConfig">System configuration</param>
        /// <param name="picture">Picture to check against the configuration</param>
        /// <returns></returns>
        private bool IsPictureBoxCorrectConfig(Dictionary<string, string> systemConfig, PictureBoxInfo picture)
        {
            string value;
            bool retVal = false;

            if(systemConfig.TryGetValue(picture.categoryName, out value) && picture.categoryValues != null)
            {
                foreach(string val in picture.categoryValues)
                {
                    // Values are compared ordinally and case-sensitively. A category key missing
                    // from the configuration means the picture is never chosen.
                    if (value.Equals(val))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }
    }

    #endregion
}
