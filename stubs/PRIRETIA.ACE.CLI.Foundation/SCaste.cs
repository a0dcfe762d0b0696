// Stands in for PRIRETIA.ACE.CLI.Foundation.SCaste of the other program: a caste (a group of
// adapters). 007's IProfileManager only names it as a parameter type.
namespace PRIRETIA.ACE.CLI.Foundation
{
	public class SCaste
	{
	}
}
