using System.Collections.ObjectModel;

namespace PasswordBankAsm
{
	/// <summary>
	/// The rows of the fields table of PwdbankRegfields, one per field of the registration.
	/// </summary>
	public class RegFieldsData : ObservableCollection<PwdbankRegfields.RegFieldInfo>
	{
	}
}
