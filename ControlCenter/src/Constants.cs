namespace ControlCenter
{
	/// <summary>
	/// Names of policies and settings, with their defaults.
	/// </summary>
	public static class Constants
	{
		public const string UpgradeWebPage = "UpgradeWebPage";
		public const string UpgradeWebPageDefault = "http://localhost/upgrade.html";
		public const string RegisterWebPage = "RegisterWebPage";
		public const string RegisterWebPageDefault = "http://localhost/register.html";

		/// <summary>
		/// "1" when the program's own sign-on is the primary logon.
		/// </summary>
		public const string PSLOGON = "PSLogon";

		/// <summary>
		/// Sound settings: no sound, the system's sound, or else a file path.
		/// </summary>
		public const string SoundNone = "";
		public const string SoundSystem = "<system>";

		public static class Policies
		{
			public const string AllowTemplatesInAppLauncher = "AllowTemplatesInAppLauncher";
			public const string PbRefreshFavIcons = "PbRefreshFavIcons";
			public const string PbLastFavIconsRefresh = "PbLastFavIconsRefresh";
			public const string ZoomProviderAfterEnroll = "ZoomProviderAfterEnroll";
		}

		public static class Defaults
		{
			public const int AllowTemplatesInAppLauncher = 1;
			/// <summary>Days between favicon refreshes; 0 never.</summary>
			public const int PbRefreshFavIcons = 30;
			/// <summary>0 leaves the zoom provider alone.</summary>
			public const int ZoomProviderAfterEnroll = 0;
		}
	}
}
