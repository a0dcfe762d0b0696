using ControlCenter.Controls;

namespace PasswordBankAsm
{
	/// <summary>
	/// What the password bank's commands do to an entry of its list, a folder (PbFolder) or a
	/// registration (PbRegistration); each writes the change to the store and keeps the list in
	/// step.
	/// </summary>
	public interface IPbItem
	{
		void Delete();

		/// <summary>
		/// False when the name was refused; ipe is the edit box the name was typed in.
		/// </summary>
		bool Rename(string newName, InPlaceEditBox ipe);

		/// <summary>
		/// False when nothing (more) could be copied, e.g. at the free version's cap.
		/// </summary>
		bool Clone(PasswordBank page);

		void Move(bool up);

		/// <summary>
		/// The position in the page's list of all entries.
		/// </summary>
		int GetIndex();

		void MoveToFolder(PbFolder target);
	}
}
