using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// The operations an item (or the list's empty area) offers, in menu order, with the element
	/// their commands are sent to.
	/// </summary>
	public class Operations : ObservableCollection<EnhancedListBoxOperation>
	{
		IInputElement _commandTarget;

		public Operations(IInputElement commandTarget)
		{
			_commandTarget = commandTarget;
		}

		public Operations(IInputElement commandTarget, IEnumerable<EnhancedListBoxOperation> operations)
			: base(operations)
		{
			_commandTarget = commandTarget;
		}

		public IInputElement CommandTarget
		{
			get { return _commandTarget; }
		}
	}
}
