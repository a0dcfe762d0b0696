// Stands in for PRIRETIA.ACE.CLI.Foundation.SAdapter of the other program: one adapter of a caste.
// 007's IProfileManager only names it as a parameter type.
namespace PRIRETIA.ACE.CLI.Foundation
{
	public class SAdapter
	{
	}
}
