// Stand-in for the enums and flags of the outside PasswordBankClr library: the kinds of saved
// logons, of their fields and of how a field is filled at replay, and the answers of name checks.
namespace PasswordBankClr
{
	public enum RegType
	{
		RT_WEBREGISTRATION,
		RT_DIALOGREGISTRATION
	}

	/// <summary>
	/// Bits of Registration.mFlags, which is a plain uint.
	/// </summary>
	public static class RegFlags
	{
		public const uint IS_TEMPLATE = 0x1;
		public const uint IS_OTP = 0x2;
		public const uint NO_PWDVALUE = 0x4;
		public const uint SHOW_FLDNAMES = 0x8;
	}

	public enum AutoSubmitType
	{
		Default,
		No,
		NoWithDesktopFocus
	}

	/// <summary>
	/// Which frame a web registration submits through (WebRegistration.mUrl).
	/// </summary>
	public enum FrameUsage
	{
		IFRAME,
		FRAMESET
	}

	public enum CheckBoxState
	{
		CBS_UNCHECKED,
		CBS_CHECKED,
		CBS_INDETERMINATE
	}

	public enum FieldType
	{
		FT_TEXT,
		FT_PASSWORD,
		FT_MEMO,
		FT_RICHEDIT,
		FT_IECHECKBOX,
		FT_IECHECKBOX3STATE,
		FT_IEMULTISELLIST,
		FT_IECOMBOBOX,
		FT_IERADIOBUTTON,
		FT_IEPASSWORD,
		FT_NTCACHED1
	}

	/// <summary>
	/// What a field is filled with at replay: nothing remembered, the stored text, the Windows
	/// "username"/"domain"/"password", an OTP token id, an e-wallet item, the answer to a question,
	/// or an OTP code asked at replay.
	/// </summary>
	public enum FillType
	{
		FILL_SAME,
		FILL_UNIQUE,
		FILL_USERNAME,
		FILL_OTP,
		FILL_EWALLET,
		FILL_PROMPT,
		FILL_PROMPT_OTP
	}

	public enum CustomFieldType
	{
		CF_NONE,
		CF_CUSTOM
	}

	public enum ValidationResult
	{
		VR_OK,
		VR_EMPTY_NAME,
		VR_ALREADY_EXISTS,
		VR_BAD_CHARS
	}
}
