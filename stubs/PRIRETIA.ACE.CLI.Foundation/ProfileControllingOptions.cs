// Stands in for PRIRETIA.ACE.CLI.Foundation.ProfileControllingOptions of the other program: the
// options that select which adapters' settings a profile covers. 007's IProfileManager only names
// it as a parameter type.
namespace PRIRETIA.ACE.CLI.Foundation
{
	public enum ProfileControllingOptions
	{
	}
}
