namespace PRIRETIA.ACE.APM.Foundation
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using AEM.Plugin.HotKeys.Shared;

    /// <summary>
    /// DTO for an named profile.
    /// </summary>
    [Serializable]
    public class NamedProfileDescriptor
    {
        #region Private fields.

        /// <summary>
        /// The name of the profile.
        /// </summary>
        private string Name_;

        /// <summary>
        /// The profile description.
        /// </summary>
        private string Description_;

        /// <summary>
        /// The adapter components of the profile.
        /// </summary>
        private Dictionary<string, NamedProfileAdapterComposition> Composition_;

        /// <summary>
        /// The path to the selected application.
        /// </summary>
        private string Application_;

        /// <summary>
        /// Does the profile appear in the system tray menu  flag?
        /// </summary>
        private bool AppearesInSystemTray_ = true;

        /// <summary>
        /// Does the profile have a desktop shortcut flag?
        /// </summary>
        private bool HasDesktopShortcut_;

        /// <summary>
        /// Does the profile appear in the Profiles sub-menu flag?
        /// </summary>
        private bool AppearesInProfilesMenu_ = true;

        /// <summary>
        /// The first portion of the global hot-key definition.
        /// </summary>
        private Keys Key_;

        /// <summary>
        /// The second portion of the global hot-key definition.
        /// </summary>
        private HotKeyModifiers Modifiers_;

        /// <summary>
        /// Application launch flag.
        /// </summary>
        private bool ApplicationLaunch_;

        /// <summary>
        /// Hotkey binding enabled flag.
        /// </summary>
        private bool HotkeyBindingEnabled_ = true;

        /// <summary>
        /// Importable flag.
        /// </summary>
        private bool Importable_;

        #endregion

        /// <summary>
        /// Gets or sets whether the global hotkey may be bound. It defaults to true, and both
        /// constructors keep it true unless it is copied from a source.
        /// </summary>
        public bool HotkeyBindingEnabled
        {
            get
            {
                return this.HotkeyBindingEnabled_;
            }

            set
            {
                this.HotkeyBindingEnabled_ = value;
            }
        }

        /// <summary>
        /// Reads as true only when an application path is also set. The setter stores the raw flag
        /// even while Application is null, so it takes effect once a path is assigned.
        /// </summary>
        public bool ApplicationLaunch
        {
            get
            {
                // A stored true with a null path still reads false here. That is why the copy
                // constructor reads the field and not this property.
                return this.Application != null && this.ApplicationLaunch_;
            }

            set
            {
                this.ApplicationLaunch_ = value;
            }
        }

        public string Name
        {
            get
            {
                return this.Name_;
            }

            set
            {
                this.Name_ = value;
            }
        }

        public string Description
        {
            get
            {
                return this.Description_;
            }

            set
            {
                this.Description_ = value;
            }
        }

        public string Application
        {
            get
            {
                return this.Application_;
            }

            set
            {
                this.Application_ = value;
            }
        }

        /// <summary>
        /// The field initialisers set this flag and AppearesInProfilesMenu to true, but the
        /// parameterless constructor sets both back to false. A new descriptor therefore starts
        /// hidden from the tray and the menu.
        /// </summary>
        public bool AppearesInSystemTray
        {
            get
            {
                return this.AppearesInSystemTray_;
            }

            set
            {
                this.AppearesInSystemTray_ = value;
            }
        }

        public bool HasDesktopShortcut
        {
            get
            {
                return this.HasDesktopShortcut_;
            }

            set
            {
                this.HasDesktopShortcut_ = value;
            }
        }

        public bool AppearesInProfilesMenu
        {
            get
            {
                return this.AppearesInProfilesMenu_;
            }

            set
            {
                this.AppearesInProfilesMenu_ = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a key and modifier have been defined for this profile.
        /// </summary>
        public bool HasHotkey
        {
            get
            {
                // Both parts are required: a key with no modifiers, or modifiers with no key,
                // counts as no hotkey.
                return this.Key_ != Keys.None && this.Modifiers_ != HotKeyModifiers.None;
            }
        }

        /// <summary>
        /// Gets or sets the first portion of the global hot-key definition.
        /// </summary>
        public Keys Key
        {
            get
            {
                return this.Key_;
            }

            set
            {
                this.Key_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the second portion of the global hot-key definition.
        /// </summary>
        public HotKeyModifiers Modifiers
        {
            get
            {
                return this.Modifiers_;
            }

            set
            {
                this.Modifiers_ = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the profile specifies all (available) CCAA options.
        /// </summary>
        public bool UseAllCCAASettings
        {
            get
            {
                // A null composition is the signal for "all settings". An empty array is
                // different: it gives an empty dictionary, so this returns false.
                return this.Composition_ == null;
            }
        }

        /// <summary>
        /// Gets or sets the profile composition (CCAA settings).
        /// </summary>
        public NamedProfileAdapterComposition[] Composition
        {
            // Returns a new array on each call, or null when the profile uses all settings. The
            // elements are the stored instances, not copies, so editing one changes this profile.
            get
            {
                NamedProfileAdapterComposition[] composition = null;
                if (this.Composition_ != null)
                {
                    // The caller get an array rather than the dictionary
                    composition = new NamedProfileAdapterComposition[this.Composition_.Count];
                    int index = 0;

                    foreach (NamedProfileAdapterComposition adapterComposition in this.Composition_.Values)
                    {
                        composition[index++] = adapterComposition;
                    }
                }

                return composition;
            }

            // Stores deep copies of the given items, so later changes to the caller's array or
            // items do not reach this profile.
            set
            {
                // Null resets the profile to "use all settings".
                if (value == null)
                {
                    this.Composition_ = null;
                    return;
                }

                if (this.Composition_ == null)
                {
                    // Welcome to a new adapter composition.
                    this.Composition_ = new Dictionary<string, NamedProfileAdapterComposition>(value.Length);
                }
                else
                {
                    // Adapter composition already exists, so reset it.
                    this.Composition_.Clear();
                }

                foreach (NamedProfileAdapterComposition adapterComposition in value)
                {
                    // Adapter names must be unique. If a name repeats, the first entry wins and
                    // later ones are dropped. A null AdapterName makes the dictionary throw.
                    if (!this.Composition_.ContainsKey(adapterComposition.AdapterName))
                    {
                        this.Composition_[adapterComposition.AdapterName] = new NamedProfileAdapterComposition(adapterComposition);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the profile is importable.
        /// </summary>
        public bool Importable
        {
            get
            {
                return this.Importable_;
            }

            set
            {
                this.Importable_ = value;
            }
        }

        /// <summary>
        /// NamedProfileDescriptor constructor.
        /// </summary>
        public NamedProfileDescriptor()
        {
            // Goes through the property, so it is the same as setting the dictionary to null,
            // meaning all settings are used.
            this.Composition = null;
            this.Name_ = null;
            this.Description_ = null;
            this.Application_ = null;
            this.AppearesInSystemTray_ = false;
            this.HasDesktopShortcut_ = false;
            this.AppearesInProfilesMenu_ = false;
            this.Key_ = Keys.None;
            this.Modifiers_ = HotKeyModifiers.None;
            this.ApplicationLaunch_ = false;
            this.HotkeyBindingEnabled_ = true;
            this.Importable_ = false;
        }

        /// <summary>
        /// NamedProfileDescriptor copy constructor.
        /// </summary>
        /// <param name="sourceProfileDescriptor">Source profile descriptor from which to copy construct.</param>
        public NamedProfileDescriptor(NamedProfileDescriptor sourceProfileDescriptor)
        {
            // The getter returns shared instances, but the setter copies each one. The new
            // descriptor therefore gets its own adapter compositions.
            this.Composition = sourceProfileDescriptor.Composition;
            this.Name_ = sourceProfileDescriptor.Name;
            this.Description_ = sourceProfileDescriptor.Description;
            this.Application_ = sourceProfileDescriptor.Application;
            this.AppearesInSystemTray_ = sourceProfileDescriptor.AppearesInSystemTray;
            this.HasDesktopShortcut_ = sourceProfileDescriptor.HasDesktopShortcut;
            this.AppearesInProfilesMenu_ = sourceProfileDescriptor.AppearesInProfilesMenu;
            this.Key_ = sourceProfileDescriptor.Key;
            this.Modifiers_ = sourceProfileDescriptor.Modifiers;
            // Reads the backing field so the raw launch flag survives the copy. The
            // ApplicationLaunch property would give false whenever Application is null.
            this.ApplicationLaunch_ = sourceProfileDescriptor.ApplicationLaunch_;
            this.HotkeyBindingEnabled_ = sourceProfileDescriptor.HotkeyBindingEnabled_;
            this.Importable_ = sourceProfileDescriptor.Importable_;
        }

        /// <summary>
        /// Gets the NamedProfileAdapterComposition instance for the specified adapter if one is present.
        /// </summary>
        /// <param name="adapterName">Desired adapter where name == adapterName.</param>
        /// <returns>Do not modify or change the returned value as it was returned by value.</returns>
        public NamedProfileAdapterComposition GetAdapterComposition(string adapterName)
        {
            // Gives back a copy, so changes to the result never reach this profile. It returns
            // null when the profile uses all settings or has no entry for the adapter. A null
            // adapterName throws once a composition exists.
            NamedProfileAdapterComposition verifiedAdapterComposition = null;
            if (this.Composition_ != null && this.Composition_.ContainsKey(adapterName))
            {
                verifiedAdapterComposition = new NamedProfileAdapterComposition(this.Composition_[adapterName]);
            }

            return verifiedAdapterComposition;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Returns null when no name is set, which can show as blank text in list controls.
            return this.Name;
        }
    }
}
