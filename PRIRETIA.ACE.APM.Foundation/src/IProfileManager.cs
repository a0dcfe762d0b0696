namespace PRIRETIA.ACE.APM.Foundation
{
    using PRIRETIA.ACE.CLI.Foundation;

    /// <summary>
    /// Provides profile creation, deletion, and application support.
    /// </summary>
    public interface IProfileManager
    {
        /// <summary>
        /// Saves the specified named profile to the XML settings store.
        /// </summary>
        /// <param name="namedProfile">The profile to create and save.</param>
        void CreateNamedProfile(NamedProfileDescriptor namedProfile);

        /// <summary>
        /// Deletes the specified profile from the XML settings store and disable its hotkey.
        /// </summary>
        /// <param name="profileName">Name of the profile to delete or remove.</param>
        void DeleteNamedProfile(string profileName);

        /// <summary>
        /// Applies the specified named profile.
        /// </summary>
        /// <param name="profileName">Name of the profile to apply.</param>
        void ApplyNamedProfile(string profileName);

        /// <summary>
        /// Applies the specified named profile to the specified adapter.
        /// </summary>
        /// <param name="profileName">Name of the profile to apply.</param>
        /// <param name="appliedCaste">Name of the caste to apply the specified profile.</param>
        /// <param name="appliedAdapter">Name of the adapter to apply the specified profile.</param>
        void ApplyNamedProfile(string profileName, string appliedCaste, string appliedAdapter);

        /// <summary>
        /// Applies the logon profile to the specified adapter.
        /// </summary>
        /// <param name="casteName">Name of the caste to apply the profile.</param>
        /// <param name="adapterName">Name of the adapter to apply the specified profile.</param>
        void ApplyLogonProfileToAdapter(string casteName, string adapterName);

        /// <summary>
        /// Applies the logon profile to the specified adapter.
        /// </summary>
        /// <param name="sCaste">Caste to apply the profile.</param>
        /// <param name="sAdapter">Adapter to apply the specified profile.</param>
        void ApplyLogonProfileToAdapter(SCaste sCaste, SAdapter sAdapter);

        /// <summary>
        /// Gets a listing of all the available named profiles.
        /// </summary>
        /// <returns>Returns a listing of all the available named profiles.  Do not modify the instances in this array as they are just copies.</returns>
        NamedProfileDescriptor[] GetNamedProfiles();

        /// <summary>
        /// Gets the current composition of CCAA settings.
        /// </summary>
        /// <param name="controllingOptions">Only settings from adapter's with the specified options are included.</param>
        /// <returns>The current CCAA settings in XML format.</returns>
        string GetCcaaComposition(ProfileControllingOptions controllingOptions);

        /// <summary>
        /// Attempts to revert any user changes that have been made to imported profiles since they were last imported.
        /// </summary>
        void RevertUserChangesInImportedProfiles();
    }
}
