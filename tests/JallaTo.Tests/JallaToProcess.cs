using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ObvaRo.JallaTo.Tests
{
	/// <summary>
	/// Runs JallaTo as a user does, "dotnet JallaTo.dll ...", and stops it with SIGINT as Ctrl+C does.
	/// </summary>
	public class JallaToProcess
	{
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		public JallaToProcess(params string[] args)
		{
			var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JallaTo.dll"));
			Array.ForEach(args, startInfo.ArgumentList.Add);
			process = Process.Start(startInfo);
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void WaitFor(string text)
		{
			for (int i = 0; i < 300 && !Output.Contains(text); i++)
			{
				Thread.Sleep(100);
			}
			Assert.Contains(text, Output);
		}

		public int WaitForExit()
		{
			Assert.True(process.WaitForExit(30000), Output);
			process.WaitForExit();
			return process.ExitCode;
		}

		/// <summary>
		/// Sends SIGINT; the program logs its shutdown (where Info is shown) and exits with 0.
		/// </summary>
		public void Stop()
		{
			// Run attaches its Ctrl+C handler just after the hub has started.
			Thread.Sleep(500);
			kill(process.Id, 2);
			Assert.Equal(0, WaitForExit());
			if (Output.Contains("=== Starting JallaTo"))
			{
				Assert.Contains("JallaTo shutting down...", Output);
			}
		}

		[DllImport("libc")]
		private static extern int kill(int pid, int signal);
	}
}
