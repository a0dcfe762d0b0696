// Stands in for PRIRETIA.ACE.AEM.Plugin.HotKeys.Shared.HotKeyModifiers of the other program's hotkey
// plug-in: the modifier keys of a global hotkey, as flags with the values RegisterHotKey takes.
// 007's "using AEM.Plugin.HotKeys.Shared;" inside namespace PRIRETIA.ACE.APM.Foundation finds it here.
using System;

namespace PRIRETIA.ACE.AEM.Plugin.HotKeys.Shared
{
	[Flags]
	public enum HotKeyModifiers
	{
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Windows = 8
	}
}
