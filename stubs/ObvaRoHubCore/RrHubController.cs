// Stand-in for the hub of the maker's ObvaRoHubCore library, which no registry serves: clients
// send lines "dataset, signal" over TCP and the hub outputs those signals on the open devices.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;
using ObvaRo.Util;

namespace ObvaRo.ObvaRoHubCore
{
	public class RrHubController
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly List<TcpClient> clients = new List<TcpClient>();
		private TcpListener listener;

		public static Version Version
		{
			get { return typeof(RrHubController).Assembly.GetName().Version; }
		}

		public SignalDbService SignalService { get; set; }
		public string AppInfo { get; set; }
		public int SocketPort { get; set; }
		public int NumberConnections { get; set; }

		/// <param name="configFile">Names the devices to open, one a line; null or empty for none.</param>
		public void Startup(string configFile, bool doObvaRoSearch)
		{
			if (!string.IsNullOrEmpty(configFile))
			{
				foreach (var name in File.ReadAllLines(configFile).Select(line => line.Trim()).Where(name => name.Length > 0))
				{
					RRUtil.Open(name);
				}
			}
			if (doObvaRoSearch)
			{
				RRUtil.Search();
			}
			listener = new TcpListener(IPAddress.Any, SocketPort);
			listener.Start();
			logger.Info("Listening on port {0} for up to {1} connections", SocketPort, NumberConnections);
			new Thread(AcceptClients) { IsBackground = true }.Start();
		}

		public void Shutdown()
		{
			listener?.Stop();
			lock (clients)
			{
				clients.ForEach(client => client.Close());
			}
		}

		private void AcceptClients()
		{
			try
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					logger.Debug("Client connected from {0}", client.Client.RemoteEndPoint);
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// The listener has been stopped.
			}
		}

		private void Serve(TcpClient client)
		{
			bool admitted;
			lock (clients)
			{
				admitted = clients.Count < NumberConnections;
				if (admitted)
				{
					clients.Add(client);
				}
			}
			try
			{
				var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				if (!admitted)
				{
					writer.WriteLine("ERROR Too many connections");
					return;
				}
				writer.WriteLine(AppInfo);
				var reader = new StreamReader(client.GetStream());
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					logger.Debug("Client sent: {0}", line);
					writer.WriteLine(Send(line));
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
				Trace.WriteLineIf(RRTrace.networkTraceSwitch.TraceError, "Client connection error: " + e.Message);
			}
			finally
			{
				lock (clients)
				{
					clients.Remove(client);
				}
				client.Close();
			}
		}

		private string Send(string line)
		{
			var parts = line.Split(',').Select(part => part.Trim()).ToArray();
			if (parts.Length != 2)
			{
				return "ERROR Expected: dataset, signal";
			}
			var data = SignalService.GetSignalData(parts[0], parts[1]);
			if (data == null)
			{
				return "ERROR Unknown signal " + line;
			}
			return RRUtil.Output(parts[0], parts[1], data) ? "OK" : "ERROR No ObvaRo device is open";
		}
	}
}
