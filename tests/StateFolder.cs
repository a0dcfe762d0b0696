using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ControlCenter.Tests
{
	// The stand-ins QlClr and PasswordBankClr keep their state in the folder CONTROLCENTER_STATE_DIR
	// names. The tests get one of their own beside the test assembly, emptied when the assembly
	// loads (before any stand-in is used), so they never read an earlier run's state nor touch the
	// user's.
	static class StateFolder
	{
		[ModuleInitializer]
		internal static void Set()
		{
			string folder = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "state" );
			if( Directory.Exists( folder ) )
				Directory.Delete( folder, true );
			Environment.SetEnvironmentVariable( "CONTROLCENTER_STATE_DIR", folder );
		}
	}
}

namespace System.Runtime.CompilerServices
{
	// The compiler's mark of a module initializer, which .NET Framework 4.8 does not define.
	[AttributeUsage( AttributeTargets.Method )]
	sealed class ModuleInitializerAttribute : Attribute
	{
	}
}
