// Stand-in for the signal store of the maker's ObvaRoHubCore library, which no registry serves:
// loads IR signal data from XML and TXT files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog;

namespace ObvaRo.ObvaRoHubCore
{
	public class SignalDbService
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly Dictionary<(string, string), string> signals = new Dictionary<(string, string), string>();

		public bool HaveSignalData
		{
			get { return signals.Count > 0; }
		}

		/// <summary>
		/// XML files hold &lt;Dataset name="..."&gt; elements of &lt;Signal name="..."&gt;data&lt;/Signal&gt;;
		/// any other file holds lines "dataset, signal, data".
		/// </summary>
		public void InitialLoadSignalsFromFiles(string[] signalFiles)
		{
			foreach (var file in signalFiles)
			{
				try
				{
					var loaded = file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
						? XDocument.Load(file).Descendants("Dataset").SelectMany(dataset => dataset.Elements("Signal")
							.Select(signal => new[] { (string)dataset.Attribute("name"), (string)signal.Attribute("name"), signal.Value })).ToList()
						: File.ReadAllLines(file).Select(line => line.Split(new[] { ',' }, 3).Select(part => part.Trim()).ToArray())
							.Where(parts => parts.Length == 3).ToList();
					foreach (var signal in loaded)
					{
						signals[(signal[0], signal[1])] = signal[2];
					}
					logger.Info("Loaded {0} signals from {1}", loaded.Count, file);
				}
				catch (Exception e)
				{
					logger.Error("Cannot load signal file {0}: {1}", file, e.Message);
				}
			}
		}

		internal string GetSignalData(string dataset, string signal)
		{
			return signals.TryGetValue((dataset, signal), out var data) ? data : null;
		}
	}
}
