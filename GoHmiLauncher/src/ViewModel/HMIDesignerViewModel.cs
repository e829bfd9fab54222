/*
 * Drives the launcher window: it discovers instances in timed rounds, shows them as a sorted list,
 * keeps the user's selection across rebuilds by app id, and launches the external HMI designer
 * against the selected instance. Discover starts a round and a timer. When the timer elapses,
 * discovery stops and UpdateInstances queues RefreshInstances on the dispatcher to rebuild the
 * list; under auto refresh it then starts the next round. A launch runs on a worker thread that
 * may force a fresh round first and wait on an AutoResetEvent that UpdateInstances sets. It then
 * starts the designer and closes the window after a delay.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using GoHmiLauncher.View;
using GoPxLNETCommon.View;
using GoPxLNETCommon.Exception;
using GoPxLNETCommon.Model;
using GoPxLNETCommon.ViewModel;
using NLog;
using System.Configuration;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace GoHmiLauncher.ViewModel
{
    /// <summary>
    /// Property names in the notifications are string literals, so renaming a bound property means
    /// updating those strings as well.
    /// </summary>
    public class HmiDesignerViewModel : INotifyPropertyChanged
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Wraps one discovered instance as a list row. Selected and ItemTooltip raise no
        /// notification themselves, so callers call UpdateControls after changing them.
        /// </summary>
        public class InstanceItem : INotifyPropertyChanged
        {
            public DiscoveryInstance Instance;

            public InstanceItem(DiscoveryInstance instance, bool selected, string tooltip)
            {
                Instance = instance;
                Selected = selected;
                ItemTooltip = tooltip;
            }

            public void UpdateControls()
            {
                OnPropertyChanged("ItemTooltip");
                OnPropertyChanged("ItemColor");
            }

            public Boolean Selected { get; set; }
            
            /// <summary>
            /// An error takes precedence: an instance with an error shows orange even when
            /// selected. Otherwise the row is light gray when selected and transparent when not.
            /// </summary>
            public Color ItemColor => Instance.HasError() ? Colors.Orange : (Selected ? Colors.LightGray : Colors.Transparent); 

            public bool IsHmiRunning => Instance.HMIStatus == (int) HmiStatus.Running;
            
            public string DisplayName => Instance.DisplayName;

            public string DeviceModel => Instance.DeviceModel;

            public string DisplayAddress => Instance.DisplayAddress;

            public string AppVersion => Instance.AppVersion;

            public string AppId => Instance.AppId;

            public String ItemTooltip { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        private HmiDesignerView _view;

        private readonly IDiscovery _discovery;

        /// <summary>
        /// Intervals in ms. The 2000 ms interval applies only to the first round, so the initial
        /// list appears quickly; later rounds use the command-line interval or 5000.
        /// </summary>
        private const int FirstTimerInterval = 2000;
        private const int DefaultTimerInterval = 5000;
        private const int HmiPort = 10123;
        private const int DisableHmiWait = 5000;
        private const int HmiCheckMaxWait = 15000;
        private const string HmiNotRunning = "Selected instance does not have HMI running.";

        private ICommand _refreshCommand;
        private ICommand _hmiCommand;

        private ObservableCollection<InstanceItem> _instances;
        private InstanceItem _selectedInstance;
        /// <summary>
        /// Rebuilds create new item objects, so the selection is restored by matching this id.
        /// </summary>
        private string _previousSelectedAppId;
        private Timer _discoveryTimer;
        private bool _autoRefresh;
        /// <summary>
        /// True from Discover until the queued rebuild in UpdateInstances runs. It prevents
        /// overlapping rounds and disables Refresh.
        /// </summary>
        private bool _isDiscovering;
        private bool _firstDiscover;

        private readonly int _timerInterval;
        /// <summary>
        /// Non-null only while a launch waits for a check round; UpdateInstances sets it once its
        /// rebuild is done.
        /// </summary>
        private AutoResetEvent _hmiCheckEvent;

        /// <summary>
        /// These must match the header Content text, because the clicked header's text becomes
        /// _sortColumn. A header with other text matches no case in RefreshInstances, so the list
        /// keeps discovery order.
        /// </summary>
        private const string ColumnAppName = "Device/Application name";
        private const string ColumnDeviceModel = "Device type";
        private const string ColumnAddress = "IP address";
        private const string ColumnAppVersion = "Version";
        private string _sortColumn;
        private ListSortDirection _sortDirection;

        public HmiDesignerViewModel(int? timer)
        {
            _timerInterval = timer ?? DefaultTimerInterval;
            _firstDiscover = true;
            _discovery = new Discovery();
        }

        private string AssemblyLocation => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        
        private string HmiDesignerPath =>  ConfigurationManager.AppSettings["HMIDesignerPath"] ?? "";

        /// <summary>
        /// The setting is appended without a separator, so it must start with one, e.g.
        /// "\Designer\app.exe". A missing setting yields the directory itself, File.Exists returns
        /// false, and launching stays disabled.
        /// </summary>
        private string HmiDesignerFile => AssemblyLocation + HmiDesignerPath;

        public void Initialize()
        {
            // The collection is created before the view so that bindings start against a non-null
            // list. Discovery is started only after the events are wired.
            Instances = new ObservableCollection<InstanceItem>();

            Logger.Info("Opening GoHMI Designer view.");
            _view = new HmiDesignerView {DataContext = this,};
            _view.Show();
            _view.ColumnHeaderClickEvent += OnColumnHeaderClick;
            _view.InstancesDoubleClickEvent += OnInstancesDoubleClick;

            ViewUtils.AdjustColumnMinWidth(_view.InstancesListView.View);

            _discovery.StatusChangedEvent += OnStatusChanged;
            Discover();
        }

        public string ApplicationId => SelectedInstance?.AppId ?? "";
        
        public string Version => SelectedInstance?.AppVersion;

        public String Title => DisplayName;

        public string DisplayName => SelectedInstance?.DisplayName;

        public string DisplayStatus => SelectedInstance?.DisplayStatus;

        /// <summary>
        /// False when there is no selection or the display name is empty, since a null length
        /// compares as false.
        /// </summary>
        public bool IsApplication => Title?.Length > 0;

        public bool CanRefresh => !_isDiscovering && !IsAutoRefresh;

        /// <summary>
        /// All three conditions must hold. The designer file is checked on disk on every read.
        /// </summary>
        public bool CanLaunchHmi => ((SelectedInstance != null) && (File.Exists(HmiDesignerFile)) && SelectedInstanceItem.IsHmiRunning);

        public string HmiLaunchTooltip => CanLaunchHmi ? null : HmiNotRunning;

        public ObservableCollection<InstanceItem> Instances
        {
            get => _instances;
            set
            {
                _instances = value;
                OnPropertyChanged("Instances");
            }
        }

        public DiscoveryInstance SelectedInstance => SelectedInstanceItem?.Instance;
 
        /// <summary>
        /// If the outgoing item carries an OriginalInstance, Copy is called with it before the
        /// selection moves, and the incoming item's OriginalInstance is cleared. There is no
        /// equality check, so assigning the same item repeats every step. Each row is refreshed so
        /// its ItemColor follows the new Selected flags.
        /// </summary>
        public InstanceItem SelectedInstanceItem
        {
            get => _selectedInstance;
            set
            {
                if (_selectedInstance?.Instance.OriginalInstance != null)
                {
                    _selectedInstance.Instance.Copy(_selectedInstance.Instance.OriginalInstance);
                }
                if (_selectedInstance != null) _selectedInstance.Selected = false;
                _selectedInstance = value;
                if (_selectedInstance != null)
                {
                    _selectedInstance.Selected = true;
                    _selectedInstance.Instance.OriginalInstance = null;
                    _previousSelectedAppId = _selectedInstance.AppId;
                }
                UpdateControls();
                OnPropertyChanged("CanLaunchHmi");
                OnPropertyChanged("HmiLaunchTooltip");
                foreach (var instance in Instances)
                {
                    instance.UpdateControls();
                }
            }
        }

        /// <summary>
        /// Turning on clears every tooltip and starts a round; UpdateInstances then chains further
        /// rounds. If a round is already running, Discover returns at once, and chaining starts
        /// when that round ends. Turning off stops discovery and the timer immediately and shows
        /// what has been found so far.
        /// </summary>
        public bool IsAutoRefresh
        {
            get => _autoRefresh;
            set
            {
                _autoRefresh = value;
                if (_autoRefresh)
                {
                    foreach(var instance in Instances)
                    {
                        instance.ItemTooltip = null;
                        instance.UpdateControls();
                    }
                    Logger.Info("Auto refreshing.");
                    Discover();
                }
                else
                {
                    Logger.Info("Stopping auto refresh.");
                    _discovery.StopDiscovery();
                    _discoveryTimer?.Stop();
                    _discoveryTimer = null;
                    _isDiscovering = false;
                    UpdateInstances();
                }
                OnPropertyChanged("CanRefresh");
            }
        }

        /// <summary>
        /// Commands are created once on first access and always report executable.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new RelayCommand((execute) => OnRefresh(), (canExecute) => true));

        public ICommand HmiCommand => _hmiCommand ?? (_hmiCommand = new RelayCommand((execute) => OnHmi(), (canExecute) => true));

        private void OnRefresh()
        {
            Logger.Info("Refreshing.");
            Discover();
        }

        private void OnHmi()
        {
            LaunchHmi();
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread. The timer is stopped and
        /// dropped on its first elapse, so each round ends exactly once. The list rebuild is only
        /// queued here, so these notifications fire before it runs.
        /// </summary>
        public void OnDiscoveryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _discovery.StopDiscovery();
            _discoveryTimer?.Stop();
            _discoveryTimer = null;
            UpdateInstances();
            UpdateControls();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Clicking the same column while ascending switches to descending; any other click sets
        /// ascending. For example, clicking Version three times gives ascending, descending,
        /// ascending. The current items are re-sorted without a new discovery round.
        /// </summary>
        public void OnColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (sender is GridViewColumnHeader column)
            {
                var name = column.Content.ToString();
                Logger.Debug($"User sorted list by {name}");
                if (name == _sortColumn && _sortDirection == ListSortDirection.Ascending)
                {
                    _sortDirection = ListSortDirection.Descending;
                }
                else
                {
                    _sortDirection = ListSortDirection.Ascending;
                }
                _sortColumn = name;
                RefreshInstances(Instances.Select(item => item.Instance).ToList());
            }
        }

        public void OnInstancesDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double-click while launching is possible, and only on an element whose
            // DataContext is a row, so clicks on empty space are ignored.
            if (!CanLaunchHmi || e.ChangedButton != MouseButton.Left) return;
            if (!(((FrameworkElement)e.OriginalSource).DataContext is InstanceItem)) return;
            LaunchHmi();
        }
        public void OnStatusChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// Does nothing while a round runs. Otherwise it starts discovery and a new timer whose
        /// elapse ends the round: 2000 ms the first time, then _timerInterval, such as 5000.
        /// </summary>
        private void Discover()
        {
            if (_isDiscovering) return;
            _isDiscovering = true;
            OnPropertyChanged("CanRefresh");

            Logger.Debug("Starting discovery");
            _discovery.StartDiscovery(false);
            _discoveryTimer = new Timer
            {
                Interval = _firstDiscover ? FirstTimerInterval : _timerInterval,
            };
            _discoveryTimer.Elapsed += OnDiscoveryTimerElapsed;
            _discoveryTimer.Start();
            _firstDiscover = false;
        }

        private void UpdateControls()
        {
            OnPropertyChanged("SelectedInstanceItem");
            OnPropertyChanged("IsApplication");
            OnPropertyChanged("Title");
            OnPropertyChanged("DisplayName");
            OnPropertyChanged("DisplayStatus");
        }

        private void UpdateInstances()
        {
            Logger.Debug("Updating instances");
            // Callers may run on the timer thread, so the work is queued to the dispatcher. With
            // no current Application nothing is queued and _isDiscovering stays true.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshInstances(_discovery.GetInstances());

                _isDiscovering = false;
                OnPropertyChanged("CanRefresh");
                OnPropertyChanged("CanLaunchHmi");
                OnPropertyChanged("HmiLaunchTooltip");

                if (IsAutoRefresh)
                {
                    // _isDiscovering was cleared just above, so this call passes the guard in
                    // Discover.
                    Discover();
                }
                
                // Signal autorefresh completion on HMI check
                if (_hmiCheckEvent != null)
                {
                    // Any round that finishes while a check waits releases it, including a round
                    // started before the check.
                    _hmiCheckEvent.Set();
                }
            }));
        }

        /// <summary>
        /// Replaces the whole collection with new items. Tooltips are null under auto refresh;
        /// otherwise they are the display name and app id on two lines. With an empty input the
        /// list is emptied and no selection is assigned.
        /// </summary>
        private void RefreshInstances(List<DiscoveryInstance> instances)
        {
            Logger.Debug("Refreshing instances");
            Instances = new ObservableCollection<InstanceItem>();

            if (instances.Count > 0)
            {
                if (_sortColumn == null)
                {
                    // Before any header click, sorting is by display name in the default
                    // direction, which is Ascending because it is the enum's zero value.
                    Sort(ref instances, instance => instance?.DisplayName);
                } 
                else
                {
                    Logger.Debug("Sorting list by " + _sortColumn);
                    switch (_sortColumn) 
                    {
                        case ColumnAppName:
                            Sort(ref instances, instance => instance.DisplayName);
                            break;
                        case ColumnDeviceModel:
                            Sort(ref instances, instance => instance.DeviceModel);
                            break;
                        case ColumnAddress:
                            Sort(ref instances, instance => instance.Address);
                            break;
                        case ColumnAppVersion:
                            Sort(ref instances, instance => instance.AppVersion);
                            break;
                    }
                }
                foreach (var instance in instances)
                {
                    var tooltip = IsAutoRefresh ? null : (instance.DisplayName + Environment.NewLine + instance.AppId); 
                    Instances.Add(new InstanceItem(instance, false, tooltip));
                }
                var previousItem = Instances.FirstOrDefault(item => item.AppId == _previousSelectedAppId);
                // If the previously selected app id is still present, that row is reselected;
                // otherwise the first row is selected.
                SelectedInstanceItem = previousItem ?? (Instances.Count > 0 ? Instances[0] : null);
            }

            OnPropertyChanged("Instances");
            foreach (var instance in Instances)
            {
                instance.UpdateControls();
            }
            UpdateControls();
        }

        /// <summary>
        /// The list is passed by ref because OrderBy builds a new list. On an ArgumentNullException
        /// the error is logged and the list keeps its prior order.
        /// </summary>
        private void Sort<TKey>(ref List<DiscoveryInstance> list, Func<DiscoveryInstance, TKey> sorter)
        {
            try
            {
                if (_sortDirection == ListSortDirection.Ascending)
                {
                    list = list.OrderBy(sorter).ToList();
                }
                else
                {
                    list = list.OrderByDescending(sorter).ToList();
                }
            }
            catch (ArgumentNullException e)
            {
                Logger.Error(e, "Found empty instance in sorting.");
            }
        }

        private void LaunchHmi()
        {
            // A separate thread keeps the waits, up to 15 s for the check plus 5 s before closing,
            // off the UI thread.
            var thread = new Thread(() => LaunchHmiThread());
            thread.Start();
        }

        private void LaunchHmiThread()
        {
            // Captured once, so list rebuilds during the check do not change the launch target.
            var selected = SelectedInstance;
            if (selected == null) return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }));

            // Validate HMI is running on instance
            if (!IsAutoRefresh && _timerInterval <= DefaultTimerInterval)
            {
                Logger.Info("Checking that HMI Designer can be started.");
                _hmiCheckEvent = new AutoResetEvent(false);
                Discover();
                // Returns when the round's rebuild signals or after 15000 ms, whichever comes
                // first. The result is not checked, so after a timeout the test below uses
                // whatever list exists.
                _hmiCheckEvent.WaitOne(HmiCheckMaxWait);
                _hmiCheckEvent.Dispose();
                _hmiCheckEvent = null;
                // Read on the dispatcher, which may still be rebuilding the list after a timeout.
                if (Application.Current.Dispatcher.Invoke(() => Instances.All(item => item.AppId != selected.AppId)))
                {
                    // Reached when no current row has the selected app id. The window stays open
                    // so the user can choose again.
                    MessageBox.Show("The selected instance " + selected.DisplayName + " is not running", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    Logger.Error("The selected instance " + selected.DisplayName + " is not running");
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
                    return;
                }
            }

            Logger.Info("Starting HMI Designer.");

            try
            {
                // Directory setup logs its own failures, so the launch continues regardless.
                SetupDesignerDataDirectory(selected.AppId, out var designerDataPath);
                // Started on this thread, so a Win32Exception from the shell reaches the catch below.
                var path = HmiDesignerFile;
                var arguments = $"--host={selected.Address} --port={HmiPort} --user-data={designerDataPath}";
                ViewUtils.StartDesktopProcess(path, arguments, Path.GetDirectoryName(path));
            }
            catch (Win32Exception w32e)
            {
                // The native error code separates a declined blocked-install prompt from other
                // start failures.
                var error = (w32e.NativeErrorCode == (int)ErrorCode.E_SMARTSCREEN_APP_INSTALL_BLOCKED) ?
                    "User declined SmartScreen prompt for " + HmiDesignerFile :
                    "Failed to start " + HmiDesignerFile + ".";
                Logger.Error(w32e, error);
                MessageBox.Show(error + Environment.NewLine + w32e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to start HMI Designer {HmiDesignerFile} with arguments {selected.Address} {HmiPort}.");
            }

            // Runs after success or a caught failure alike: the cursor is reset and the launcher
            // window closes after 5 s.
            Thread.Sleep(DisableHmiWait);

            Application.Current.Dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));

            Logger.Info("Shutting down HMI Designer Launcher.");
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { _view.Close(); }));
        }

    /// <summary>
    /// path is assigned before the try, so callers receive the relative path even if creation
    /// fails. Only the directory is created under the user's roaming ApplicationData, and
    /// CreateDirectory also creates any missing parent directories.
    /// </summary>
    private void SetupDesignerDataDirectory(string appId, out string path)
    {
        path = Path.Combine("EVDARIA", "GoHMIDesigner", "Instances", appId);
        try
        {
            var completePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), path);
            if (!Directory.Exists(completePath))
            {
                Directory.CreateDirectory(completePath);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to setup designer data directory");
        }
    }
    }
}
