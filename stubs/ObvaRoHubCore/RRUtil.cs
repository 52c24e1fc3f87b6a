// Stand-in for ObvaRo IR hardware and the maker's ObvaRo.Util library: no device is attached
// here, so an opened device only logs each signal it is given.
using System.Collections.Generic;
using NLog;

namespace ObvaRo.Util
{
	public static class RRUtil
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly HashSet<string> devices = new HashSet<string>();

		internal static void Open(string name)
		{
			lock (devices)
			{
				devices.Add(name);
			}
			logger.Info("Opened ObvaRo device {0}", name);
		}

		/// <summary>
		/// The stand-in search always finds one device.
		/// </summary>
		internal static void Search()
		{
			Open("ObvaRo-1");
		}

		/// <returns>false when no device is open.</returns>
		internal static bool Output(string dataset, string signal, string data)
		{
			lock (devices)
			{
				foreach (var name in devices)
				{
					logger.Info("{0} output {1}, {2}: {3}", name, dataset, signal, data);
				}
				return devices.Count > 0;
			}
		}

		public static void DisposeOfAllRedRats()
		{
			lock (devices)
			{
				foreach (var name in devices)
				{
					logger.Info("Closed ObvaRo device {0}", name);
				}
				devices.Clear();
			}
		}
	}
}
