using QlClr;
using QlClr.Otp;

namespace ControlCenter
{
	/// <summary>
	/// Access to a user's one-time-password tokens for the pages that let a field take a code.
	/// </summary>
	public static class OtpSelector
	{
		/// <summary>
		/// A token as the lists show it.
		/// </summary>
		public class TokenInfo
		{
			Token _token;

			public TokenInfo(Token token)
			{
				_token = token;
			}

			public Token OtpToken
			{
				get { return _token; }
			}
		}

		/// <summary>
		/// The user's tokens in the order the user holds them.
		/// </summary>
		public static TokenInfoData GetOtpTokens(User user)
		{
			TokenInfoData tokens = new TokenInfoData();
			foreach (Token token in user.OtpTokens)
				tokens.Add(new TokenInfo(token));
			return tokens;
		}
	}
}
