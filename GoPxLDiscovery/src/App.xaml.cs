using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using NLog;
using NLog.Config;
using NLog.Targets;
using GoPxLDiscovery.ViewModel;

namespace GoPxLDiscovery
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private DiscoveryViewModel _discoveryViewModel;
        private static Mutex _appMutex;
        private static NLog.LogLevel _originalLogLevel;

        /// <summary>
        /// When the application starts, parse any command-line arguments, set up the app mutex
        /// and initialize the main window (which also initializes the view model).
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs startupEvent)
        {
            // Logs and flushes before the process dies, so the crash record still reaches the log
            // targets.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogManager.GetLogger("GoPxLDiscovery").Error(e.ExceptionObject as Exception, $"Unhandled Exception");
                LogManager.Flush();
            };

            // Null timers mean no override was given on the command line.
            bool isMulti = false;
            bool isDebug = false;
            int? timer = null;
            int? ipTimer = null;

            // parse command-line arguments:
            if (startupEvent.Args.Length > 0)
            {
                foreach (string arg in startupEvent.Args)
                {
                    // Each argument is matched by substring, ignoring case, so prefixes such as
                    // "--" are optional. A later argument overrides an earlier one.
                    ParseArgument(arg, ref isMulti, ref timer, ref ipTimer, ref isDebug);
                }

                // refresh NLog configuration
                LogManager.Configuration = LogManager.Configuration;
            }

            Logger.Info("Starting app with arguments \"" + string.Join(" ", startupEvent.Args) + "\".");

            // determine original log level by checking every log level in descending order:
            _originalLogLevel = Logger.IsTraceEnabled ? NLog.LogLevel.Trace :
                Logger.IsDebugEnabled ? NLog.LogLevel.Debug :
                Logger.IsInfoEnabled ? NLog.LogLevel.Info :
                Logger.IsWarnEnabled ? NLog.LogLevel.Warn :
                NLog.LogLevel.Error;

            // increase logging verbosity if --debug argument was passed:
            if (isDebug && _originalLogLevel > NLog.LogLevel.Debug)
            {
                Logger.Info("Enabling debug logs.");

                // Verbosity is only ever raised here. Configurations already at Trace or Debug are
                // left alone, and every rule becomes Debug through Fatal.
                foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
                {
                    rule.SetLoggingLevels(NLog.LogLevel.Debug, NLog.LogLevel.Fatal);
                }
                LogManager.ReconfigExistingLoggers();
            }

            // create app mutex and prevent multi-run unless multiple --multi arguments were passed in:
            if (!isMulti)
            {
                // The "Global\\" prefix makes the name visible across user sessions. The assembly
                // must carry a GuidAttribute, or GetValue(0) throws.
                string mutexID = "Global\\" +
                          ((GuidAttribute)Assembly.GetExecutingAssembly().
                              GetCustomAttributes(typeof(GuidAttribute), true).
                              GetValue(0)).Value;

                // The mutex is kept in a static field so it stays open for the life of the
                // process.
                _appMutex = new Mutex(false, mutexID, out bool createdNew);

                if (!createdNew)
                {
                    // Exit is not yet subscribed here, so OnExit, which needs the view model,
                    // never runs for a rejected instance.
                    Current.Shutdown();

                    Logger.Warn("Shutdown. Another application is already running.");
                    return;
                }
            }

            Exit += OnExit;

            // view model initializes the discover and PxL packet classes
            // pass in any timer overrides that were passed in as start-up arguments:
            _discoveryViewModel = new DiscoveryViewModel(timer, ipTimer);

            // view model initializes the main window
            _discoveryViewModel.Initialize();
        }

        /// <summary>
        /// When the application is exiting (normally or abnormally), governed by this event handler.
        /// </summary>
        protected virtual void OnExit(object sender, EventArgs e)
        {
            // Order matters: LogManager.Shutdown comes last so the exit message is still written.
            _discoveryViewModel.Closing();     // app is shutting down, so close everything out

            // Null when multi:true skipped mutex creation.
            _appMutex?.Close();                // release the mutex the last process has running

            Logger.Info("Exiting app.");

            LogManager.Shutdown();             // forces write out and flush of log messages
        }

        /// <summary>
        /// The command-line parameters are fully parsed here; override timers are configured
        /// before the discover engine is initialized.
        /// </summary>
        private void ParseArgument(string arg, ref bool multiApp, ref int? timer, ref int? ipTimer, ref bool isDebug)
        {
            if (arg.ToLower().Contains("multi:true"))
            {
                multiApp = true;
            }
            else if (arg.ToLower().Contains("debug:true"))
            {
                isDebug = true;
            }
            else
            {
                int idx = arg.IndexOf("timer:", StringComparison.OrdinalIgnoreCase);
                // 6 is the length of "timer:", so "--timer:500" gives 500. A non-integer value
                // falls through to the setipwait check.
                if (idx >= 0 && int.TryParse(arg.Substring(idx + 6), out int timerValue))
                {
                    timer = timerValue;
                }
                else
                {
                    idx = arg.IndexOf("setipwait:", StringComparison.OrdinalIgnoreCase);
                    // 10 is the length of "setipwait:", so "setipwait:30" gives 30. Unparsable
                    // values are silently ignored.
                    if (idx >= 0 && int.TryParse(arg.Substring(idx + 10), out int ipWaitValue))
                    {
                        ipTimer = ipWaitValue;
                    }
                }
            }
        }
    }
}
