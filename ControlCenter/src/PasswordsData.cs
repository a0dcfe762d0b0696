using System.Collections.ObjectModel;

namespace ControlCenter
{
	/// <summary>
	/// A list of generated passwords (SpgSelector.GetUserPasswords).
	/// </summary>
	public class PasswordsData : ObservableCollection<SpgSelector.PasswordInfo>
	{
	}
}
