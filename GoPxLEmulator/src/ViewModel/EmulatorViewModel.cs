/*
 * Runs a single emulation session from a support file and hosts its web UI in a window. Emulate
 * picks the file and reserves free ports. It then extracts and prepares an instance folder, writes
 * the app config and launches the emulation process. Last, it polls status until the process
 * reports Running. A System.Timers timer starts background status passes one at a time; these
 * refresh instance status through EmulationControl, drop instances that stopped after a stop
 * request, and end the session when the last instance disappears. Shutdown, restart and the
 * window's closing event all lead to CloseEmulation, while the flags _starting, _restarting and
 * _shutdown coordinate the UI, timer and restart threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using GoPxLEmulator.Model;
using GoPxLEmulator.Properties;
using GoPxLEmulator.View;
using GoPxLNETCommon.Model;
using Microsoft.Web.WebView2.Core;
using NLog;
using Timer = System.Timers.Timer;
using Version = System.Version;

namespace GoPxLEmulator.ViewModel
{
    /// <summary>
    /// Implements INotifyPropertyChanged so the view's bindings to IpAddress, Url and CanRestart
    /// refresh when OnPropertyChanged is raised.
    /// </summary>
    public class EmulatorViewModel : INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly bool _isDebug;
        private readonly bool _cleanInstance;
        /// <summary>
        /// Stays null until InitializeView builds the window, and is set back to null by
        /// CloseEmulatorView; IsEmulating and Shutdown both branch on it.
        /// </summary>
        private EmulatorView _view;
        /// <summary>
        /// The instance built by the most recent Emulate call; Title and WindowTitle dereference
        /// it, so they need Emulate to have reached the point where it is assigned.
        /// </summary>
        private EmulationInstance _instance;
        private readonly IEmulatorHost _host;
        private readonly EmulationControl _emulationControl;
        private SplashViewModel _splash;
        private InfoViewModel _infoViewModel;
        private readonly StudioAppCfg _appCfgFile;
        private Timer _statusTimer;
        /// <summary>
        /// Instances being polled and stopped; the status thread replaces this collection with a
        /// fresh copy at the end of every pass.
        /// </summary>
        private ObservableCollection<EmulationInstance> _instances;
        /// <summary>
        /// Non-null while a status thread is running; OnUpdateStatus claims it with
        /// Interlocked.CompareExchange and UpdateStatusInfoThread clears it when its pass ends.
        /// </summary>
        private Thread _updateThread;
        /// <summary>
        /// Application ids that were asked to stop and are not yet confirmed stopped; every access
        /// goes through _stoppingInstanceLock, and StopInstances waits for the set to empty.
        /// </summary>
        private readonly SortedSet<string> _stoppingInstances;
        private readonly object _stoppingInstanceLock = new object();
        private bool _starting;
        private bool _restarting;
        private bool _shutdown;
        private readonly bool _isConsole;
        /// <summary>
        /// The dispatcher of the thread that ran the constructor, so the view model must be built
        /// on the UI thread for DispatcherInvoke to reach the UI.
        /// </summary>
        private readonly Dispatcher _currentDispatcher;
        /// <summary>
        /// Extraction folder of the current instance; Emulate may rename it for multi-sensor files,
        /// and CloseEmulation clears it when _cleanInstance is set.
        /// </summary>
        private string _targetFolder;

        private string _ipAddress;
        /// <summary>
        /// Root URL of the instance's web server; the Home and internal log buttons build the
        /// browser address from it.
        /// </summary>
        private string _homeAddress;

        private string _emulationFile;
        /// <summary>
        /// Total time budget in milliseconds for each startup wait phase, spread over MaxPollCount
        /// polls; with the 90000 default each poll sleeps 90000 / 900 = 100 ms.
        /// </summary>
        private readonly int _emulationInstanceWait;

        /// <summary>
        /// Status timer intervals in milliseconds: fast during startup and stopping so waits see
        /// fresh status, slow once the instance is running.
        /// </summary>
        private const int UiStartUpdatePeriod = 500;
        private const int UiRuntimeUpdatePeriod = 10000;
        private const int UiStopUpdatePeriod = 500;
        private const int CommunicationUpdateWait = 100;
        private const int MaxPollCount = 900;
        private const int PollWait = 100;

        private const int ShutdownWait = 1000;
        private const int RestartWait = 2000;
        private const int ResourceReleaseWait = 2000;
        private const int InstanceWaitDefault = 90000; //ms

        /// <summary>
        /// With CommunicationUpdateWait between tries, 300 tries give StopInstances about 300 × 100
        /// ms = 30 s before it reports failure.
        /// </summary>
        public const int StopTryCount = 300;
        public const int WaitFactor = 1;

        /// <summary>
        /// Application id prefixes: a plain run gets "emu-" plus a GUID, while multi-sensor runs
        /// embed the first virtual sensor name before the GUID.
        /// </summary>
        private const string Prefix = "emu-";
        private const string SensorPrefix = "emu-sensor-";
        private const string GoMaxPrefix = "emu-gomax-";

        /// <summary>
        /// Only stores dependencies and reads the EmulationInstanceWait setting; no emulation
        /// starts until Emulate is called.
        /// </summary>
        public EmulatorViewModel(IEmulatorHost host, EmulationControl emulationControl, string emulationFile,
            bool isDebug, bool isConsole, bool cleanInstance)
        {
            _host = host;
            _emulationControl = emulationControl;
            _isDebug = isDebug;
            _isConsole = isConsole;
            _cleanInstance = cleanInstance;
            _appCfgFile = new StudioAppCfg();
            _instances = new ObservableCollection<EmulationInstance>();
            _stoppingInstances = new SortedSet<string>();
            _emulationFile = emulationFile;
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            try
            {
                // A missing or unparsable setting throws here, so the default applies.
                _emulationInstanceWait = int.Parse(ConfigurationManager.AppSettings["EmulationInstanceWait"]);
            }
            catch (Exception)
            {
                _emulationInstanceWait = InstanceWaitDefault;
            }
        }

        /// <summary>
        /// Raised at the end of every Shutdown call.
        /// </summary>
        public event CompletedHandler Completed;

        /// <summary>
        /// Returns false on a cancelled dialog, a file the host already reports as running, or any
        /// startup error, and true on success or when shutdown was requested during file selection.
        /// webPort and basePort are starting points that get moved past ports already in use.
        /// </summary>
        public bool Emulate(bool restart = false, int webPort = Defines.DefaultEmulationWebPort, int basePort = Defines.EmulationBasePort)
        {
            // Set first so IsEmulating reports true before any window exists.
            _starting = true;
            _instances.Clear();

            _emulationControl.Start();
            _host.UpdateEmulatingStatus();

            try
            {
                if (string.IsNullOrEmpty(_emulationFile))
                {
                    // Open file dialog to select GPXL or not specified files.
                    var emulationFile = "";
                    // The file dialog must run on the UI thread; because DispatcherInvoke swallows
                    // failures, emulationFile stays empty on failure and is then treated like a
                    // cancelled dialog.
                    DispatcherInvoke(() => { emulationFile = FileManager.BrowseFile("Open support file"); });

                    if (string.IsNullOrEmpty(emulationFile))
                    {
                        // Cancelled in file dialog.
                        Logger.Info("No support file selected.");
                        _starting = false;
                        return false;
                    }

                    if (_host.HasRunningEmulation(emulationFile))
                    {
                        _starting = false;
                        return false;
                    }

                    _emulationFile = emulationFile;
                }

                // Shutdown may have been requested while the dialog was open, so startup ends here
                // without showing a splash.
                if (_shutdown)
                {
                    return true;
                }

                // Only files in the Hundreds size bucket add the "may take a long time" line to
                // the data-load status at the progress-80 step.
                var showProgress = FileManager.GetFileSize(_emulationFile) ==
                                   FileManager.FileSize.Hundreds;
                _splash = new SplashViewModel(_currentDispatcher);
                _splash.SplashClosingEvent += OnSplashClosing;
                _splash?.ShowSplashWindow();

                // Local copy so progress updates still have a target, while the later _splash null
                // checks detect that Shutdown or HandleStartupError closed the splash and abort.
                var splash = _splash;
                if (splash == null) return false;
                splash.ProgressValue = 10;
                splash.ProgressStatus = "Loading support file.";

                // Check port availability
                while (_host.IsPortUsed(webPort))
                {
                    webPort += Defines.PortOffset;
                }

                while (_host.IsPortUsed(basePort))
                {
                    basePort += Defines.PortOffset;
                }

                _host.AddUsedPorts(webPort, basePort);

                Logger.Info($"Using web port {webPort} and base port {basePort}.");

                var projectName = Path.GetFileNameWithoutExtension(_emulationFile);
                // A fresh GUID per run gives every run its own instance folder, and any leftover
                // folder with that name is deleted before extraction.
                var id = Guid.NewGuid().ToString();
                var appId = Prefix + id;
                _targetFolder = FileManager.EmulationInstancesFolder() + "\\" + appId + "\\";
                if (Directory.Exists(_targetFolder))
                {
                    Directory.Delete(_targetFolder, true);
                }

                Logger.Info("Extracting tar package to " + _targetFolder + ".");
                if (!FileManager.ExtractTarFile(_emulationFile, _targetFolder, out var isOldSupportFile))
                {
                    var error = "Failed to extract information from the support file.";
                    if (isOldSupportFile)
                    {
                        error += Environment.NewLine +
                                 "This support file requires a format update for compatibility. Please open and re-save the support file in the latest version of GoPxL to enable use with the GoPxL Emulator.";
                    }
                    HandleStartupError(error, webPort, basePort);
                    return false;
                }

                var description = "";
                var appType = "";
                var originalAppId = "";
                var errorDescription = "";
                var isEmulatorIgnorable = false;
                var warningDescription = "";
                var oldDataVersion = new Version(1, 0, 0, 0);
                var virtualSensors = new HashSet<string>();
                if (!FileManager.PrepareEmulationInstance(_targetFolder, ref description, ref appType, ref originalAppId,
                    ref virtualSensors, ref oldDataVersion, ref errorDescription, ref warningDescription,
                    ref isEmulatorIgnorable))
                {
                    errorDescription = $"Failed to prepare emulation instance from the support file.{Environment.NewLine}{errorDescription}";
                    if (FileManager.IsTooOldSupportFile(oldDataVersion))
                    {
                        errorDescription +=
                            "This support file requires a format update for compatibility. Please open and re-save the support file in the latest version of GoPxL to enable use with the GoPxL Emulator.";
                    }
                    HandleStartupError(errorDescription, webPort, basePort);
                    return false;
                }

                // Legacy 1.3 files without an app type and with more than one virtual sensor get
                // the remote-sensor warning, which takes the place of any warningDescription.
                if (string.IsNullOrEmpty(appType) && oldDataVersion.Major == 1 && oldDataVersion.Minor == 3 && virtualSensors.Count > 1)
                {
                    var finalWarning = "This support file requires a format update for compatibility. Please open and re-save the support file in the latest version of GoPxL to enable use with the GoPxL Emulator."
                                       + Environment.NewLine
                                       + $"Emulating remote sensors is not supported from version {oldDataVersion}."
                                       + Environment.NewLine
                                       + "GoPxL Emulator will show the remote sensors as disconnected.";

                    ShowWarning(finalWarning);
                }
                else if (!string.IsNullOrEmpty(warningDescription))
                {
                    // Ignorable warnings are shown as they are; all others are prefixed with the
                    // advice to re-save the file in GoPxL.
                    var finalWarning = isEmulatorIgnorable ? warningDescription 
                        : "This support file requires a format update for compatibility. Please open and re-save the support file in the latest version of GoPxL to enable use with the GoPxL Emulator."
                          + Environment.NewLine
                          + warningDescription;
                    ShowWarning(finalWarning);
                }

                // For multi-sensor firmware types the folder is moved so its name matches the new
                // application id; the id uses whichever sensor name the HashSet enumerates first.
                if (virtualSensors.Count > 1)
                {
                    if (appType == "Gocator Sensor Firmware")
                    {
                        appId = SensorPrefix + virtualSensors.First() + "-" + id;
                        var sensorFolder =
                            FileManager.EmulationInstancesFolder() + "\\" + appId + "\\";
                        Directory.Move(_targetFolder, sensorFolder);
                        _targetFolder = sensorFolder;
                    }
                    else if (appType == "GoMax Firmware")
                    {
                        appId = GoMaxPrefix + virtualSensors.First() + "-" + id;
                        var gomaxFolder =
                            FileManager.EmulationInstancesFolder() + "\\" + appId + "\\";
                        Directory.Move(_targetFolder, gomaxFolder);
                        _targetFolder = gomaxFolder;
                    }
                }

                // Only one instance in model at a time currently, not real list.
                _instance = new EmulationInstance
                {
                    AppConfig =
                    {
                        Title = projectName,
                        ApplicationId = appId,
                        ControlPort = basePort,
                        WebPort = webPort
                    },
                    AppType = string.IsNullOrEmpty(appType) ? "Gocator Sensor Firmware" : appType,
                    Description = description,
                    OriginalAppId = originalAppId,
                    Version = oldDataVersion,
                    VirtualSensors = virtualSensors.ToList()
                };
                // The app config is written into the instance's user folder before StartEmulation
                // launches the process, and logging is switched on in that same file.
                var appFileFolder = FileManager.EmulationUserFolder(_instance);
                FileManager.EnsureExists(appFileFolder);
                var appCfgFullFilename = appFileFolder + "\\" + StudioAppCfg.AppCfgFile;
                _appCfgFile.SaveAppConfig(_instance, appCfgFullFilename);
                StudioAppCfg.EnableLogging(appCfgFullFilename);

                _homeAddress = $"http://127.0.0.1:{_instance?.AppConfig.WebPort ?? Defines.DefaultEmulationWebPort}/";
                // During a restart the IpAddress setter ignores this value, so the browser keeps
                // its previous address; the restart reuses the old ports, so the two normally
                // match.
                IpAddress = _homeAddress;

                // Status polling starts before the process launches so WaitStartCompletion and
                // WaitDataLoadCompletion see updated Status values.
                _statusTimer = new Timer {Interval = UiStartUpdatePeriod};
                _statusTimer.Elapsed += OnUpdateStatus;
                _statusTimer.Start();

                // A null _splash here means Shutdown closed it while startup was running, so
                // startup stops without reporting an error.
                if (_splash == null) return false;
                splash.ProgressValue = 30;
                splash.ProgressStatus = "Starting emulation.";

                // Start emulation
                if (!StartEmulation(_instance))
                {
                    HandleStartupError("Failed to start emulation instance.", webPort, basePort);
                    return false;
                }

                if (_splash == null) return false;
                splash.ProgressValue = 60;
                splash.ProgressStatus = "Waiting for emulation startup.";

                // Startup moves through two phases: first every instance must reach LoadingData or
                // Running, then every instance must reach Running.
                if (!WaitStartCompletion(ref errorDescription))
                {
                    HandleStartupError(errorDescription, webPort, basePort);
                    return false;
                }

                splash.ProgressValue = 80;
                splash.ProgressStatus = "Loading replay data." + (showProgress ? Environment.NewLine + "This may take a long time." : "");

                if (!WaitDataLoadCompletion(ref errorDescription))
                {
                    HandleStartupError(errorDescription, webPort, basePort);
                    return false;
                }

                if (_splash == null) return false;
                splash.ProgressValue = 100;
                // The splash is cleared before the view opens so ShowWarning and
                // HandleStartupError no longer show dialogs owned by it.
                splash.Close();
                _splash = null;

                // Once running, status polling drops to every 10 seconds.
                _statusTimer.Stop();
                _statusTimer.Interval = UiRuntimeUpdatePeriod;
                _statusTimer.Start();

                // A restart keeps the existing window, so only the first successful start builds
                // the view.
                if (!restart)
                {
                    DispatcherInvoke(InitializeView);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in emulation.");
                HandleStartupError("Emulation startup failed.", webPort, basePort);
                return false;
            }

            _starting = false;
            return true;
        }

        /// <summary>
        /// Forwards to EmulationControl; it neither stops instances nor changes this view model's
        /// flags.
        /// </summary>
        public void PrepareShutdown()
        {
            _emulationControl.PrepareShutdown();
        }

        /// <summary>
        /// Sets the flags first so polling loops, restarts and handlers see the shutdown. With a
        /// window open it only closes the window; when that raises ClosingEvent, the handler cleans
        /// up the view and calls Shutdown again, and that call reaches CloseEmulation because _view
        /// is then null.
        /// </summary>
        public void Shutdown()
        {
            _shutdown = true;
            _starting = false;
            _emulationFile = "";

            DispatcherInvoke(() =>
            {
                _infoViewModel?.Close();
                _infoViewModel = null;
                _splash?.Close();
                _splash = null;
            });

            if (_view == null)
            {
                Logger.Info("Shutting down emulator.");
                CloseEmulation(ShutdownWait);
            }
            else
            {
                Logger.Info("Closing emulator UI.");
                DispatcherInvoke(() => { _view.Close(); });
            }

            Completed?.Invoke();
        }

        /// <summary>
        /// Activates the window on the UI thread; does nothing before the view exists.
        /// </summary>
        public void BringToFront()
        {
            DispatcherInvoke(() => { _view?.Activate(); });
        }

        /// <summary>
        /// Stops and drops the status timer; a status thread already started by the timer still
        /// runs to the end of its pass.
        /// </summary>
        public void KillTimer()
        {
            Logger.Info("Clearing timers.");
            if (_statusTimer != null)
            {
                _statusTimer.Stop();
                _statusTimer = null;
            }
        }

        /// <summary>
        /// Bound by the view to turn the restart control off while OnRestartEmulation is running.
        /// </summary>
        public bool CanRestart => !_restarting;

        /// <summary>
        /// True while Emulate is in progress or while the window is open.
        /// </summary>
        public bool IsEmulating()
        {
            return _starting || _view != null;
        }

        /// <summary>
        /// Only sets the flag, so running waits and polls end early; it closes nothing.
        /// </summary>
        public void SetExiting()
        {
            _shutdown = true;
        }

        #region Presentation

        public string WindowTitle => Title + " - GoPxL Emulator";

        public string EmulationFile => _emulationFile;

        public string Title => _instance.AppConfig.Title;

        /// <summary>
        /// new Uri throws on a null or malformed address; the Return-key handler catches that and
        /// shows an error.
        /// </summary>
        public Uri Url => new Uri(_ipAddress);

        public Visibility IsLogVisible => Visibility.Collapsed;

        /// <summary>
        /// Empty values are ignored, and so is every value set while a restart is in progress.
        /// </summary>
        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                if (string.IsNullOrEmpty(value) || _restarting)
                {
                    return;
                }

                _ipAddress = value;
                Logger.Info("Setting emulator IP address to " + value + ".");
                OnPropertyChanged();
            }
        }

        #endregion
        #region Private functions
        /// <summary>
        /// Close EmulatorView, dispose the WebView inside it and remove the used ports.
        /// </summary>
        private void CloseEmulatorView()
        {
            // Close EmulatorView if it is open
            if (_view != null)
            {
                // Dispose the WebView prior closing the view
                _view.WebView.Dispose();
                // The WebView is disposed before the reference is dropped, and the window itself
                // is not closed here.
                _view = null;
            }

            // Remove the used ports. Safe to do at any time, not just close.
            if (_instance != null)
            {
                // Releases the ports the host reserved for this instance, whether or not a view
                // existed.
                _host.RemoveUsedPorts(_instance.AppConfig.WebPort, _instance.AppConfig.ControlPort);
            }
        }

        /// <summary>
        /// Stop the emulation instances and shut down the emulation control.
        /// </summary>
        /// <param name="wait">Time to wait after shutdown, in milliseconds.</param>
        private void CloseEmulation(int wait = 0)
        {
            // The status timer is switched to the fast stop period, because StopInstances waits on
            // the status thread to remove ids from _stoppingInstances.
            if (_statusTimer != null)
            {
                _statusTimer.Stop();
                _statusTimer.Interval = UiStopUpdatePeriod;
                _statusTimer.Start();
            }

            try
            {
                // Stop failures are logged so the timer, the control and the folder are still
                // cleaned up.
                StopInstances();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in instance stopping.");
            }

            KillTimer();
            // Runs after the timer is killed, so no new status pass starts once the control has
            // shut down.
            _emulationControl.Shutdown(true);

            if (wait > 0)
            {
                Thread.Sleep(wait);
            }

            // During a restart the file name is kept so the following Emulate call reuses it
            // instead of opening the file dialog.
            if (!_restarting)
            {
                _emulationFile = "";
            }

            if (_cleanInstance)
            {
                FileManager.ClearFolder(_targetFolder);
            }

            _host.UpdateEmulatingStatus();
        }

        /// <summary>
        /// Mainly used for handling the events during initialization of the view.
        /// </summary>
        private void SetEventHandlers()
        {
            // Closing the window cleans up the view and its ports, then shuts down the whole
            // session.
            _view.ClosingEvent += (sender, e) =>
            {
                Logger.Info("Emulator UI closed.");
                CloseEmulatorView();
                Shutdown();
            };

            // The IpAddress setter raises only its own change, so Url is raised separately to make
            // the browser navigate.
            _view.HomeEvent += (sender, e) => { IpAddress = _homeAddress; OnPropertyChanged("Url"); };

            _view.RefreshEvent += (sender, e) => { OnRefresh(); };

            _view.LaunchEvent += (sender, e) => { OnLaunch(); };

            // Runs on a new thread because a restart sleeps and polls for many seconds.
            _view.RestartEmulationEvent += (sender, e) => { new Thread(OnRestartEmulation).Start(); };

            _view.InternalLogEvent += (sender, e) => { IpAddress = _homeAddress + "internalLog"; OnPropertyChanged("Url"); };

            // One info window model is reused across clicks.
            _view.InfoEvent += (sender, e) =>
            {
                if (_infoViewModel == null)
                {
                    _infoViewModel = new InfoViewModel();
                }

                _infoViewModel.ShowInfoWindow(_instance);
            };

            // Keeps the address bar in step with browser navigation, but only for addresses
            // NetworkCommunication accepts.
            _view.WebViewSourceChangeEvent += (sender, e) =>
            {
                if (NetworkCommunication.IsValidAddress(_view?.WebView.Source.ToString()))
                {
                    IpAddress = _view?.WebView.Source.ToString();
                }
            };
            // On Return the typed address is checked; a valid one makes the browser navigate by
            // raising Url, and an invalid or unparsable one shows an error instead.
            _view.IpAddressKeyUpEvent += (sender, e) =>
            {
                if (e.Key == Key.Return)
                {
                    try
                    {
                        if (NetworkCommunication.IsValidAddress(Url.ToString()))
                        {
                            OnPropertyChanged("Url");
                        }
                        else
                        {
                            MessageBox.Show($"{Url} is not a valid IP address.", "Error", MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Please, give a valid IP address." + Environment.NewLine + ex.Message, "Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                        Logger.Error(ex, "Invalid IP address given.");
                    }
                }
            };
        }

        /// <summary>
        /// Empty eventhandler
        /// </summary>
        private void OnSplashClosing(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Does nothing after shutdown, and reloads the page on the UI thread.
        /// </summary>
        private void OnRefresh()
        {
            if (_shutdown)
            {
                return;
            }

            Logger.Info("Refreshing browser.");
            DispatcherInvoke(() => { _view?.WebView.Reload(); });
        }

        /// <summary>
        /// Passes the home URL, not the current address, to Process.Start on the UI thread.
        /// </summary>
        private void OnLaunch()
        {
            if (_shutdown)
            {
                return;
            }

            Logger.Info("Launching emulator in external browser.");
            DispatcherInvoke(() => { Process.Start(_homeAddress); });
        }

        /// <summary>
        /// _restarting is set before the prompt, which disables the control, blocks IpAddress
        /// changes, keeps the file name and stops UpdateCurrentInstanceStatus from ending the
        /// session when the list empties.
        /// </summary>
        private void OnRestartEmulation()
        {
            if (_shutdown || _restarting)
            {
                return;
            }

            _restarting = true;
            OnPropertyChanged("CanRestart");

            if (MessageBox.Show(
                    "Do you want to stop the current emulation, discard changes and start a new emulation?" +
                    Environment.NewLine +
                    "This can help bring back emulation replay data, if it was accidentally cleared.",
                    "GoPxL Emulator", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                Logger.Info("Restarting emulation.");
                // Ports are read before CloseEmulation, because stopping removes instances from
                // _instances; with no instance or several, the default ports are used.
                var webPort = (_instances.Count == 1) ? _instances[0].AppConfig.WebPort : Defines.DefaultEmulationWebPort;
                var basePort = (_instances.Count == 1) ? _instances[0].AppConfig.ControlPort : Defines.EmulationBasePort;
                CloseEmulation();
                Thread.Sleep(RestartWait);
                // Shutdown may start during the stop or the wait, in which case no new emulation
                // is started.
                if (!_shutdown)
                {
                    Emulate(restart: true, webPort: webPort, basePort: basePort);
                }
            }
            else
            {
                Logger.Info("Restarting cancelled.");
            }

            _restarting = false;
            OnPropertyChanged("CanRestart");
        }

        /// <summary>
        /// Opens communication for the instance, then launches the emulation binary with the
        /// encoded arguments; a console window appears only in console mode.
        /// </summary>
        private bool StartEmulation(EmulationInstance instance)
        {
            _emulationControl.StartCommunication(instance);

            var instanceBinPath = _emulationControl.GetInstanceBinaryPath();
            var instanceArgs = _emulationControl.GetCodedInstanceAppArguments(instance, _isDebug);
            instance.Process = new Process
            {
                StartInfo =
                {
                    FileName = instanceBinPath,
                    Arguments = instanceArgs,
                    CreateNoWindow = !_isConsole,
                    UseShellExecute = false
                }
            };
            try
            {
                Logger.Info("Starting emulation process " + instance.Process.StartInfo.FileName + " with arguments " +
                            instance.Process.StartInfo.Arguments + ".");
                instance.Process.Start();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to start emulation process " + instance.Process.StartInfo.FileName +
                                " with arguments " + instance.Process.StartInfo.Arguments + ".");
                return false;
            }

            // The instance joins the polled list only after its process started.
            _instances.Add(instance);
            return true;
        }

        /// <summary>
        /// Polls until no instance is outside Running, and fails only after all MaxPollCount polls.
        /// An empty list passes on the first poll, and a shutdown that ends the loop early returns
        /// true.
        /// </summary>
        private bool WaitDataLoadCompletion(ref string errorDescription)
        {
            var tryWait = _emulationInstanceWait / MaxPollCount;
            var tryCount = 0;
            do
            {
                Thread.Sleep(tryWait);
                if (!_instances.Any(s => s.Status != ServiceStatus.Running))
                {
                    break;
                }

                tryCount++;
            } while (tryCount < MaxPollCount && !_shutdown);

            if (tryCount >= MaxPollCount)
            {
                errorDescription = "Failed to load replay data. The emulation instance startup failed.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same polling as WaitDataLoadCompletion, but LoadingData already counts as started.
        /// </summary>
        private bool WaitStartCompletion(ref string errorDescription)
        {
            var tryWait = _emulationInstanceWait / MaxPollCount;
            var tryCount = 0;
            do
            {
                Thread.Sleep(tryWait);
                if (!_instances.Any(s => s.Status != ServiceStatus.LoadingData && s.Status != ServiceStatus.Running))
                {
                    break;
                }

                tryCount++;
            } while (tryCount < MaxPollCount && !_shutdown);

            if (tryCount >= MaxPollCount)
            {
                errorDescription = "Failed to start the emulation instance.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A thread object is created on every tick but is started only when no other status thread
        /// holds _updateThread.
        /// </summary>
        public void OnUpdateStatus(object sender, ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread. The check and assignment are one atomic
            // step, so two close ticks cannot both start a thread.
            var thread = new Thread(() => UpdateStatusInfoThread(CommunicationUpdateWait));
            if (Interlocked.CompareExchange(ref _updateThread, thread, null) == null)
            {
                thread.Start();
            }
        }

        /// <summary>
        /// Builds the window once with this object as DataContext; EnableModelessKeyboardInterop
        /// lets the WPF window get keyboard input alongside the Windows Forms message loop.
        /// </summary>
        private void InitializeView()
        {
            if (_view == null)
            {
                _view = new EmulatorView
                {
                    DataContext = this,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Icon = GoPxLUtilities.ToImageSource(Resources.ICON_GoPxL_Emulator)
                };

                ElementHost.EnableModelessKeyboardInterop(_view);
                SetEventHandlers();
                _view.Show();
            }
            else
            {
                _view.Activate();
            }
        }

        /// <summary>
        /// First marks each instance as requested NotRunning, records its id and sends the stop.
        /// Then it polls up to StopTryCount times until the status thread has emptied
        /// _stoppingInstances. On each poll it closes communication for instances that have left
        /// the set but are still listening.
        /// </summary>
        private void StopInstances()
        {
            // Wait for instances to stop

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            foreach (var instance in _instances)
            {
                Logger.Info("Stopping instance " + instance.AppConfig.Title + " " + instance.AppConfig.ApplicationId +
                            ".");
                instance.RequestedStatus = ServiceStatus.NotRunning;
                lock (_stoppingInstanceLock)
                {
                    _stoppingInstances.Add(instance.AppConfig.ApplicationId);
                }

                _emulationControl.Stop(instance);
            }

            int tryCount;
            for (tryCount = 0; tryCount < StopTryCount; tryCount++)
            {
                lock (_stoppingInstanceLock)
                {
                    if (_stoppingInstances.Count == 0)
                    {
                        break;
                    }
                }

                Thread.Sleep(CommunicationUpdateWait);

                foreach (var instance in _instances.ToList())
                {
                    bool containsApp;
                    lock (_stoppingInstanceLock)
                    {
                        containsApp = _stoppingInstances.Contains(instance.AppConfig.ApplicationId);
                    }

                    if (!containsApp)
                    {
                        if (instance.Listening)
                        {
                            _emulationControl.StopCommunication(instance);
                        }
                    }
                }
            }

            // Waits a fixed two seconds for resources to be released, whether or not the stops
            // succeeded.
            Thread.Sleep(ResourceReleaseWait);

            // Equality means the loop ran out of tries instead of finding the set empty.
            if (tryCount == StopTryCount)
            {
                MessageBox.Show(
                    "Failed to stop all emulation instances and virtual sensors." + Environment.NewLine +
                    "You may need to manually kill GoPxLEmulation processes.", "GoPxL Emulator",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Error("Failed to stop all emulation instances and virtual sensors.");
            }
            else
            {
                Logger.Info("All emulation instances and virtual sensors stopped.");
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Queues a GetStatus copy of each instance that has no other request pending and sends the
        /// batch. It then waits for replies and reads the results back into the matching live
        /// instances by application id.
        /// </summary>
        private void UpdateStatusInfoThread(int wait)
        {
            Logger.Trace("Updating status.");

            CheckStoppingInstances();

            var queriedAppInfo = new List<EmulationInstance>();
            foreach (var instance in _instances)
            {
                if (instance.Request == ServiceRequest.None || instance.Request == ServiceRequest.GetStatus)
                {
                    EmulationInstance infoInstance = new EmulationInstance(instance)
                    {
                        Request = ServiceRequest.GetStatus
                    };
                    queriedAppInfo.Add(infoInstance);
                }
            }

            // Send info requests
            _emulationControl.AddServiceInfoRequest(queriedAppInfo.Cast<Instance>().ToList());
            Thread.Sleep(wait);
            foreach (var instanceCopy in queriedAppInfo.ToList())
            {
                if (_instances != null && _instances.Count > 0)
                {
                    var emulationInstance = _instances.FirstOrDefault(s =>
                        s.AppConfig.ApplicationId == instanceCopy.AppConfig.ApplicationId);
                    if (emulationInstance != null)
                    {
                        UpdateCurrentInstanceStatus(emulationInstance);
                    }
                }
            }

            _instances = new ObservableCollection<EmulationInstance>(_instances);
            // Clearing the guard lets the next timer tick start a new pass.
            _updateThread = null;
            Logger.Trace("Finished updating status.");
        }

        /// <summary>
        /// Status is read into a clone and copied back into the live instance. An instance is
        /// removed, along with its ports and stopping id, only when it reports stopped after a stop
        /// request.
        /// </summary>
        private void UpdateCurrentInstanceStatus(EmulationInstance instance)
        {
            Instance clonedInstance = instance.CreateInstance(instance);
            _emulationControl.ReadServiceInfo(ref clonedInstance);
            instance.Clone(clonedInstance);
            Logger.Debug(
                $"Update instance {instance.AppConfig.ApplicationId} status {instance.Status}" +
                $" requested status {instance.RequestedStatus}.");


            // Remove stopped instances
            bool stopping;
            lock (_stoppingInstanceLock)
            {
                stopping = _stoppingInstances.Contains(instance.AppConfig.ApplicationId);
            }

            if (instance.IsStopped() & stopping)
            {
                Logger.Debug("Instance " + instance.AppConfig.ApplicationId + " stopped.");
                // Remove from the polling mechanism
                _emulationControl.InformServiceStopped(instance);
                lock (_stoppingInstanceLock)
                {
                    _stoppingInstances.Remove(instance.AppConfig.ApplicationId);
                    _host.RemoveUsedPorts(instance.AppConfig.WebPort, instance.AppConfig.ControlPort);
                    _instances.Remove(instance);
                }
            }

            // Losing the last instance outside a restart ends the whole emulator session. During a
            // restart the list is emptied on purpose before Emulate refills it, and during a
            // shutdown Shutdown is already running.
            if (_instances.Count == 0 && !_restarting && !_shutdown)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// An instance in Error will not report stopped, so its id is dropped from the stopping set
        /// to let StopInstances finish; the instance itself stays in _instances.
        /// </summary>
        private void CheckStoppingInstances()
        {
            foreach (var instance in _instances)
            {
                bool stopping;
                lock (_stoppingInstanceLock)
                {
                    stopping = _stoppingInstances.Contains(instance.AppConfig.ApplicationId);
                }

                if (instance.Status == ServiceStatus.Error && stopping)
                {
                    Logger.Debug("Updating erroneous instance " + instance.AppConfig.ApplicationId + ".");
                    lock (_stoppingInstanceLock)
                    {
                        _stoppingInstances.Remove(instance.AppConfig.ApplicationId);
                    }
                }
            }
        }

        /// <summary>
        /// Show an error to the user with a MessageBox,
        /// close the splash window and remove the previously added ports.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="webPort">Web port to release.</param>
        /// <param name="basePort">Base port to release.</param>
        private void HandleStartupError(string message, int webPort, int basePort)
        {
            // The dialog appears only while a splash exists and is owned by the splash window; the
            // ports are released and _starting is cleared whether or not it appears.
            Logger.Error(message);
            message += Environment.NewLine + "Aborting GoPxL Emulation startup.";
            
            DispatcherInvoke(() =>
            {
                if (_splash == null) return;
                MessageBox.Show(_splash.View, message, "Error", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            });

            if (_splash != null)
            {
                _splash.Close();
                _splash = null;
            }

            _host.RemoveUsedPorts(webPort, basePort);
            _starting = false;
        }

        /// <summary>
        /// Situations when we want to inform user of warning but not shut the service or stop
        /// </summary>
        /// <param name="message">Warning message.</param>
        private void ShowWarning(string message)
        {
            // Like HandleStartupError, shows nothing once the splash is gone, so warnings appear
            // only during startup.
            DispatcherInvoke(() =>
            {
                if (_splash == null) return;
                MessageBox.Show(_splash.View, message, "Warning", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            });
        }
        /// <summary>
        /// Runs the action synchronously on the captured dispatcher, passing a one-second timeout.
        /// Exceptions are swallowed, and they are logged only when no shutdown is in progress.
        /// </summary>
        private void DispatcherInvoke(Action action)
        {
            try
            {
                _currentDispatcher?.Invoke(action, DispatcherPriority.Normal, CancellationToken.None,
                    TimeSpan.FromSeconds(1));
            }
            catch (Exception e)
            {
                if (!_shutdown)
                {
                    Logger.Error(e, "Dispatcher failure.");
                }
            }
        }

        /// <summary>
        /// Signature of the Completed event, which Shutdown raises with no arguments.
        /// </summary>
        public delegate void CompletedHandler();

        #endregion

        #region INotifyPropertyChanged event
        /// <summary>
        /// Event handler for any property that is changed while the application is running.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the IpAddress setter raises
        /// "IpAddress" without passing it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }// End of class
}// End of namespace
