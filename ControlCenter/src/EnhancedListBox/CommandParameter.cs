using System.Collections.Generic;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// What an operation's command gets: the Ids of the items it acts on and the operation's
	/// TargetId (e.g. the folder to move to).
	/// </summary>
	public class CommandParameter
	{
		IEnumerable<int> _ids;
		int _targetId;

		public CommandParameter(IEnumerable<int> ids, int targetId)
		{
			_ids = ids;
			_targetId = targetId;
		}

		public IEnumerable<int> Ids
		{
			get { return _ids; }
		}

		public int TargetId
		{
			get { return _targetId; }
		}
	}
}
