/*
 * Covers named-profile adapter compositions, profile descriptors and the parsing of
 * HotKeyActionAttribute names. Aspects act as an ordered, case-sensitive set with no duplicates.
 * The Aspects getter hands out copies, and copy constructors share no aspect lists. A profile
 * stores its own copy of the first adapter of each name. Flags such as ApplicationLaunch and
 * HasHotkey are true only when the fields they depend on are set.
 */
using System.Windows.Forms;
using PRIRETIA.ACE.AEM.Actions.CCAA.Shared;
using PRIRETIA.ACE.AEM.Plugin.HotKeys.Shared;
using PRIRETIA.ACE.APM.Foundation;
using Xunit;

namespace ControlCenter.Tests
{
	// Libraries 007 (named profiles) and 008 (hotkey actions).
	public class LibrariesTests
	{
		/// <summary>
		/// Assigns through the Aspects setter, so any duplicates passed in collapse just as the
		/// setter test shows.
		/// </summary>
		static NamedProfileAdapterComposition Adapter(string name, params string[] aspects)
		{
			NamedProfileAdapterComposition adapter = new NamedProfileAdapterComposition();
			adapter.AdapterName = name;
			adapter.Aspects = aspects;
			return adapter;
		}

		// Adapter composition

		[Fact]
		public void AspectsAddOnceAndRemoveByExactName()
		{
			NamedProfileAdapterComposition adapter = Adapter("Display1");
			Assert.True(adapter.AddAspect("Resolution"));
			// A second add of the same name returns false and changes nothing.
			Assert.False(adapter.AddAspect("Resolution"));
			Assert.True(adapter.ContainsAspect("Resolution"));
			// Names compare case-sensitively, so "resolution" is neither found nor removed.
			Assert.False(adapter.ContainsAspect("resolution"));
			Assert.False(adapter.RemoveAspect("resolution"));
			Assert.True(adapter.RemoveAspect("Resolution"));
			Assert.False(adapter.ContainsAspect("Resolution"));
			// Removing an absent aspect returns false.
			Assert.False(adapter.RemoveAspect("Resolution"));
		}

		[Fact]
		public void AspectsSetCollapsesDuplicatesAndGetGivesACopy()
		{
			NamedProfileAdapterComposition adapter = Adapter("Display1", "Rotation", "Resolution", "Rotation");
			string[] aspects = adapter.Aspects;
			// Duplicates are dropped and the first occurrence keeps its place.
			Assert.Equal(new[] { "Rotation", "Resolution" }, aspects);
			// Writing into the returned array leaves the adapter unchanged, so the getter hands
			// out a copy.
			aspects[0] = "Other";
			Assert.True(adapter.ContainsAspect("Rotation"));
			adapter.Aspects = null;
			// A null assignment reads back as an empty array, not null.
			Assert.Empty(adapter.Aspects);
		}

		[Fact]
		public void CopiedAdapterSharesNoAspects()
		{
			NamedProfileAdapterComposition source = Adapter("Display1", "Rotation");
			NamedProfileAdapterComposition copy = new NamedProfileAdapterComposition(source);
			copy.AddAspect("Resolution");
			source.RemoveAspect("Rotation");
			// Each side's change is seen only by that side, so the copy constructor duplicates the
			// aspect list.
			Assert.Equal(new[] { "Rotation", "Resolution" }, copy.Aspects);
			Assert.Empty(source.Aspects);
		}

		[Fact]
		public void ProfileKeepsItsOwnCopyOfTheFirstAdapterOfEachName()
		{
			NamedProfileAdapterComposition first = Adapter("Display1", "Rotation");
			NamedProfileDescriptor profile = new NamedProfileDescriptor();
			profile.Composition = new[] { first, Adapter("Display1", "Resolution"), Adapter("Tv", "Overscan") };
			first.AddAspect("Gamma");
			profile.GetAdapterComposition("Tv").AddAspect("Gamma");

			Assert.Equal(2, profile.Composition.Length);
			Assert.Equal(new[] { "Rotation" }, profile.GetAdapterComposition("Display1").Aspects);
			Assert.Equal(new[] { "Overscan" }, profile.GetAdapterComposition("Tv").Aspects);
			Assert.Null(profile.GetAdapterComposition("Other"));
			// UseAllCCAASettings is true only while Composition is null.
			Assert.False(profile.UseAllCCAASettings);
			profile.Composition = null;
			Assert.True(profile.UseAllCCAASettings);
		}

		// HotKeyActionAttribute

		[Theory]
		[InlineData("Resolution|Next", "Resolution", "Next")]
		[InlineData("Next", "", "Next")]
		[InlineData("Resolution|Next|Extra", "Resolution", "Next")]
		[InlineData("|Next", "", "Next")]
		[InlineData("  ", "", "")]
		[InlineData(null, "", "")]
		public void ActionNameSplitsIntoAspectAndAction(string text, string aspect, string action)
		{
			// Text before the first '|' is the aspect and the next field is the action. Text
			// without '|' is all action, and anything after a second '|' is dropped. Blank or null
			// text gives two empty strings.
			HotKeyActionAttribute plain = new HotKeyActionAttribute(text);
			HotKeyActionAttribute withRegistry = new HotKeyActionAttribute(text, null, null, null);
			Assert.Equal(aspect, plain.ActionAspect);
			Assert.Equal(action, plain.ActionName);
			Assert.Equal(aspect, withRegistry.ActionAspect);
			Assert.Equal(action, withRegistry.ActionName);
			// A null registry location reads back as "".
			Assert.Equal("", withRegistry.RegistryLocation);
		}

		// NamedProfileDescriptor

		[Fact]
		public void ApplicationLaunchNeedsAnApplicationAndSurvivesACopyWithout()
		{
			NamedProfileDescriptor profile = new NamedProfileDescriptor();
			profile.ApplicationLaunch = true;
			// The flag reads false while no Application is set.
			Assert.False(profile.ApplicationLaunch);
			// The copy keeps the stored flag, so it turns true as soon as an Application is set.
			NamedProfileDescriptor copy = new NamedProfileDescriptor(profile);
			copy.Application = "notepad.exe";
			Assert.True(copy.ApplicationLaunch);
		}

		[Fact]
		public void HotkeyNeedsBothKeyAndModifiers()
		{
			NamedProfileDescriptor profile = new NamedProfileDescriptor();
			// HasHotkey needs both a key other than None and modifiers; clearing either one makes
			// it false.
			profile.Key = Keys.P;
			Assert.False(profile.HasHotkey);
			profile.Modifiers = HotKeyModifiers.Control;
			Assert.True(profile.HasHotkey);
			profile.Key = Keys.None;
			Assert.False(profile.HasHotkey);
		}
	}
}
