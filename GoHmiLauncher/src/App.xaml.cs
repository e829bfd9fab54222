/*
 * Starts the launcher. Unhandled exceptions are logged and flushed, and command-line arguments
 * choose multi-instance mode and the discovery interval. Unless multi-instance mode is requested,
 * a system-wide named mutex built from the assembly's GUID attribute stops a second copy. The
 * running copy then subscribes its exit handler and builds and initializes the view model, which
 * opens the window.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using GoHmiLauncher.ViewModel;
using NLog;
using GoPxLNETCommon.Model;

namespace GoHmiLauncher
{
    public partial class App
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private HmiDesignerViewModel _hmiDesignerViewModel;
        private static Mutex _appMutex;

        private void App_OnStartup(object sender, StartupEventArgs startupEvent)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogManager.GetLogger("GoHmiLauncher").Error(e.ExceptionObject as Exception, "Unhandled Exception");
                LogManager.Flush();
            };

            var multi = false;
            int? timer = null;
            if (startupEvent.Args.Length > 0)
            {
                foreach (var arg in startupEvent.Args)
                {
                    ParseArgument(arg, ref multi, ref timer);
                }
                LogManager.Configuration = LogManager.Configuration;
            }
            Logger.Info("Starting app with arguments \"{0}\".", string.Join(" ", startupEvent.Args));
            if (!multi)
            {
                var mutexID = "Global\\" + Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>().Value;
                // The Global\ prefix makes the name visible across sessions. createdNew is false
                // when another process already holds a handle with this name.
                _appMutex = new Mutex(false, mutexID, out var createdNew);
                if (!createdNew)
                {
                    // Returning here skips the Exit subscription and the view model, so a second
                    // copy ends without opening a window.
                    Current.Shutdown();
                    Logger.Warn("Shutdown. Another application is already running.");
                    return;
                }
            }
            Exit += OnExit;
            _hmiDesignerViewModel = new HmiDesignerViewModel(timer);
            _hmiDesignerViewModel.Initialize();
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
            // The mutex is null in multi-instance mode.
            _appMutex?.Close();
            Logger.Info("Exiting app.");
            LogManager.Shutdown();
        }

        /// <summary>
        /// Matching ignores case. An argument containing multi:true only sets multiApp. Otherwise
        /// the text after timer: becomes the interval in ms: for --timer:8000, the index is 2 and
        /// Substring(8) gives 8000. A non-numeric tail leaves timer unchanged, and a later timer
        /// argument overrides an earlier one.
        /// </summary>
        private void ParseArgument(string arg, ref bool multiApp, ref int? timer)
        {
            if (arg.ToLower().Contains("multi:true"))
            {
                multiApp = true;
                return;
            }
            var startIndex = arg.IndexOf("timer:", StringComparison.OrdinalIgnoreCase);
            if (startIndex >= 0 && int.TryParse(arg.Substring(startIndex + 6), out var tmr))
            {
                timer = tmr;
            }
        }
    }
}
