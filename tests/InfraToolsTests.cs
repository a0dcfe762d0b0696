/*
 * Checks InfraTools helpers and SettingsStorage by their results: finding an error code along an
 * exception's inner chain, string lookup in assembly tables, policy reads from the registry with
 * conversion and fallback, local settings, string truncation and byte-array comparison. Registry
 * tests use a name with a fresh GUID suffix, so runs cannot meet each other's values, and delete
 * the values they name in finally. StringSources is static, so the test that sets it restores null
 * for the others.
 */
using System;
using System.Collections.Generic;
using ControlCenter;
using Microsoft.Win32;
using Xunit;

namespace ControlCenter.Tests
{
	public class InfraToolsTests
	{
		/// <summary>
		/// The same subkey is written under LocalMachine and CurrentUser; the tests show GetPolicy
		/// reading the machine value and GetUserPolicy reading both.
		/// </summary>
		const string PolicyKey = @"SOFTWARE\Policies\ControlCenter";

		[Fact]
		public void HasCodeSearchesTheChainForAUInt32Code()
		{
			Exception inner = new Exception("inner");
			inner.Data["ERRCODE"] = 0xE72B000Eu;
			// The coded exception sits two levels below the one passed in, so HasCode must walk
			// InnerException.
			Exception outer = new Exception("outer", new Exception("middle", inner));

			Assert.True(InfraTools.HasCode(outer, 0xE72B000E));
			Assert.False(InfraTools.HasCode(outer, 0xE72B000F));

			Exception intCode = new Exception("int");
			intCode.Data["ERRCODE"] = unchecked((int)0xE72B000E);
			Assert.False(InfraTools.HasCode(intCode, 0xE72B000E));
		}

		[Fact]
		public void StringsComeFromTheAssemblyTablesAndUnknownKeysFromThemselves()
		{
			// ctlcntrv's own table is loaded on the first miss, though no source lists it.
			Assert.Equal("Code", InfraTools.GetString("ErrorCodeTitle"));

			// A module's table is loaded on the first miss, through its source.
			InfraTools.StringSources = new List<PageCache.AssemblySource> { new PageCache.AssemblySource(typeof(InfraToolsTests).Assembly, null) };
			// StringSources is shared by every caller, so finally puts back the null that other
			// tests expect.
			try
			{
				// The table's value holds a real line break, which GetString returns unchanged.
				Assert.Equal("First line\nSecond line", InfraTools.GetString("TestText"));
				// A key spelled like the table's heading comes back as itself, just as the unknown
				// key on the next line does.
				Assert.Equal("# A table for InfraToolsTests", InfraTools.GetString("# A table for InfraToolsTests"));
				Assert.Equal("NoSuchKey", InfraTools.GetString("NoSuchKey"));
			}
			finally
			{
				InfraTools.StringSources = null;
			}
		}

		[Fact]
		public void PoliciesConvertOrFallBackToTheirDefault()
		{
			// The GUID suffix keeps the value unique to this run.
			string name = "TestPolicy" + Guid.NewGuid().ToString("N");
			try
			{
				// Neither hive holds the value yet, so both reads give the default.
				Assert.Equal(4, InfraTools.GetPolicy(name, 4));
				Assert.Equal(4, InfraTools.GetUserPolicy(name, 4));

				using(RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
					key.SetValue(name, "7");
				Assert.Equal(7, InfraTools.GetPolicy(name, 4));
				Assert.Equal("7", InfraTools.GetPolicy(name, "0"));
				// No user value exists yet, so GetUserPolicy falls back to the machine's 7.
				Assert.Equal(7, InfraTools.GetUserPolicy(name, 4));

				using(RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
					key.SetValue(name, 0);
				// With machine "7" and user 0 both present, the user's 0 wins.
				Assert.Equal(0, InfraTools.GetUserPolicy(name));

				using(RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
					key.SetValue(name, "seven");
				// Text that cannot convert gives the default instead of throwing.
				Assert.Equal(4, InfraTools.GetPolicy(name, 4));
			}
			finally
			{
				using(RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
					key.DeleteValue(name, false);
				using(RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
					key.DeleteValue(name, false);
			}
		}

		[Fact]
		public void ALocalSettingWrittenAsLongReadsBackAsText()
		{
			// The password bank writes its favicon timestamp as long and reads it as a string.
			string name = "TestLocal" + Guid.NewGuid().ToString("N");
			// ToBinary packs the date into a long.
			long stamp = DateTime.Now.ToBinary();
			try
			{
				// Written as a long and read back as a string, the same number must parse out of
				// the text.
				InfraTools.SetLocalPolicy<long>(name, stamp);
				Assert.Equal(stamp, Int64.Parse(InfraTools.GetLocalPolicy<string>(name, "0")));
				Assert.Equal(stamp, InfraTools.GetLocalPolicy<long>(name, 0));
			}
			finally
			{
				using(RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ControlCenter"))
					key.DeleteValue(name, false);
			}
		}

		[Fact]
		public void LimitStringAndIsByteArrayEqual()
		{
			Assert.Equal("short", InfraTools.LimitString("short", 5, true));
			Assert.Equal("abcd...", InfraTools.LimitString("abcdefghij", 7, true));
			Assert.Equal("abcdefg", InfraTools.LimitString("abcdefghij", 7, false));

			Assert.True(InfraTools.IsByteArrayEqual(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
			Assert.False(InfraTools.IsByteArrayEqual(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
			// Arrays of different lengths are unequal even when one is a prefix of the other.
			Assert.False(InfraTools.IsByteArrayEqual(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
			// A null side gives false instead of throwing.
			Assert.False(InfraTools.IsByteArrayEqual(new byte[] { 1 }, null));
		}

		[Fact]
		public void SettingsStorageSavesWhatTheNextOneReads()
		{
			string policy = "TestCustom" + Guid.NewGuid().ToString("N");
			SettingsStorage settings = new SettingsStorage();
			// The top bit is set so that a value outside int's range must round-trip as uint.
			settings.AdminSecurity = 0x80000001;
			// 2 << 16 | 0x41 is 131137: the modifier sits in the high word and the key code in the
			// low word.
			settings.ScrollHotkey = (2 << 16) | 0x41;
			settings.SuccessSound = Constants.SoundNone;
			settings.FailureSound = @"C:\sounds\fail.wav";
			settings.SetCustomPolicy(policy, 1);
			try
			{
				settings.Save();

				// A fresh instance reads only what Save wrote, not the state of the first object.
				SettingsStorage read = new SettingsStorage();
				Assert.Equal(0x80000001u, read.AdminSecurity);
				Assert.Equal((2 << 16) | 0x41, read.ScrollHotkey);
				Assert.Equal("", read.SuccessSound);
				Assert.Equal(@"C:\sounds\fail.wav", read.FailureSound);
				// The custom policy is saved where GetPolicy reads the machine policies.
				Assert.Equal(1, InfraTools.GetPolicy(policy, 0));
			}
			finally
			{
				using(RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
					key.DeleteValue(policy, false);
			}
		}
	}
}
