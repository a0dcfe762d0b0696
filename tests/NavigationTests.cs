using System.ComponentModel;
using Xunit;

namespace ControlCenter.Tests
{
	// Navigation through the DataSource. Pages implement IPage, whose members name WPF types, so no
	// page loads under Mono: the rules that need a page (history, back, veto) are followed on
	// Windows only.
	public class NavigationTests
	{
		[Fact]
		public void GetPageGivesNullForAPageNoModuleHolds()
		{
			DataSource ds = new DataSource( "ctlcntrv", null );

			Assert.Null( ds.GetPage( "NoSuchPage" ) );
			Assert.Null( ds.GetPage( "EWallet" ) );		// its module aewallet is not installed
		}

		[Fact]
		public void ANullTargetLeavesTheCurrentPage()
		{
			DataSource ds = new DataSource( "ctlcntrv", null );
			bool changed = false;
			ds.PropertyChanged += delegate( object sender, PropertyChangedEventArgs e ) { changed = true; };

			ds.CurrentPage = ds.GetPage( "EWallet" );

			Assert.Null( ds.CurrentPage );
			Assert.Empty( ds.NavigatorList );
			Assert.False( changed );
		}
	}
}
