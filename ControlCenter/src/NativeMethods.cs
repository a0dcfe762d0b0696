namespace ControlCenter
{
	/// <summary>
	/// Values shared with the native parts of the product.
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// The state of the update check. The Status page uses the first three as its LED codes
		/// 0 to 2.
		/// </summary>
		public enum UPDATESTATE
		{
			UpdateNotAvailable,
			UpdateAvailable,
			UpdateIsChecked,
			UpdateAvailableIsChecked
		}
	}
}
