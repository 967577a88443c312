/*
 * Checks that ExitHandlerStack runs handlers newest first in two cases: at process exit, by
 * running the example program with two arguments in a child process and reading its output, and at
 * application-domain unload, where handlers record their order in an environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ShutdownSupport
{
	public class ExitHandlerStackTests
	{
		[Fact]
		public void ProcessExitRunsHandlersNewestFirst()
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.exe"), "one two");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			// Main returns right after registering "one" then "two", so all output comes from the
			// exit handlers, with the newest ("two") printed first.
			Assert.Equal("two" + Environment.NewLine + "one" + Environment.NewLine, output);
		}

		[Fact]
		public void DomainUnloadRunsHandlersNewestFirst()
		{
			AppDomain domain = AppDomain.CreateDomain("unload", null, AppDomain.CurrentDomain.SetupInformation);
			domain.DoCallBack(new CrossAppDomainDelegate(ExitHandlerStackTests.RegisterTwo));
			// Environment variables belong to the whole process, so the other domain's handlers
			// can report back here; the variable stays unset until the unload.
			Assert.Null(Environment.GetEnvironmentVariable("ShutdownSupportTrace"));
			AppDomain.Unload(domain);
			// Handler "2" was registered last, so running newest first appends "2" before "1".
			Assert.Equal("21", Environment.GetEnvironmentVariable("ShutdownSupportTrace"));
		}

		private static void RegisterTwo()
		{
			ExitHandlerStack.Instance.Register((object sender, EventArgs e) => ExitHandlerStackTests.Trace("1"));
			ExitHandlerStack.Instance.Register((object sender, EventArgs e) => ExitHandlerStackTests.Trace("2"));
		}

		private static void Trace(string mark)
		{
			Environment.SetEnvironmentVariable("ShutdownSupportTrace", Environment.GetEnvironmentVariable("ShutdownSupportTrace") + mark);
		}
	}
}
