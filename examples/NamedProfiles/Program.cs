/*
 * Builds a named profile for one display adapter and prints its settings and adapter list, then
 * builds five action descriptors and a hotkey attribute and prints their properties. All of it
 * runs in Main in a fixed order. The adapter composition is edited before it goes into the
 * profile. The profile's name and application are then reused by the profile and launch actions.
 */
using System;
using System.Windows.Forms;
using PRIRETIA.ACE.AEM.Actions.CCAA.Shared;
using PRIRETIA.ACE.AEM.Plugin.HotKeys.Shared;
using PRIRETIA.ACE.APM.Foundation;

namespace NamedProfiles
{
	// Builds a named profile and the descriptors of the actions that apply it, and prints them.
	class Program
	{
		static void Main()
		{
			NamedProfileAdapterComposition display = new NamedProfileAdapterComposition();
			display.CasteName = "Displays";
			display.AdapterName = "Display1";
			display.FriendlyName = "Main display";
			display.Aspects = new string[] { "Resolution", "Rotation", "Resolution" };
			// Aspects is edited after the array is assigned, so the adapter line printed below
			// shows whatever Aspects holds once both calls have run.
			display.AddAspect("ColorDepth");
			display.RemoveAspect("Rotation");

			NamedProfileDescriptor profile = new NamedProfileDescriptor();
			profile.Name = "Presentation";
			profile.Description = "Projector at 1024x768";
			profile.Application = "notepad.exe";
			profile.ApplicationLaunch = true;
			profile.Key = Keys.P;
			// Flags combine by bitwise or: Alt 1 | Control 2 gives 3, which prints below as "Alt,
			// Control".
			profile.Modifiers = HotKeyModifiers.Control | HotKeyModifiers.Alt;
			profile.Composition = new NamedProfileAdapterComposition[] { display };

			Console.WriteLine("Profile {0}: {1}", profile, profile.Description);
			Console.WriteLine("  launch {0}: {1}", profile.Application, profile.ApplicationLaunch);
			Console.WriteLine("  hotkey {0}+{1}: {2}", profile.Modifiers, profile.Key, profile.HasHotkey);
			Console.WriteLine("  all settings: {0}", profile.UseAllCCAASettings);
			foreach (NamedProfileAdapterComposition adapter in profile.Composition)
			{
				// string.Join puts ", " between the aspect names, so the whole list prints on one
				// line.
				Console.WriteLine("  {0}/{1} ({2}): {3}", adapter.CasteName, adapter.AdapterName, adapter.FriendlyName, string.Join(", ", adapter.Aspects));
			}

			// The profile and launch actions take the profile's name and application, so they
			// refer to the profile built above.
			ProfileActionDescriptor apply = new ProfileActionDescriptor(profile.Name);
			CasteActionDescriptor refresh = new CasteActionDescriptor("Displays", "Refresh", false);
			AdapterActionDescriptor rotate = new AdapterActionDescriptor("Displays", "Display1", "Rotate");
			AspectActionDescriptor resolution = new AspectActionDescriptor("Displays", "Display1", "Resolution", "Next", true);
			LaunchActionDescriptor launch = new LaunchActionDescriptor(profile.Application, "/p", "Start");
			Console.WriteLine("Profile action {0}", apply.ProfileName);
			Console.WriteLine("Caste action {0} of {1}, visible {2}", refresh.Name, refresh.CasteName, refresh.Visible);
			Console.WriteLine("Adapter action {0} ({1}) of {2}", rotate.Name, rotate.DisplayName, rotate.AdapterName);
			Console.WriteLine("Aspect action {0} of {1}, global {2}", resolution.Name, resolution.AspectName, resolution.Global);
			Console.WriteLine("Launch action {0}: {1} {2}", launch.Name, launch.ProgramName, launch.Parameters);

			// The string holds an aspect and an action separated by a bar, as in the Resolution
			// aspect action above; the next line prints the attribute's ActionName and
			// ActionAspect.
			HotKeyActionAttribute hotkey = new HotKeyActionAttribute("Resolution|Next", true);
			Console.WriteLine("Hotkey action {0} of aspect {1}, global {2}", hotkey.ActionName, hotkey.ActionAspect, hotkey.Global);
		}
	}
}
