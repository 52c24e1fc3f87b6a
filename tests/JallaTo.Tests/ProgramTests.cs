/*
 * These tests run JallaTo as a separate process through JallaToProcess and check what it prints
 * and how its TCP hub answers, using Client for the hub side. Most tests take a free port from
 * FreePort so that runs do not collide, and a test that starts two processes on one port stops the
 * first before starting the second. Each started process is ended with Stop, which also expects
 * exit code 0.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace ObvaRo.JallaTo.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void WithoutSignalFilePrintsUsage()
		{
			var jallaTo = new JallaToProcess();
			// Started with no arguments, the program is expected to print its usage and exit with
			// 0 without starting the hub.
			Assert.Equal(0, jallaTo.WaitForExit());
			Assert.Contains("Usage: JallaTo <signal data file 1>", jallaTo.Output);
		}

		[Fact]
		public void ConsoleSwitchesOverrideNLogConfig()
		{
			string port = "--port=" + JallaToProcess.FreePort();
			// No file named missing.txt exists, so no signals load and the warning appears;
			// --quiet must hide the start banner even though the NLog configuration would show it.
			var quiet = new JallaToProcess("--quiet", "--noscan", port, "missing.txt");
			quiet.WaitFor("WARNING: No IR signal data has been loaded.");
			quiet.Stop();
			Assert.DoesNotContain("=== Starting JallaTo", quiet.Output);

			// With both --quiet and --debug, the program is expected to report the conflict and
			// still start with the banner shown.
			var conflicting = new JallaToProcess("--quiet", "--debug", "--noscan", port, "missing.txt");
			conflicting.WaitFor("Can only specify one of the options --quiet, --verbose and --debug.");
			conflicting.WaitFor("=== Starting JallaTo (V1.0) ===");
			conflicting.Stop();
		}

		[Fact]
		public void InvalidPortAndMissingFileStillStartHubOnDefaultPort()
		{
			// With an invalid --port the hub falls back to 40000, so this test needs that port
			// free on the machine.
			var jallaTo = new JallaToProcess("--port=abc", "--noscan", "missing.txt");
			jallaTo.WaitFor("Listening on port 40000");
			jallaTo.Stop();
			Assert.Contains("Invalid port given: 'abc'. Using default of 40000", jallaTo.Output);
			Assert.Contains("WARNING: No IR signal data has been loaded.", jallaTo.Output);
		}

		[Fact]
		public void HubSendsSignalsFromXmlAndTextFilesToOneClient()
		{
			int port = JallaToProcess.FreePort();
			var xml = WriteFile(".xml", "<Signals><Dataset name=\"TV\"><Signal name=\"Power\">0000 006D</Signal></Dataset></Signals>");
			var txt = WriteFile(".txt", "Amp, Volume Up, 0000 0070\n");
			// Without --noscan the stub search opens the device ObvaRo-1, and --conns=1 lets the
			// hub admit only one client.
			var jallaTo = new JallaToProcess(xml, txt, "--verbose", "--conns=1", "--port=" + port);
			jallaTo.WaitFor("Listening on port");
			using (var client = new Client(port))
			{
				Assert.Equal("JallaTo (1.0), ObvaRoHubCore (1.0)", client.Greeting);
				Assert.Equal("OK", client.Send("TV, Power"));
				// The device output shows up only in the process log, so the test polls for it
				// after each OK.
				jallaTo.WaitFor("ObvaRo-1 output TV, Power: 0000 006D");
				Assert.Equal("OK", client.Send("Amp, Volume Up"));
				jallaTo.WaitFor("ObvaRo-1 output Amp, Volume Up: 0000 0070");
				// TV, Mute is in neither file, so the hub answers with an error.
				Assert.StartsWith("ERROR", client.Send("TV, Mute"));
				// The first client is still open and already admitted, so the second is refused in
				// its greeting.
				using (var second = new Client(port))
				{
					Assert.Equal("ERROR Too many connections", second.Greeting);
				}
			}
			jallaTo.Stop();
			Assert.Contains("Client sent: TV, Power", jallaTo.Output);
		}

		[Fact]
		public void NoscanSendsOnlyOnConfiguredDevices()
		{
			int port = JallaToProcess.FreePort();
			var txt = WriteFile(".txt", "Amp, Mute, 0000 0071\n");
			// The blank lines in the config file are skipped, so only Lounge is opened.
			var configured = new JallaToProcess(txt, "--noscan", "--config=" + WriteFile(".cfg", "Lounge\n\n"), "--port=" + port);
			configured.WaitFor("Listening on port");
			using (var client = new Client(port))
			{
				Assert.Equal("OK", client.Send("Amp, Mute"));
			}
			configured.WaitFor("Lounge output Amp, Mute: 0000 0071");
			configured.Stop();

			// The first process has stopped and freed the port; with --noscan and no config no
			// device is open, so sending fails.
			var unconfigured = new JallaToProcess(txt, "--noscan", "--port=" + port);
			unconfigured.WaitFor("Listening on port");
			using (var client = new Client(port))
			{
				Assert.StartsWith("ERROR", client.Send("Amp, Mute"));
			}
			unconfigured.Stop();
		}

		private static string WriteFile(string extension, string text)
		{
			// The extension decides how SignalDbService parses the file: .xml as datasets of
			// signals, anything else as comma-separated lines.
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
			File.WriteAllText(path, text);
			return path;
		}

		private class Client : IDisposable
		{
			private readonly TcpClient tcpClient;
			private readonly StreamReader reader;
			private readonly StreamWriter writer;

			public Client(int port)
			{
				// The receive timeout makes a missing reply throw instead of hanging the test.
				tcpClient = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
				reader = new StreamReader(tcpClient.GetStream());
				writer = new StreamWriter(tcpClient.GetStream()) { AutoFlush = true };
				// The hub writes one greeting line as soon as it serves a connection, either its
				// AppInfo or a refusal.
				Greeting = reader.ReadLine();
			}

			public string Greeting { get; }

			/// <summary>
			/// The hub answers every request line with exactly one reply line, so reading one line
			/// after each write keeps the two in step.
			/// </summary>
			public string Send(string line)
			{
				writer.WriteLine(line);
				return reader.ReadLine();
			}

			public void Dispose()
			{
				tcpClient.Dispose();
			}
		}
	}
}
