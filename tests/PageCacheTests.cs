/*
 * Checks PageCache's static behaviour: mapping module enum values to loadable assemblies, the
 * preloader working through its source list, per-page preload filters, the cached source of each
 * module and page records that HKCU policy values can hide. The source cache lasts for the whole
 * process, so a module's first filter stays fixed for every later test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static ControlCenter.PageCache;
using PreloadType = ControlCenter.PageCache.AssemblySource.PageFilter.PreloadType;

namespace ControlCenter.Tests
{
	// The page cache's static part: module names, filters, records and policy-hidden pages.
	public class PageCacheTests
	{
		const string UserPolicyKey = @"SOFTWARE\Policies\ControlCenter";

		[Fact]
		public void EveryModuleButTheAbsentEWalletLoadsByTheNameThePageCacheHolds()
		{
			// ctlcntrv is this assembly itself, so its long name must match.
			Assert.Equal( typeof( PageCache ).Assembly.FullName, AssemblyInfo.GetLongAssemblyName( AssemblyInfo.AssemblyType.ctlcntrv ) );

			foreach ( AssemblyInfo.AssemblyType module in Enum.GetValues( typeof( AssemblyInfo.AssemblyType ) ) )
			{
				AssemblySource source = new AssemblySource( module, null );
				// Every enum value except aewallet must report its assembly as present.
				Assert.Equal( module != AssemblyInfo.AssemblyType.aewallet, source.TestPresence() );
			}

			// A value outside the enum throws instead of giving a name.
			Assert.Throws<NotSupportedException>( () => AssemblyInfo.GetLongAssemblyName( (AssemblyInfo.AssemblyType)99 ) );
		}

		// The list of sources is the preloader's queue, emptied as it goes; the absent aewallet,
		// listed as the main window lists it, must not stop it.
		[Fact]
		public void ThePreloaderPassesOverAnAbsentModule()
		{
			AssemblySource present = new AssemblySource( typeof( Assert ).Assembly, null );
			present.LoadStrings();		// so the preloader needs no GUI thread at its end
			// aewallet comes first, so the preloader must get past it to reach the present source.
			List<AssemblySource> sources = new List<AssemblySource> { GetAssemblySource( AssemblyInfo.AssemblyType.aewallet, null ), present };

			new DataSource( "ctlcntrv", sources );

			// The preloader empties the list as it goes; this waits up to 10 seconds for that.
			Assert.True( SpinWait.SpinUntil( () => sources.Count == 0, 10000 ) );
		}

		[Fact]
		public void FilterGivesListedPagesTheirTypeAndOthersTheDefault()
		{
			AssemblySource.PageFilter filter = AssemblySource.PageFilter.CreateStandardWithSomeNoSensor( "HandsPage", "Status" );

			// Pages named when the filter is built get the no-sensor type; others, such as Eula,
			// get the standard default.
			Assert.Equal( PreloadType.NoSensorPreload, filter.GetPreloadType( "HandsPage" ) );
			Assert.Equal( PreloadType.StandardPreload, filter.GetPreloadType( "Eula" ) );
			// Adding a page the filter already lists throws.
			Assert.Throws<ArgumentException>( () => filter.AddItem( "Status", PreloadType.NoLoad ) );
		}

		// The sources are cached for the process: no other test may ask for aalaunch's.
		[Fact]
		public void TheFirstFilterGivenForAModuleWins()
		{
			AssemblySource first = GetAssemblySource( AssemblyInfo.AssemblyType.aalaunch, new AssemblySource.PageFilter( PreloadType.NoPreload ) );
			AssemblySource second = GetAssemblySource( AssemblyInfo.AssemblyType.aalaunch, new AssemblySource.PageFilter( PreloadType.PriorityPreload ) );

			// The second request returns the cached source, so its filter is ignored.
			Assert.Same( first, second );
			Assert.Equal( PreloadType.NoPreload, second.GetPagePreloadType( "AppLauncher" ) );
		}

		[Fact]
		public void RecordsExistOnlyForTablePagesThatNoPolicyHides()
		{
			// An unknown page gives null rather than a record.
			Assert.Null( CreateRecord( "NoSuchPage" ) );

			PageRecord status = CreateRecord( "Status" );
			Assert.Equal( AssemblyInfo.AssemblyType.ctlcntrv, status.KnownAssembly );
			Assert.Equal( "Status", status.PageNameId );
			Assert.True( status.IsAlwaysAvailable );
			Assert.False( CreateRecord( "TPM" ).IsAlwaysAvailable );

			using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( UserPolicyKey ) )
			{
				// A value of 0 hides a page: StatusShow hides Status, and AsmaotpShow hides Otp
				// but not PbMain.
				key.SetValue( "StatusShow", 0 );
				key.SetValue( "AsmaotpShow", 0 );
			}
			try
			{
				Assert.Null( CreateRecord( "Status" ) );
				Assert.Null( CreateRecord( "Otp" ) );
				Assert.NotNull( CreateRecord( "PbMain" ) );
			}
			finally
			{
				using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( UserPolicyKey ) )
				{
					// DeleteValue without a false flag throws if the value is already gone.
					key.DeleteValue( "StatusShow" );
					key.DeleteValue( "AsmaotpShow" );
				}
			}
		}
	}
}
