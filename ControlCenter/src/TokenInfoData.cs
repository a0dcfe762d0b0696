using System.Collections.ObjectModel;

namespace ControlCenter
{
	/// <summary>
	/// A list of OTP tokens (OtpSelector.GetOtpTokens).
	/// </summary>
	public class TokenInfoData : ObservableCollection<OtpSelector.TokenInfo>
	{
	}
}
