/*
 * Adds an aspect name and a Global flag to the adapter descriptor. Both constructors file the
 * action under "Aspect Actions". The aspect name is stored apart and is not folded into the
 * composed action name.
 */
using System;
using PRIRETIA.ACE.NEWAEM.Foundation;

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
	[Serializable]
	public class AspectActionDescriptor : AdapterActionDescriptor
	{
		string AspectName_;
		public string AspectName
		{
			get { return AspectName_; }
		}
		bool Global_;
		public bool Global
		{
			get { return Global_; }
		}
		public AspectActionDescriptor(string casteName, string adapterName, string aspectName, string actionName, bool global)
			: base( casteName, adapterName, "Aspect Actions", actionName)
		{
			AspectName_ = aspectName;
			Global_ = global;
		}
		/// <summary>
		/// Global defaults to false here.
		/// </summary>
		public AspectActionDescriptor(string casteName, string adapterName, string aspectName, string actionName)
			: base( casteName, adapterName, "Aspect Actions", actionName)
		{
			AspectName_ = aspectName;
			Global_ = false;
		}
	}
}
