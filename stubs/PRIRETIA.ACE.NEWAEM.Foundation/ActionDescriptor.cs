// Stands in for PRIRETIA.ACE.NEWAEM.Foundation.ActionDescriptor of the other program's action/event
// manager: an action named under the sink that carries it out. Only what 008 uses.
using System;

namespace PRIRETIA.ACE.NEWAEM.Foundation
{
	[Serializable]
	public class ActionDescriptor
	{
		string SinkName_;
		string Name_;
		public string Name
		{
			get { return Name_; }
		}
		public ActionDescriptor(string sinkName, string actionName)
		{
			SinkName_ = sinkName;
			Name_ = actionName;
		}
	}
}
