using System;
using System.Collections.Generic;
using QlClr;
using Xunit;

namespace ControlCenter.Tests
{
	// The identity pages' rules that run without WPF: what DataSource derives from the user, the
	// licence and the pre-boot state, the sensor's notifications, and the pre-boot password captions.
	public class IdentityTests
	{
		/// <summary>
		/// Each test builds its own DataSource, but the records its UserIds reach sit in the one
		/// static Store.
		/// </summary>
		static DataSource NewDataSource()
		{
			return new DataSource( "ctlcntrv", null );
		}

		[Fact]
		public void UserNameIsPlainForThisMachineAndQualifiedForADomain()
		{
			DataSource ds = NewDataSource();
			// With the machine's own name as the domain, only the account name is shown; any other
			// domain gives "DOMAIN\name", as in "CORP\bob".
			ds.CurrentUserId = ds.BioFrame.GetUserId( "alice", Environment.MachineName );
			Assert.Equal( "alice", ds.UserName );
			ds.CurrentUserId = ds.BioFrame.GetUserId( "bob", "CORP" );
			Assert.Equal( "CORP\\bob", ds.UserName );
		}

		[Fact]
		public void EnrolmentFollowsTheRecordOfTheCurrentAccount()
		{
			// This needs CORP\enrolled to be missing from the state file at the start, since a
			// record left by an earlier run would make the first assertion fail.
			DataSource ds = NewDataSource();
			ds.CurrentUserId = ds.BioFrame.GetUserId( "enrolled", "CORP" );
			Assert.False( ds.IsUserEnrolled );
			ds.CurrentUserId.Enroll();
			Assert.True( ds.IsUserEnrolled );
			ds.CurrentUserId.Delete();
			Assert.False( ds.IsUserEnrolled );
		}

		[Fact]
		public void AnotherAccountEndsTheIdentificationButTheSameAccountKeepsIt()
		{
			DataSource ds = NewDataSource();
			ds.CurrentUserId = ds.BioFrame.GetUserId( "verified", "CORP" );
			ds.IdentifiedUser = ds.CurrentUserId.Enroll();
			ds.IsUserPrepared = true;
			ds.WindowsPassword = new System.Security.SecureString();
			try
			{
				// Store keys are "domain\name" compared ignoring case, so "corp\VERIFIED" is the
				// same account as "CORP\verified" and the identification stays.
				ds.CurrentUserId = ds.BioFrame.GetUserId( "VERIFIED", "corp" );
				Assert.True( ds.IsUserVerified );

				ds.CurrentUserId = ds.BioFrame.GetUserId( "other", "CORP" );
				Assert.Null( ds.IdentifiedUser );
				Assert.False( ds.IsUserPrepared );
				Assert.Null( ds.WindowsPassword );
			}
			finally
			{
				// Enroll wrote the record to the state file, so without this delete it would
				// outlast the test.
				ds.BioFrame.GetUserId( "verified", "CORP" ).Delete();
			}
		}

		[Fact]
		public void NoLicenceVerifiesSoTheProgramStaysUnlicensedAndNotFull()
		{
			BioFrame.GetBioFrame().SaveLicense( new byte[] { 1, 2, 3 } );
			DataSource ds = NewDataSource();
			Assert.False( ds.IsValidLicense );
			Assert.False( ds.IsFullVersion );
		}

		[Fact]
		public void PreBootSwitchesAreTheFramesSoTheUnlicensedVersionTurnsThemOff()
		{
			DataSource ds = NewDataSource();
			BioFrame frame = ds.BioFrame;
			try
			{
				frame.IsTBXEnabled = true;
				frame.IsPOAEnabled = true;
				Assert.True( ds.IsTBXEnabled );
				Assert.True( ds.IsPOAEnabled );

				ds.IsTBXEnabled = false;
				ds.IsPOAEnabled = false;
				Assert.False( frame.IsTBXEnabled );
				Assert.False( frame.IsPOAEnabled );
			}
			finally
			{
				// Both switches are turned back off even when an assertion fails, so later tests
				// start with them off.
				frame.IsTBXEnabled = false;
				frame.IsPOAEnabled = false;
			}
		}

		[Fact]
		public void PreBootPasswordsAreOfferedWhileTheBiosHasSlotsEvenWithoutPasswords()
		{
			DataSource ds = NewDataSource();
			Assert.True( ds.IsTBXVisible );
			Assert.DoesNotContain( TBXPasswordStatus.Available, ds.BioFrame.TBXPasswordStatuses );
			Assert.True( ds.IsTBXPassword );
		}

		[Fact]
		public void SensorNotificationsReachTheFeedbackDisplay()
		{
			DataSource ds = NewDataSource();
			List<string> changed = new List<string>();
			ds.PropertyChanged += ( sender, e ) => changed.Add( e.PropertyName );

			ds.BioFrame.Calibrate( 2 );

			Assert.Equal( "calibrated", ds.BioEvent.Id );
			// Only BioEvent notifications are counted, so other properties raised by the
			// calibration do not change the expected count of two.
			Assert.Equal( 2, changed.FindAll( name => name == "BioEvent" ).Count );
		}

		[Fact]
		public void PowerOnCaptionDependsOnTheSupervisorSlotAndDisksCountFromOne()
		{
			Assert.Equal( InfraTools.GetString( "TBXPasswordPwdSupervisor" ), TBXPasswordItem.GetPasswordCaption( 0, false ) );
			Assert.Equal( InfraTools.GetString( "TBXPasswordPwdPowerOn" ), TBXPasswordItem.GetPasswordCaption( 1, true ) );
			Assert.Equal( InfraTools.GetString( "TBXPasswordPwdUser" ), TBXPasswordItem.GetPasswordCaption( 1, false ) );
			// Slot 0 is the supervisor and slot 1 power-on or user, depending on the flag; disks
			// count from slot 2, so slot 3 gives disk 2.
			Assert.Equal( string.Format( InfraTools.GetString( "TBXPasswordPwdDisk" ), 2 ), TBXPasswordItem.GetPasswordCaption( 3, false ) );
		}
	}
}
