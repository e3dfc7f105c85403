/*
 * Checks whether the external imaging application is installed, starts it, reads the version of
 * its API library, and asks a running instance over .NET Remoting IPC to take a snapshot. The
 * install check reads a registry key, then a fixed list of files and folders under the 32-bit
 * Program Files folder. Both snapshot methods open an IPC client channel and probe a named mutex
 * to decide whether a launch is needed. They then either poll the remote object for readiness for
 * up to five seconds or call it at once. RemoteTakeSnapshot is the shared remote type whose events
 * the host process handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

using Microsoft.Win32;

namespace AccuLine
{
	public class AccuLineApi
	{
		/// <summary>
		/// Each name must exist directly in the install folder; the first one that is absent makes
		/// the check return -2.
		/// </summary>
		private readonly List<string> AccuLineFiles = new List<string> {
            "AccuLine LICENSE.txt",
            "AccuLine.exe",
            "AccuLine.exe.config",
            "AccuLineApi.dll",
			"ASControls.dll",
			"ASCore.dll",
			"ASDetectionFeatures.dll",
			"ASDirectShow.dll",
			"ASRendering.dll",
			"ASUndoManagement.dll",
			"BrCommonIpLib.dll",
			"BrCommonIpLibCLI.dll",
			"Chessboard.arx4",
			"Chessboard.ar3",
			"Chessboard.arxp",
            "DSLab.Core.dll",
			"eCAMFwSw.dll",
			"GT3Api.dll",
			"GTX4Api.dll",
			"GTXproApi.dll",
			"lc_DSL945D_SmallFOV.xml",
            "NLog.config",
            "NLog.dll",
            "opencv_world341.dll",
            "OpenCvSharp.Blob.dll",
            "OpenCvSharp.dll",
            "OpenCvSharp.Extensions.dll",
            "OpenCvSharp.UserInterface.dll",
			"RulerControl.dll"
		};

		private readonly List<string> AccuLineFolders = new List<string>
		{
			"dll"
		};

		private readonly string regKeyName = @"SOFTWARE\WOW6432Node\Northwind Corporation\AccuLine";
		/// <summary>
		/// Shared by StartAccuLine and both snapshot methods, so every launch uses this one
		/// executable path.
		/// </summary>
		private ProcessStartInfo accuLineProcessInfo = new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Northwind\AccuLine\AccuLine.exe");

		public delegate int TakeSnapshotEventHandler();
		public event TakeSnapshotEventHandler OnTakeSnapshot;

		public int CheckInstalledAccuLine()
		{
			return this.CheckFileExists();
		}

		/// <summary>
		/// Returns -1 when the registry key is absent, -2 at the first missing file or folder, and
		/// 0 otherwise. The key is only tested for presence and is disposed before the file scan.
		/// </summary>
		private int CheckFileExists()
		{
			using (RegistryKey software = Registry.LocalMachine.OpenSubKey(regKeyName))
			{
				if (software == null)
				{
					return -1;//AccuLine not installed
				}
			}

			string installDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Northwind\AccuLine";

			foreach (string file in AccuLineFiles)
			{
				if (!File.Exists(installDir + @"\" + file))
				{
					return -2;//file missing
				}
			}

			foreach (string dir in AccuLineFolders)
			{
				if (!Directory.Exists(installDir + @"\" + dir))
				{
					return -2;//directory missing
				}
			}

			return 0;//no error
		}

		public bool StartAccuLine()
		{
			try{
				// True only means the process was started, not that it is ready to take snapshots.
				Process.Start(accuLineProcessInfo);
			}
			catch //AccuLine not found or execution error
			{
				return false;
			}
			return true;
		}

		public bool TryGetVersion(out string version)
		{
			string dll = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Northwind\AccuLine\AccuLineApi.dll";
			// Set before the check so the out value is empty whenever false is returned.
			version = "";
			if (!File.Exists(dll))
			{
				return false;
			}
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(dll);
			version = info.FileVersion;
			return true;
		}

		public int TakeSnapshot(string filePath)
		{
			IpcClientChannel channel = new IpcClientChannel();
			ChannelServices.RegisterChannel(channel, true);
			// GetObject only builds a proxy and makes no connection. An absent server shows up
			// later, as exceptions in the polling loop or in the direct call.
			RemoteTakeSnapshot remote = (RemoteTakeSnapshot)Activator.GetObject(typeof(RemoteTakeSnapshot), @"ipc://AccuLineProcess/TakeSnapshot");

			int resultCode = 0;

			string mutexName = "AccuLine";
			using (Mutex mutex = new Mutex(false, mutexName))
			{
				bool isLocked = false;

				try
				{
					try
					{
						// A zero timeout tests the named mutex without waiting. Getting it means
						// no other process holds it at that moment, and an abandoned mutex also
						// counts as acquired.
						isLocked = mutex.WaitOne(0, false);
					}
					catch (AbandonedMutexException)
					{
						isLocked = true;
					}

					if (isLocked)
					{
						// The mutex is only a probe, so it is released at once. Clearing isLocked
						// keeps the finally block from releasing it a second time.
						mutex.ReleaseMutex();
						isLocked = false;

						//5秒間試行
						Stopwatch sw = new Stopwatch();
						sw.Start();
						Process.Start(accuLineProcessInfo);
						// Polls with no delay until status 5 arrives or 5000 ms pass. Each other
						// status overwrites resultCode, so a timeout returns the code from the
						// last poll. For example, status 4 throughout gives -2021, and a server
						// that never answers gives -6003.
						while (sw.ElapsedMilliseconds < 5000)
						{
							try
							{
								int ready = remote.GetAccuLineReady();
								if (ready == 2)//ConfirmationDialog is show (something modal window is opend)
								{
									resultCode = -6004;//AccuLine not ready error
								}
								else if (ready == 4)//NowSensing
								{
									resultCode = -2021;//Camera busy
								}
								else if (ready == 5)//Ready to TakeSnapshot
								{
									sw.Stop();
									// first is true because this call just launched the process.
									resultCode = remote.TakeSnapshot(filePath, true);
									break;
								}
								else
								{
									resultCode = -6003;//AccuLine not ready error
								}
							}
							catch
							{
								resultCode = -6003;//AccuLine not ready error
							}
						}
						sw.Stop();
					}
					else
					{
						// Another holder has the mutex, so the remote side is assumed to be
						// running and is called once, without polling, with first set to false.
						resultCode = remote.TakeSnapshot(filePath, false);
					}
				}
				finally
				{
					// 後始末
					if (isLocked)
					{
						mutex.ReleaseMutex();
					}
					mutex.Close();
					// Unregistering in finally lets a later call register a fresh channel.
					ChannelServices.UnregisterChannel(channel);
				}
			}

			return resultCode;
		}

		/// <summary>
		/// Same probe, launch and polling sequence as TakeSnapshot, but forwards to
		/// TakeSnapshotWithInfo with OnlySnap set to false.
		/// </summary>
		public int TakeSnapshotWithInfo(string filePath)
		{
			IpcClientChannel channel = new IpcClientChannel();
			ChannelServices.RegisterChannel(channel, true);
			RemoteTakeSnapshot remote = (RemoteTakeSnapshot)Activator.GetObject(typeof(RemoteTakeSnapshot), @"ipc://AccuLineProcess/TakeSnapshot");

			int resultCode = 0;

			string mutexName = "AccuLine";
			using (Mutex mutex = new Mutex(false, mutexName))
			{
				bool isLocked = false;

				try
				{
					try
					{
						isLocked = mutex.WaitOne(0, false);
					}
					catch (AbandonedMutexException)
					{
						isLocked = true;
					}

					if (isLocked)
					{
						mutex.ReleaseMutex();
						isLocked = false;

						//5秒間試行
						Stopwatch sw = new Stopwatch();
						sw.Start();
						Process.Start(accuLineProcessInfo);
						while (sw.ElapsedMilliseconds < 5000)
						{
							try
							{
								int ready = remote.GetAccuLineReady();
								if (ready == 2)//ConfirmationDialog is show (something modal window is opend)
								{
									resultCode = -6004;//AccuLine not ready error
								}
								else if (ready == 4)//NowSensing
								{
									resultCode = -2021;//Camera busy
								}
								else if (ready == 5)//Ready to TakeSnapshot
								{
									sw.Stop();
									resultCode = remote.TakeSnapshotWithInfo(filePath, true, false);
									break;
								}
								else
								{
									resultCode = -6003;//AccuLine not ready error
								}
							}
							catch
							{
								resultCode = -6003;//AccuLine not ready error
							}
						}

						sw.Stop();
					}
					else
					{
						resultCode = remote.TakeSnapshotWithInfo(filePath, false, false);
					}
				}
				finally
				{
					// 後始末
					if (isLocked)
					{
						mutex.ReleaseMutex();
					}
					mutex.Close();
					ChannelServices.UnregisterChannel(channel);
				}
			}

			return resultCode;
		}
	}

	/// <summary>
	/// Client calls through the proxy run the handlers that the host attached to these events. With
	/// no handler attached, the snapshot calls return -6002 and GetAccuLineReady returns 0. The
	/// polling loop treats that 0 as not ready and records -6003.
	/// </summary>
	public class RemoteTakeSnapshot : MarshalByRefObject
	{
		public delegate int AccuLineReadyEventHandler();
		public event AccuLineReadyEventHandler OnAccuLineReady;

		public delegate int TakeSnapshotEventHandler(string filePath, bool first);
		public event TakeSnapshotEventHandler OnTakeSnapshot;

		public int TakeSnapshot(string filePath, bool first)
		{
			if (this.OnTakeSnapshot == null)
			{
				return -6002;//AccuLine not ready error
			}
			return this.OnTakeSnapshot(filePath, first);
		}

		public delegate int TakeSnapshotWithInfoEventHandler(string filePath, bool first, bool OnlySnap);
		public event TakeSnapshotWithInfoEventHandler OnTakeSnapshotWithInfo;


		public int TakeSnapshotWithInfo(string filePath, bool first, bool OnlySnap)
		{
			if (this.OnTakeSnapshotWithInfo == null)
			{
				return -6002;//AccuLine not ready error
			}
			return this.OnTakeSnapshotWithInfo(filePath, first, OnlySnap);
		}
		public int GetAccuLineReady()
		{
			if (this.OnAccuLineReady == null)
			{
				return 0;
			}
			return this.OnAccuLineReady();
		}
		//無効期限を無限にする
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
