using QlClr;

namespace ControlCenter
{
	/// <summary>
	/// Access to a user's generated passwords (SPG) for the pages that let a field take one.
	/// </summary>
	public static class SpgSelector
	{
		/// <summary>
		/// A generated password as the lists show it.
		/// </summary>
		public class PasswordInfo
		{
			GenPwd.GeneratedPassword _record;

			public PasswordInfo(GenPwd.GeneratedPassword record)
			{
				_record = record;
			}

			public GenPwd.GeneratedPassword Record
			{
				get { return _record; }
			}

			public string Password
			{
				get { return _record.Password; }
			}

			public string WebSite
			{
				get { return _record.WebSite; }
			}
		}

		/// <summary>
		/// The user's generated passwords in the order the user holds them.
		/// </summary>
		public static PasswordsData GetUserPasswords(User user)
		{
			PasswordsData passwords = new PasswordsData();
			foreach (GenPwd.GeneratedPassword password in user.GeneratedPasswords)
				passwords.Add(new PasswordInfo(password));
			return passwords;
		}
	}
}
