/*
 * Tests AccuLineApi against a real install folder and an HKLM registry key. Each test starts with
 * no folder contents and no key, creates only what one check needs, and asserts the return codes.
 * xUnit builds a new instance for every test, so the constructor and Dispose wrap each test with
 * the same cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

using Microsoft.Win32;
using Xunit;

namespace AccuLine.Tests
{
	// Works on the install folder and registry key that AccuLineApi reads: run as root with
	// MONO_IOMAP=all, which maps \Northwind\AccuLine to /Northwind/AccuLine.
	public class AccuLineApiTests : IDisposable
	{
		private const string InstallDir = "/Northwind/AccuLine";
		private const string RegKeyName = @"SOFTWARE\WOW6432Node\Northwind Corporation\AccuLine";
		private readonly AccuLineApi api = new AccuLineApi();

		public AccuLineApiTests()
		{
			// Cleaning up first removes anything left by a run that stopped before Dispose.
			Dispose();
			Directory.CreateDirectory(InstallDir);
		}

		public void Dispose()
		{
			// false: a missing key is not an error, so cleanup works whether or not a test created
			// it.
			Registry.LocalMachine.DeleteSubKeyTree(RegKeyName, false);
			if (Directory.Exists(InstallDir))
			{
				Directory.Delete(InstallDir, true);
			}
		}

		[Fact]
		public void CheckInstalledAccuLineNeedsKeyFilesAndFolder()
		{
			// Reads the private list of required file names by reflection, so the test creates
			// exactly the names the check looks for.
			List<string> files = (List<string>)typeof(AccuLineApi).GetField("AccuLineFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(api);
			foreach (string file in files)
			{
				File.Create(Path.Combine(InstallDir, file)).Close();
			}
			Directory.CreateDirectory(Path.Combine(InstallDir, "dll"));
			// With every file and the dll folder present but no registry key, the result is -1.
			Assert.Equal(-1, api.CheckInstalledAccuLine());

			Registry.LocalMachine.CreateSubKey(RegKeyName).Close();
			Assert.Equal(0, api.CheckInstalledAccuLine());

			Directory.Delete(Path.Combine(InstallDir, "dll"));
			// Without the dll folder the result is -2, even though the key exists.
			Assert.Equal(-2, api.CheckInstalledAccuLine());

			Directory.CreateDirectory(Path.Combine(InstallDir, "dll"));
			// Removing just one listed file also brings the result back to -2.
			File.Delete(Path.Combine(InstallDir, files[files.Count - 1]));
			Assert.Equal(-2, api.CheckInstalledAccuLine());
		}

		[Fact]
		public void TryGetVersionReadsInstalledAccuLineApiDll()
		{
			string version;
			// With no AccuLineApi.dll in the folder, the call gives false and an empty version.
			Assert.False(api.TryGetVersion(out version));
			Assert.Equal("", version);

			Assembly built = typeof(AccuLineApi).Assembly;
			File.Copy(built.Location, Path.Combine(InstallDir, "AccuLineApi.dll"));
			Assert.True(api.TryGetVersion(out version));
			// The reported version must match the AssemblyFileVersion attribute of the copied
			// assembly.
			Assert.Equal(built.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, version);
		}

		[Fact]
		public void StartAccuLineRunsInstalledProgram()
		{
			Assert.False(api.StartAccuLine());

			string ran = Path.Combine(InstallDir, "ran");
			string exe = Path.Combine(InstallDir, "AccuLine.exe");
			// A shell script named AccuLine.exe touches a marker file, which shows the test that
			// it was run.
			File.WriteAllText(exe, "#!/bin/sh\ntouch " + ran + "\n");
			Process.Start("chmod", "+x " + exe).WaitForExit();
			Assert.True(api.StartAccuLine());
			// The script runs on its own, so the test checks for the marker up to 50 times, 100 ms
			// apart, which is about five seconds.
			for (int i = 0; i < 50 && !File.Exists(ran); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(ran));
		}

		[Fact]
		public void RemoteTakeSnapshotHandsCallsToHandlers()
		{
			RemoteTakeSnapshot remote = new RemoteTakeSnapshot();
			// With no handlers attached, both snapshot calls return -6002 and the readiness call
			// returns 0.
			Assert.Equal(-6002, remote.TakeSnapshot("a.bmp", true));
			Assert.Equal(-6002, remote.TakeSnapshotWithInfo("a.bmp", true, false));
			Assert.Equal(0, remote.GetAccuLineReady());

			List<string> calls = new List<string>();
			remote.OnAccuLineReady += () => 5;
			remote.OnTakeSnapshot += (filePath, first) => { calls.Add(filePath + " " + first); return 7; };
			remote.OnTakeSnapshotWithInfo += (filePath, first, OnlySnap) => { calls.Add(filePath + " " + first + " " + OnlySnap); return 8; };
			Assert.Equal(5, remote.GetAccuLineReady());
			Assert.Equal(7, remote.TakeSnapshot("a.bmp", true));
			Assert.Equal(8, remote.TakeSnapshotWithInfo("b.bmp", false, true));
			// Each handler receives the call's arguments unchanged, and its return value comes
			// back as the call's result.
			Assert.Equal(new[] { "a.bmp True", "b.bmp False True" }, calls);
		}
	}
}
