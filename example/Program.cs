/*
 * Runs each AccuLineApi call once, in order, and prints the result of each: the install check, the
 * version lookup and start, then both snapshot calls. The snapshot calls write to the path in the
 * first argument, or to snapshot.bmp.
 */
using System;

using AccuLine;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string filePath = args.Length > 0 ? args[0] : "snapshot.bmp";
			AccuLineApi api = new AccuLineApi();
			Console.WriteLine("CheckInstalledAccuLine: " + api.CheckInstalledAccuLine());
			string version;
			bool found = api.TryGetVersion(out version);
			Console.WriteLine("TryGetVersion: " + found + " " + version);
			Console.WriteLine("StartAccuLine: " + api.StartAccuLine());
			Snapshot("TakeSnapshot", () => api.TakeSnapshot(filePath));
			Snapshot("TakeSnapshotWithInfo", () => api.TakeSnapshotWithInfo(filePath));
		}

		/// <summary>
		/// An exception from a call is printed as its message, so a failed first snapshot still
		/// lets the second run.
		/// </summary>
		private static void Snapshot(string name, Func<int> call)
		{
			try
			{
				Console.WriteLine(name + ": " + call());
			}
			catch (Exception e)
			{
				Console.WriteLine(name + ": " + e.Message);
			}
		}
	}
}
