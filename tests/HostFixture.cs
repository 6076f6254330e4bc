/*
 * Keeps one lazily created Host, first pointed at server web1.example.test, for every test, and
 * runs command lines through it with helpers for expected failures and for openssl runs that must
 * exit with 0.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Minonex.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
	// One host for all tests, as the control panel is one: the stand-ins' state is process-wide.
	public static class HostFixture
	{
		static Host s_host;

		public static Host Host
		{
			get
			{
				if (s_host == null)
				{
					s_host = new Host();
					s_host.Execute("server web1.example.test");
				}
				return s_host;
			}
		}

		public static object Run(string line)
		{
			try
			{
				return Host.Execute(line);
			}
			catch (TargetInvocationException e)
			{
				// Rethrowing the inner exception lets tests assert the type of the command's own
				// error, as callers of Error do with IsType.
				throw e.InnerException;
			}
		}

		public static void OpenSsl(string args, string dir = null)
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", args);
			info.WorkingDirectory = dir ?? "";
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			using (Process p = Process.Start(info))
			{
				// Draining the redirected error stream before WaitForExit keeps openssl from
				// blocking on a full pipe.
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		public static Exception Error(string line)
		{
			return Assert.ThrowsAny<Exception>(() => Run(line));
		}
	}
}
