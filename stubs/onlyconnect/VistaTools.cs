// Stand-in for the outside onlyconnect library's VistaTools: only the version test the program
// calls.
using System;

namespace onlyconnect
{
	public static class VistaTools
	{
		/// <summary>
		/// Windows Vista (NT 6.0) or later.
		/// </summary>
		public static bool IsVista()
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
		}
	}
}
