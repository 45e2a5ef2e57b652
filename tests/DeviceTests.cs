/*
 * Checks two singletons. Hardware's Init succeeds only once, and the status a Play call produces
 * comes back through onStatus on a later frame. ElraNoManager signs in only with a registry key
 * under HKCU naming a folder that holds vip.dll, and reads the user from environment variables on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElraNo;
using GHardware;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class DeviceTests
	{
		[Fact]
		public void HardwareInitsOncePlaysActsAndChecksDevices()
		{
			Hardware hardware = Hardware.GetInstance();
			List<int> reports = new List<int>();
			hardware.onStatus += (h, status) => reports.Add(status);
			Assert.Equal(0, hardware.Init());
			// A second Init returns -1.
			Assert.Equal(-1, hardware.Init());
			hardware.Play(7);
			Assert.True(Frames.Until(() => reports.Count == 1));
			Assert.Equal(7, reports[0]);
			Assert.True(hardware.CheckHardWareAvaliable(1));
			Assert.False(hardware.CheckHardWareAvaliable(2));
		}

		[Fact]
		public void SignInNeedsTheInstalledClientAndReadsItsUser()
		{
			// What the platform's installer leaves: the key, and vip.dll in the folder it names.
			string folder = Path.Combine(Path.GetTempPath(), "axplayer" + Guid.NewGuid().ToString("N"));
			// Makes sure SOFTWARE exists, then removes any earlier Velnelor tree so Init starts
			// without the key; false keeps a missing tree from throwing.
			Registry.CurrentUser.CreateSubKey("SOFTWARE").Close();
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Velnelor", false);
			ElraNoManager manager = ElraNoManager.GetInstance();
			Assert.Equal(-1, manager.Init());
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Velnelor\AxPlayer"))
			{
				key.SetValue("Path", folder);
			}
			Assert.Equal(-1, manager.Init());
			File.WriteAllText(folder + "\\vip.dll", "");
			Environment.SetEnvironmentVariable("VELNELOR_USER_ID", "12345");
			Environment.SetEnvironmentVariable("VELNELOR_USER_NAME", "ann");
			Environment.SetEnvironmentVariable("VELNELOR_GUID", "{0A1B-2C3D}");
			try
			{
				Assert.Equal(0, manager.Init());
				Assert.True(manager.IsLogin());
				Assert.True(manager.IsVelneLorUser());
				// A five-digit id comes back empty while the ten-digit one below is returned, and
				// the change is seen without another Init.
				Assert.Equal("", manager.GetUserID());
				Environment.SetEnvironmentVariable("VELNELOR_USER_ID", "1234567890");
				Assert.Equal("1234567890", manager.GetUserID());
				Assert.Equal("ann", manager.GetUserName());
				// The braces around the GUID are dropped.
				Assert.Equal("0A1B-2C3D", manager.GetUID());
				manager.UnInit();
				Assert.False(manager.IsLogin());
			}
			finally
			{
				File.Delete(folder + "\\vip.dll");
				Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Velnelor", false);
			}
		}
	}
}
