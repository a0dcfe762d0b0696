/*
 * Names an action after a profile under "Profile Actions"; ProfileName reads the inherited Name
 * rather than a field of its own.
 */
using System;

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
	[Serializable]
	public class ProfileActionDescriptor : PRIRETIA.ACE.NEWAEM.Foundation.ActionDescriptor
	{
		public string ProfileName
		{
			get { return Name; }
		}
		public ProfileActionDescriptor(string profileName)
			:base("Profile Actions", profileName)
		{}
	}
}
