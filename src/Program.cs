/*
 * Console entry point that reads command-line switches, loads IR signal files into a
 * SignalDbService, starts an RrHubController on the chosen port and connection count, then blocks
 * until Ctrl+C before shutting down. Main sets up logging first, so that warnings raised while
 * parsing the other switches already use the chosen console level. It then builds a Program from
 * the arguments that do not start with "--". Run owns the controller and a ManualResetEvent. The
 * Ctrl+C handler only signals that event, and the thread waiting in Run then shuts down and exits
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using ObvaRo.ObvaRoHubCore;
using ObvaRo.Util;

namespace ObvaRo.JallaTo
{
	public class Program
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const int DEFAULT_NUMBER_SOCKETS = 20;
        public const int DEFAULT_PORT = 40000;

        private readonly string[] signalFiles;

		private ManualResetEvent completionWaitHandle;
		private RrHubController rrHubController;
		private SignalDbService signalService;

	    /// <summary>
	    /// Accepts both --config=file and --config="file" and captures either form into the same
	    /// "file" group, so --config="my cfg.xml" yields my cfg.xml without the quotes. The
	    /// unquoted form may not contain a quote character.
	    /// </summary>
	    private static readonly Regex configRegex = new Regex(@"^--config=((""(?<file>[^""]*?)"")|((?<file>[^""]*)))$");
        /// <summary>
        /// \w also matches letters and underscores, so --conns=abc matches here and is only
        /// rejected later by int.TryParse in Main.
        /// </summary>
        private static readonly Regex numSocketsRegex = new Regex(@"^--conns=(?<conns>[\w]+)$");
        private static readonly Regex portRegex = new Regex(@"^--port=(?<port>[\w]+)$");

		private static void Main(string[] args)
		{
			try
			{
                // Handle logging first.
			    bool quietOnConsole   = args.Any(arg => arg == "--quiet");
			    bool verboseOnConsole = args.Any(arg => arg == "--verbose");
			    bool debugOnConsole   = args.Any(arg => arg == "--debug");

                InitLogging(quietOnConsole, verboseOnConsole, debugOnConsole);

			    bool doObvaRoSearch = !args.Any(arg => arg == "--noscan");
			    // Only the first matching argument counts and later repeats are ignored. When no
			    // argument matches, the null-conditional leaves the value null and the default is
			    // kept.
			    string configFile = args.Select(arg => configRegex.Match(arg)).FirstOrDefault(m => m.Success)?.Groups["file"].Value;
			    string connsString = args.Select(arg => numSocketsRegex.Match(arg)).FirstOrDefault(m => m.Success)?.Groups["conns"].Value;
			    int numSockets = DEFAULT_NUMBER_SOCKETS;
			    string portString = args.Select(arg => portRegex.Match(arg)).FirstOrDefault(m => m.Success)?.Groups["port"].Value;
				int port = DEFAULT_PORT;
			    // int.TryParse writes 0 to numSockets on failure, so the default is restored
			    // before it is used. Negative or zero values that parse are passed through unchecked.
			    if (connsString != null && !int.TryParse(connsString, out numSockets))
			    {
			        logger.Warn("Invalid number of connections given: '{0}'. Using default of {1}", connsString, DEFAULT_NUMBER_SOCKETS);
			        numSockets = DEFAULT_NUMBER_SOCKETS;
			    }
                // The same applies to port: a failed parse leaves it 0, so DEFAULT_PORT is restored.
                // A parsed value is not range-checked.
                if (portString != null && !int.TryParse(portString, out port))
                {
                    logger.Warn("Invalid port given: '{0}'. Using default of {1}", portString, DEFAULT_PORT);
                    port = DEFAULT_PORT;
                }

                // Any argument starting with "--" is excluded here, so unrecognised switches are
                // silently ignored rather than treated as file names.
                var signalFiles = args.Where(arg => !arg.StartsWith("--"));
			    if (!signalFiles.Any())
			    {
			       PrintUsage();
			        return;
			    }

                var program = new Program(signalFiles.ToArray());
                program.Run(configFile, numSockets, port, doObvaRoSearch);
            }
            catch (Exception e)
            {
                // Exceptions from parsing or from Run end up on the console, not in the NLog
                // targets.
                Console.WriteLine(e);
            }
		}

	    public Program(string[] signalFiles)
	    {
	        this.signalFiles = signalFiles;
	        // The constructor only stores the file names; the files are loaded later in Run.
	        signalService = new SignalDbService();
	    }

	    private void Run(string configFile, int numSockets, int port, bool doObvaRoSearch)
		{
		    logger.Info("\n=== Starting JallaTo (V{0}.{1}) ===\n", 
                Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor);

		    // Signals are loaded before the controller is built. If none load, only a warning is
		    // logged and startup continues.
		    signalService.InitialLoadSignalsFromFiles(signalFiles);

		    if (!signalService.HaveSignalData)
            {
                logger.Warn("WARNING: No IR signal data has been loaded.");
            }
		    
            rrHubController = new RrHubController
                                  {
                                      SignalService = signalService,
                                      AppInfo = GetDllVersions(),
                                      SocketPort = port, 
                                      NumberConnections = numSockets
                                  };
	        // A failed Startup is logged but not rethrown, so the process still waits for Ctrl+C
	        // and then calls Shutdown on the controller.
	        try
	        {
                rrHubController.Startup(configFile, doObvaRoSearch);
            }
            catch (Exception e)
	        {
	            logger.Error(e.Message);
	            logger.Info(e);
	        }

            // Start shutdown sequence/wait for CLOSE message.
            completionWaitHandle = new ManualResetEvent(false);
            // Close cancels the default termination and releases the wait handle, so the cleanup
            // below runs on this thread before Environment.Exit(0).
            Console.CancelKeyPress += new ConsoleCancelEventHandler(Close);

            completionWaitHandle.WaitOne();
            Shutdown();
            Environment.Exit(0);
		}

        /// <summary>
	    /// Initial NLog settings are loaded from the config file - unless explicit overriden here.
	    /// </summary>
	    private static void InitLogging(bool quiet, bool verbose, bool debug)
	    {
            // Routes System.Diagnostics.Trace output into NLog at Error level.
            Trace.Listeners.Add(new NLogTraceListener { DefaultLogLevel = LogLevel.Error });

            // By default only log errors - unless overridden by command line arguments.
            RRTrace.sdkTraceSwitch.Level = TraceLevel.Error;
            RRTrace.asyncOutputTraceSwitch.Level = TraceLevel.Error;
            RRTrace.networkTraceSwitch.Level = TraceLevel.Error;

	        var overrideOptions = new[] { quiet, verbose, debug };
            // With no console switch, the rules loaded from the NLog config file are left as they
            // are.
            if (!overrideOptions.Any(o => o))
            {
                return;
            }

			// When two or more switches are given, only a warning is logged and none of them is
			// applied. For example, --quiet --debug keeps the config-file console level.
			if (overrideOptions.Where(o => o).Count() > 1)
			{
				logger.Warn("Can only specify one of the options --quiet, --verbose and --debug.");
				return;
			}

			var consoleTarget = LogManager.Configuration.FindTargetByName("coloredConsole");
			if (consoleTarget == null)
			{
				logger.Warn("Error in NLog.config - 'coloredConsole' target has not been found.");
			}

            // Remove pre-existing rule using console
			var consoleRule = LogManager.Configuration.LoggingRules.FirstOrDefault(cr => cr.Targets.Contains(consoleTarget));
			// Only the first rule that references the console target is removed before the
			// replacement is added.
			LogManager.Configuration.LoggingRules.Remove(consoleRule);

            // And now redefine depending on command line switches:
			if (quiet)
			{
				// The earlier checks guarantee that exactly one of these three branches runs:
				// quiet shows Warn and above, verbose shows Debug, and debug shows Trace.
				LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Warn, consoleTarget));
			}
			if (verbose)
			{
				LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, consoleTarget));
			}
			if (debug)
			{
				LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, consoleTarget));
			}
			LogManager.Configuration.Reload();
		}

        private static void PrintUsage()
        {
            logger.Warn("\n  Usage: JallaTo <signal data file 1> [<file 2> ...] [options]\n");
            logger.Warn("       <signal data file 1> : Name of XML or TXT signal data filename.");
            logger.Warn("                              At least one file must be given.");
            logger.Warn("              Options:");
            logger.Warn("              --quiet       : Prints out very few details of operation.");
            logger.Warn("              --verbose     : Prints out verbose details of operation.");
            logger.Warn("              --debug       : Prints out even more information.");
            logger.Warn("              --port        : The port to use for client connections (default = {0}).", DEFAULT_PORT);
            logger.Warn("              --conns       : The number of required client connections (default = {0}).", DEFAULT_NUMBER_SOCKETS);
            logger.Warn("              --noscan      : Do not search for ObvaRo hardware once started.");
            logger.Warn("              --config=file : Load configuration from file.");
        }

        /// <summary>
        /// Builds the application description that Run assigns to the controller's AppInfo.
        /// </summary>
        private string GetDllVersions()
		{
            Version prgVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // For example version 2.3 with a hub core of 4.1 gives "JallaTo (2.3), ObvaRoHubCore
            // (4.1)".
            var sb = new StringBuilder(string.Format("JallaTo ({0}.{1})", prgVersion.Major, prgVersion.Minor));
            sb.Append(string.Format(", ObvaRoHubCore ({0}.{1})", RrHubController.Version.Major, RrHubController.Version.Minor));
			return sb.ToString();
		}

	    private void Close(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            // Releases the WaitOne in Run. This handler itself does no shutdown work.
            completionWaitHandle.Set();
        }

		private void Shutdown()
		{
			logger.Info("JallaTo shutting down...");
			// The controller is shut down before all RedRat devices are disposed.
			rrHubController.Shutdown();
			RRUtil.DisposeOfAllRedRats();
		}
	}
}
