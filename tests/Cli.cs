using System;
using System.Diagnostics;
using System.IO;

namespace MainProject.Tests
{
	// Runs the built program as users do, one process a run, since it keeps its options in static fields.
	static class Cli
	{
		public static string Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MainProject.dll"));
			foreach (string arg in args)
				psi.ArgumentList.Add(arg);
			using (Process process = Process.Start(psi))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
