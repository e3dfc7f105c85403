// Stand-in for the AccuLine application (a camera program this project does not hold): it publishes
// the RemoteTakeSnapshot object that AccuLineApi calls, and writes a blank placeholder file for
// each snapshot. It takes no picture.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace AccuLine
{
	public static class Program
	{
		public static void Main()
		{
			// Started by a path with backslashes, as AccuLineApi starts it, Mono probes the current folder
			// for AccuLineApi.dll: it is loaded from the install folder instead.
			string dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Northwind\AccuLine\";
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => Assembly.LoadFrom(dir + new AssemblyName(e.Name).Name + ".dll");
			Listen();
		}

		private static void Listen()
		{
			using (Mutex mutex = new Mutex(true, "AccuLine"))
			{
				// false: Mono's IPC channels are not securable.
				ChannelServices.RegisterChannel(new IpcServerChannel("AccuLineProcess"), false);
				RemoteTakeSnapshot remote = new RemoteTakeSnapshot();
				remote.OnAccuLineReady += () => 5;//Ready to TakeSnapshot
				remote.OnTakeSnapshot += (filePath, first) => Snap(filePath);
				remote.OnTakeSnapshotWithInfo += (filePath, first, OnlySnap) => Snap(filePath);
				RemotingServices.Marshal(remote, "TakeSnapshot");
				Console.WriteLine("AccuLine stand-in listening on ipc://AccuLineProcess/TakeSnapshot");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		private static int Snap(string filePath)
		{
			File.Create(filePath).Close();
			return 0;
		}
	}
}
