namespace ControlCenter
{
	/// <summary>
	/// A password and the form in which it is shown: one mask character per character, as a
	/// password box shows it.
	/// </summary>
	public class PasswordInput
	{
		public const char MaskChar = '\u25CF';

		public string Text { get; set; }

		public string MaskedText
		{
			get { return new string(MaskChar, Text == null ? 0 : Text.Length); }
		}
	}
}
