/*
 * Adds a caste name and a Visible flag to ActionDescriptor. One constructor fixes the group to
 * "Caste Actions" and takes the visibility; the other takes the group string and sets Visible
 * true.
 */
using System;
using PRIRETIA.ACE.NEWAEM.Foundation;

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
	[Serializable]
	public class CasteActionDescriptor : ActionDescriptor
	{
		string CasteName_;
		public string CasteName
		{
			get { return CasteName_; }
		}
		bool Visible_;
		public bool Visible
		{
			get { return Visible_; }
		}
		public CasteActionDescriptor(string casteName, string actionName, bool visible)
			:base("Caste Actions", actionName)
		{
			CasteName_ = casteName;
			Visible_ = visible;
		}
		public CasteActionDescriptor(string casteName, string sinkName, string actionName)
			:base(sinkName, actionName)
		{
			CasteName_ = casteName;
			Visible_ = true;
		}
	}
}
