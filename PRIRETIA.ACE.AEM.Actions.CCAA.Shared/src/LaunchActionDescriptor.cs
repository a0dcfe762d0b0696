/*
 * Describes an action that launches a program, filed under "Application Launch Actions". It keeps
 * the program name and its parameter string exactly as passed, with no check for null or empty
 * values.
 */
using System;
using PRIRETIA.ACE.NEWAEM.Foundation;

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
	[Serializable]
	public class LaunchActionDescriptor : ActionDescriptor
	{
		string ProgramName_;
		public string ProgramName
		{
			get { return ProgramName_; }
		}
		string Parameters_;
		public string Parameters
		{
			get { return Parameters_; }
		}
		public LaunchActionDescriptor(string programName, string parameters, string actionName)
			:base("Application Launch Actions", actionName)
		{
			ProgramName_ = programName;
			Parameters_  = parameters;
		}
	}
}
