using System.Collections.ObjectModel;

namespace PasswordBankAsm
{
	/// <summary>
	/// The remembered values of a registration, as PwdbankRegfields.Summary lists them.
	/// </summary>
	public class SummaryData : ObservableCollection<PwdbankRegfields.SummaryInfo>
	{
	}
}
