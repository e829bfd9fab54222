/*
 * Drives a WPF window that lists discovered device and PC application instances. It lets the user
 * edit the selected device's IP settings and runs launch, restart, factory-restore and
 * backup/restore transfer actions against that instance. Initialize shows the view and calls
 * Discover, which starts a discovery pass and a timer. When the timer fires, the pass is stopped
 * and UpdateInstances marshals to the UI dispatcher to rebuild the list through RefreshInstances,
 * calling Discover again when auto refresh is on. The selection is tracked by application ID so
 * each rebuilt list reselects the same instance, and the Editing flag, the _updatingIp and
 * _updatingInstances guards and the OriginalInstance snapshot keep the IP controls and the
 * periodic rebuilds from overwriting each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GoPxLDiscovery.View;
using GoPxLNETCommon;
using GoPxLNETCommon.Model;
using GoPxLNETCommon.View;
using GoPxLNETCommon.ViewModel;
using NLog;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace GoPxLDiscovery.ViewModel
{
    public class DiscoveryViewModel : INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Wraps one DiscoveryInstance as a list row. It adds a selection flag, a tooltip and a
        /// back-reference to the view model, whose App ID column width decides how much of the ID
        /// ShortAppId shows.
        /// </summary>
        public class InstanceItem : INotifyPropertyChanged
        {
            private DiscoveryViewModel _host;

            public DiscoveryInstance Instance;
            public InstanceItem(DiscoveryInstance instance, bool selected, string tooltip, DiscoveryViewModel host)
            {
                Instance = instance;
                Selected = selected;
                ItemTooltip = tooltip;
                _host = host;
            }

            /// <summary>
            /// Selected and ItemTooltip raise no change notifications themselves, so callers invoke
            /// this after a change of selection, tooltip or column width to refresh the row
            /// properties that depend on them.
            /// </summary>
            public void UpdateControls()
            {
                OnPropertyChanged("ItemTooltip");
                OnPropertyChanged("ItemColor");
                OnPropertyChanged("ShortAppId");
            }

            public bool Selected { get; set; }
            /// <summary>
            /// An instance that reports an error stays orange even when selected; otherwise a
            /// selected row is light gray and the others are transparent.
            /// </summary>
            public Color ItemColor { get { return Instance.HasError() ? Colors.Orange : Selected ? Colors.LightGray : Colors.Transparent; } }
            public string DisplayName { get { return Instance.DisplayName; } }
            public string DeviceModel { get { return Instance.DeviceModel; } }
            public string DisplayAddress { get { return Instance.DisplayAddress; } }
            public string AppVersion { get { return Instance.AppVersion; } }
            /// <summary>
            /// The empty setter ignores assigned values; the text is always recomputed from the
            /// host's current App ID column width.
            /// </summary>
            public string ShortAppId { get { return Instance.GetShortAppId(_host.AppIdColumnWidth); } set { } }
            public string AppId { get { return Instance.AppId;  } }
            public string DisplayWebPort { get { return Instance.DisplayWebPort; } }
            public string DisplayControlPort { get { return Instance.DisplayControlPort; } }
            public string DisplayGdpPort { get { return Instance.DisplayGdpPort; } }
            public string ItemTooltip { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Created in Initialize; CanApply, SetEditingProperties, UpdateIpControls and OnApply read
        /// its IP controls, so they need Initialize to have run first.
        /// </summary>
        private DiscoveryView _view;
        private TransferViewModel _transferViewModel;

        private readonly IDiscovery _discovery;      
        private readonly IServerConnection _server;

        private ICommand _refreshCommand;
        private ICommand _launchCommand;
        private ICommand _applyCommand;
        private ICommand _restoreDefaultsCommand;
        private ICommand _restartDeviceCommand;
        private ICommand _restoreFactoryCommand;
        private ICommand _transferCommand;

        private ObservableCollection<InstanceItem> _instances;

        private InstanceItem _selectedInstance;
        /// <summary>
        /// Application ID of the last selected item; RefreshInstances uses it to pick the same
        /// instance again after the list is rebuilt from new discovery results.
        /// </summary>
        private string _previousSelectedAppId;
        /// <summary>
        /// Non-null only while a discovery pass is timed; StartTimer creates it and
        /// OnDiscoveryTimerElapsed or turning auto refresh off drops it.
        /// </summary>
        private Timer _discoveryTimer;
       
        private bool _autoRefresh;
        /// <summary>
        /// Set by Discover and cleared on the UI thread in UpdateInstances or when auto refresh is
        /// switched off; it blocks overlapping passes and disables manual refresh.
        /// </summary>
        private bool _isDiscovering;
        private bool _isDhcp;
        /// <summary>
        /// True from OnApply until its background wait ends; it disables editing and makes the
        /// selection setter ignore changes while edits are pending.
        /// </summary>
        private bool _settingIp;
        private bool _editing;
        /// <summary>
        /// Set while UpdateIpControls writes the selected instance's values into the IP controls,
        /// so OnIpModified does not count those writes as user edits.
        /// </summary>
        private bool _updatingIp;
        /// <summary>
        /// True while the discard warning box is open; UpdateInstances then skips rebuilding the
        /// list.
        /// </summary>
        private bool _showingWarning;
        /// <summary>
        /// Set around the Instances notification during editing so that a selection change caused
        /// by it returns early instead of showing the discard warning.
        /// </summary>
        private bool _updatingInstances;
        /// <summary>
        /// Makes only the first discovery timer of the session use FirstTimerInterval.
        /// </summary>
        private bool _firstDiscover;
        /// <summary>
        /// Set by Closing; the timer handler and OnStatusChanged then stop touching the list.
        /// </summary>
        private bool _closing;
        private bool _transferring;

        /// <summary>
        /// Intervals are in milliseconds: the first pass waits 2000, later passes wait the
        /// constructor value or 5000, and after applying IP settings the UI waits the IP interval
        /// or 40000 before discovering again.
        /// </summary>
        private const int FirstTimerInterval = 2000;
        private const int DefaultTimerInterval = 5000;
        private const int DefaultIpTimerInterval = 40000;
        /// <summary>
        /// Compared with Win32Exception.ErrorCode in OnLaunch; only a failure with this code is
        /// shown to the user.
        /// </summary>
        private const int NoBrowserErrorCode = -2147467259;

        private readonly int _timerInterval;
        private readonly int _ipTimerInterval;

        /// <summary>
        /// Actual width of the App ID column, kept current by the column handlers added in
        /// Initialize and read by every row's ShortAppId.
        /// </summary>
        public double AppIdColumnWidth = 0;
        private readonly bool _isTransferVisible;

        // Columns
        private string _sortColumn;
        /// <summary>
        /// Header texts of the list columns. OnColumnHeaderClick stores the clicked header's
        /// content, and RefreshInstances matches it against these to choose the sort key, so they
        /// must equal the headers shown.
        /// </summary>
        private const string ColumnAppName = "Device/Application name";
        private const string ColumnDeviceModel = "Device type";
        private const string ColumnAddress = "IP address";
        private const string ColumnAppVersion = "Version";
        private const string ColumnAppId = "Application ID";
        private const string ColumnWebPort = "Web port";
        private const string ColumnControlPort = "Control port";
        private const string ColumnGdpPort = "GDP port";

        private ListSortDirection _sortDirection;
        /// <summary>
        /// Put in front of DisplayName, with a space, in Title while there are unsaved IP edits.
        /// </summary>
        private const string EditingMarker = "*";
        private const string NotReadyInfo = "The discovery protocol for the device may not have completed in time, try clicking refresh.";

        /// <summary>
        /// Null arguments fall back to the defaults, so (null, null) gives 5000 ms discovery passes
        /// and a 40000 ms wait after an IP change. The transfer button is visible only when the
        /// Transfer app setting is exactly "true".
        /// </summary>
        public DiscoveryViewModel(int? timer, int? ipTimer)
        {
            _timerInterval = timer ?? DefaultTimerInterval;
            _ipTimerInterval = ipTimer ?? DefaultIpTimerInterval;
            _firstDiscover = true;
            _discovery = new Discovery();
            _server = new ServerConnection();
            _closing = false;
            _isTransferVisible = ConfigurationManager.AppSettings["Transfer"] == "true";
        }

        public void Initialize()
        {
            // The collection must exist before the view binds to it and before any handler
            // iterates Instances.
            Instances = new ObservableCollection<InstanceItem>();
            
            Logger.Info("Opening GoPxLDiscovery view.");
            _view = new DiscoveryView() { DataContext = this };
            _view.Show();
            _view.IpModifiedEvent += OnIpModified;
            _view.ColumnHeaderClickEvent += OnColumnHeaderClick;
            ViewUtils.AdjustColumnMinWidth(_view.InstancesListView.View);

            if (_view.InstancesListView.View is GridView gridView)
            {
                foreach (var column in gridView.Columns)
                {
                    ((INotifyPropertyChanged)column).PropertyChanged += (sender, e) =>
                    {
                        // Every column's property changes are observed, but only changes to the
                        // App ID column update the stored width and make each row recompute its
                        // shortened ID.
                        if (column.Header.ToString().Contains(ColumnAppId))
                        {
                            AppIdColumnWidth = ((GridViewColumn)sender).ActualWidth;
                            foreach (var item in Instances)
                            {
                                item.UpdateControls();
                            }
                        }
                        
                    };
                }
                // Seeds the width from the fifth column before any change event arrives.
                AppIdColumnWidth = gridView.Columns[4].ActualWidth;               
            }

            // Subscribed before the first Discover so that status changes during that pass are
            // handled.
            _discovery.StatusChangedEvent += OnStatusChanged;
            Discover();
        }

        // Closing
        //
        public void Closing()
        {
            // Only sets the flag; the timer handler and OnStatusChanged check it and then skip
            // updating the list.
            _closing = true;
        }

        // View methods
        //
        public string ApplicationId
        {
            get { return SelectedInstance?.AppId ?? ""; }
        }

        public string Version
        {
            get { return SelectedInstance?.AppVersion; }
        }

        public string Title
        {
            get { return Editing ? EditingMarker + " " + DisplayName : DisplayName; }
        }

        public int WebPort
        {
            // Each port getter returns -1 when nothing is selected.
            get { return SelectedInstance?.WebPort ?? -1; }
        }

        public int ControlPort
        {
            get { return SelectedInstance?.ControlPort ?? -1; }
        }

        public int GdpPort
        {
            get { return SelectedInstance?.GdpPort ?? -1; }
        }

        public string SerialNumber
        {
            get { return SelectedInstance?.SerialNumber; }
        }

        public string Model
        {
            get { return SelectedInstance?.DeviceModel; }
        }

        public string DisplayName
        {
            get { return SelectedInstance?.DisplayName; }
        }

        public string DisplayStatus
        {
            // Empty with no selection; for a device that is not ready, the fixed hint replaces the
            // device's own status text.
            get { return SelectedInstance != null ? IsDeviceReady ? SelectedInstance?.DisplayStatus : NotReadyInfo : ""; }
        }

        public string DisplayWebPort
        {
            get { return SelectedInstance?.DisplayWebPort; }
        }       

        public string DisplayControlPort
        {
            get { return SelectedInstance?.DisplayControlPort; }
        }

        public string DisplayGdpPort
        {
            get { return SelectedInstance?.DisplayGdpPort; }
        }

        public string AppName
        {
            get { return SelectedInstance?.AppName; }
        }

        public bool IsRemote
        {
            get {return SelectedInstance?.IsRemote ?? false; }
        }

        public bool IsApplication
        {
            // True whenever Title is non-empty, meaning the selected instance has a display name
            // or editing is active.
            get { return Title?.Length > 0; }
        }

        public bool IsSensorModel(string model)
        {
            // Any non-empty model that is not one of the GoMax names counts as a sensor: "NX" is
            // GoMax, and an empty model is a PC instance per IsPcInstanceModel.
            return model?.Length > 0 && !IsGoMaxModel(model);
        }

        public bool IsConnectableSensor
        {
            get { return Model?.Length > 0 && !IsGoMaxModel(Model) && !IsCurrentDhcp && !IsLinkLocalAddress; }
        }

        public bool IsConnectableGoMax
        {
            // Because the model is non-empty here, !IsSensorModel reduces to IsGoMaxModel.
            get { return Model?.Length > 0 && !IsSensorModel(Model) && !IsCurrentDhcp && !IsLinkLocalAddress; }
        }

        public bool IsLinkLocalAddress
        {
            // Prefers the OriginalInstance snapshot when one exists, so that during editing or
            // after OnApply the check sees the address the device had before the edits and not the
            // values written into the instance.
            get { return SelectedInstance != null && ((SelectedInstance.OriginalInstance != null && SelectedInstance.OriginalInstance.Address.StartsWith("169.254")) ||
                                                 (SelectedInstance.OriginalInstance == null && SelectedInstance.Address.StartsWith("169.254"))); }
        }

        public bool IsGoMaxModel(string model)
        {
            return model == "GoMax" || model == "NX" || model == "Orin" || model == "OrinPlus";
        }

        public bool IsPcInstanceModel(string model)
        {
            return string.IsNullOrEmpty(model);
        }

        public bool IsCurrentDhcp
        {
            // Same rule as IsLinkLocalAddress, applied to the DHCP flag.
            get { return SelectedInstance != null && ((SelectedInstance.OriginalInstance != null && SelectedInstance.OriginalInstance.Dhcp) ||
                                                  (SelectedInstance.OriginalInstance == null && SelectedInstance.Dhcp)); }
        }

        public bool IsDeviceReady
        {
            // Classic instances count as ready only once they report a web port; all other
            // instances are always ready.
            get { return SelectedInstance != null && (!SelectedInstance.IsClassic || !string.IsNullOrEmpty(SelectedInstance.DisplayWebPort)) ; }
        }

        public bool CanEdit
        {
            // Editing needs a local, non-emulated, ready sensor or GoMax device and no IP change
            // still in progress.
            get { return SelectedInstance != null && (IsSensorModel(Model) || IsGoMaxModel(Model)) && !IsRemote && !_settingIp && !SelectedInstance.IsEmulated && IsDeviceReady; }
        }

        public bool CanRefresh
        {
            get { return !_isDiscovering && !IsAutoRefresh; }
        }

        public bool CanLaunch
        {
            // A loopback address with WebPort 0 is excluded because OnLaunch would then build a
            // URL without a port; other addresses with port 0 open on the default HTTP port.
            get { return SelectedInstance != null && (IsConnectableSensor || IsPcInstanceModel(Model) || IsGoMaxModel(Model)) && IsDeviceReady && (SelectedInstance.Address != "127.0.0.1" || SelectedInstance.WebPort != 0); }
        }

        public bool CanRestart
        {
            get { return SelectedInstance != null && (IsConnectableSensor || IsConnectableGoMax) && !SelectedInstance.IsRemote && !SelectedInstance.IsClassic && !SelectedInstance.IsEmulated; }
        }

        public bool CanTransfer
        {
            // _transferring keeps this false from the moment a transfer starts until its Completed
            // handler runs.
            get { return !_transferring && SelectedInstance != null && !IsRemote && !SelectedInstance.IsClassic && (IsConnectableSensor || IsGoMaxModel(Model) || IsPcInstanceModel(Model)); }
        }

        public Visibility IsTransferVisible
        {
            get { return _isTransferVisible ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool Editing
        {
            get { return _editing;  }
            set { _editing = value; OnPropertyChanged("Title");  }
        }

        public bool CanApply
        {
            get 
            {
                var ip = _view.IpAddress.ViewModel.GetIpAddress();
                var mask = _view.Mask.ViewModel.GetIpAddress();
                var gateway = _view.Gateway.ViewModel.GetIpAddress();
                // Apply is offered only when all three IP controls yield a value, the instance is
                // local, and at least one of DHCP, address, mask or gateway differs from the
                // instance.
                return SelectedInstance != null && ip != null && mask != null && gateway != null && !SelectedInstance.IsRemote && (SelectedInstance.Dhcp != IsDhcp || SelectedInstance.Address != ip || SelectedInstance.Mask != mask || SelectedInstance.Gateway != gateway); 
            }
        }

        public ObservableCollection<InstanceItem> Instances
        {
            get { return _instances; }
            // The notification is suppressed while editing; RefreshInstances then raises it itself
            // with _updatingInstances set.
            set { _instances = value; if (!Editing) OnPropertyChanged("Instances"); }
        }

        public DiscoveryInstance SelectedInstance
        {
            get { return SelectedInstanceItem?.Instance; }
        }

        public InstanceItem SelectedInstanceItem
        {
            get
            {
                return _selectedInstance;
            }
            set 
            {
                // While edits are pending, a change made during a list rebuild or an IP apply is
                // ignored and the old selection kept. Any other change warns the user, and the
                // edits are dropped by clearing Editing.
                if (Editing)
                {
                    if (_updatingInstances || _settingIp)
                    {
                        return;
                    }
                    var message = "Discarding changes.";
                    _showingWarning = true;
                    Logger.Warn(message);
                    MessageBox.Show(message, "GoPxL Discovery", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _showingWarning = false;
                    Editing = false;
                }
                else if (_selectedInstance?.Instance.OriginalInstance != null)
                {
                    _selectedInstance.Instance.Copy(_selectedInstance.Instance.OriginalInstance);
                }
                if (_selectedInstance != null) _selectedInstance.Selected = false;
                _selectedInstance = value;
                if (_selectedInstance != null)
                {
                    _selectedInstance.Selected = true;
                    // Clears the new selection's snapshot so that editing it starts from its
                    // current values.
                    _selectedInstance.Instance.OriginalInstance = null;
                    _previousSelectedAppId = _selectedInstance.AppId;
                }
                // The IP controls are refilled before notifications go out, so CanApply and the
                // other flags compare against the new instance.
                UpdateIpControls();
                UpdateControls();
                foreach (var item in Instances)
                {
                    item.UpdateControls();
                }
            }
        }

        public bool IsAutoRefresh
        {
            get { return _autoRefresh; }
            set 
            {
                _autoRefresh = value;
                // Switching on clears all row tooltips and starts a pass; UpdateInstances then
                // keeps calling Discover after each rebuild for as long as the flag stays true.
                if (_autoRefresh)
                {
                    foreach (var item in Instances)
                    {
                        item.ItemTooltip = null;
                        item.UpdateControls();
                    }
                    Logger.Info("Auto refreshing.");
                    Discover();
                }
                else
                {
                    Logger.Info("Stopping auto refresh.");
                    // Switching off stops the pass and drops its timer so that no elapsed event
                    // can follow.
                    _discovery.StopDiscovery();
                    _discoveryTimer?.Stop();
                    _discoveryTimer = null;
                    _isDiscovering = false;
                    // Shows what the stopped pass found; IsAutoRefresh is already false, so
                    // UpdateInstances will not start another pass.
                    UpdateInstances();
                }
                OnPropertyChanged("CanRefresh"); 
            }
        }

        public bool IsDhcp
        {
            get { return _isDhcp; }
            set { _isDhcp = value; SetEditingProperties(); UpdateControls(); }
        }

        public ICommand RefreshCommand
        {
            get
            {
                // Each command's canExecute always returns true; whether an action is available is
                // exposed through the Can* properties instead.
                return _refreshCommand ??
                       (_refreshCommand = new RelayCommand(execute => OnRefresh(), canExecute => { return true; }));
            }
        }

        public ICommand LaunchCommand
        {
            get
            {
                return _launchCommand ??
                       (_launchCommand = new RelayCommand(execute => OnLaunch(), canExecute => { return true; }));
            }
        }

        public ICommand ApplyCommand
        {
            get
            {
                return _applyCommand ??
                       (_applyCommand = new RelayCommand(execute => OnApply(), canExecute => { return true; }));
            }
        }

        public ICommand RestoreDefaultsCommand
        {
            get
            {
                return _restoreDefaultsCommand ??
                       (_restoreDefaultsCommand = new RelayCommand(execute => OnRestoreDefaults(), canExecute => { return true; }));
            }
        }

        public ICommand RestartDeviceCommand
        {
            get
            {
                return _restartDeviceCommand ??
                       (_restartDeviceCommand = new RelayCommand(execute => OnRestartDevice(), canExecute => { return true; }));
            }
        }

        public ICommand RestoreFactoryCommand
        {
            get
            {
                return _restoreFactoryCommand ??
                       (_restoreFactoryCommand = new RelayCommand(execute => OnRestoreFactory(), canExecute => { return true; }));
            }
        }

        public ICommand TransferCommand
        {
            get
            {
                return _transferCommand ??
                       (_transferCommand = new RelayCommand(execute => OnTransfer(), canExecute => { return true; }));
            }
        }

        // Button callbacks
        //
        private void OnRefresh()
        {
            Logger.Info("Refreshing.");
            Discover();
        }

        private void OnLaunch()
        {
            if (SelectedInstance == null)
            {
                return;
            }
               
            string webpage;
            try
            {
                webpage = new Uri(SelectedInstance.WebPort == 0 ?
                                                    "http://" + SelectedInstance.Address + "/" :
                                                    string.Format("http://{0}:{1}", SelectedInstance.Address, SelectedInstance.WebPort)).ToString();
            }
            catch (UriFormatException e)
            {
                Logger.Error(e, "Error in launching GUI for " + SelectedInstance.AppName + ".");
                MessageBox.Show(e.Message);
                return;
            }

            try
            {
                // Hands the URL string to Process.Start to open it.
                Process.Start(webpage);
                Logger.Info("Launching GoPxL GUI for at "  + webpage + ".");
            }
            catch (Win32Exception e)
            {
                Logger.Error(e, "Error in launching GUI for " + SelectedInstance.AppName + " at " + webpage + ".");
                // Win32Exceptions with other codes are only logged, with no message box.
                if (e.ErrorCode == NoBrowserErrorCode)
                {
                    MessageBox.Show(e.Message);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in launching GUI for " + SelectedInstance.AppName + " at " + webpage + ".");
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Writes the edited values into the selected instance, sends them with SetIp, then waits
        /// on a background thread before rediscovering.
        /// </summary>
        private void OnApply()
        {
            SelectedInstance.Dhcp = IsDhcp;
            SelectedInstance.Address =  _view.IpAddress.ViewModel.GetIpAddress();
            SelectedInstance.Mask = _view.Mask.ViewModel.GetIpAddress();
            SelectedInstance.Gateway = _view.Gateway.ViewModel.GetIpAddress();
            _settingIp = true;
            OnPropertyChanged("CanEdit");
            Mouse.OverrideCursor = Cursors.Wait;

            // The snapshot taken when editing began supplies the old values logged next to the new
            // ones.
            var oldValues = SelectedInstance.OriginalInstance;
            var newIp = string.Format("{0}, {1}, {2}, {3}", SelectedInstance.Address, SelectedInstance.Mask, SelectedInstance.Gateway, SelectedInstance.Dhcp);
            var oldIp = string.Format("{0}, {1}, {2}, {3}", oldValues.Address, oldValues.Mask, oldValues.Gateway, oldValues.Dhcp);
            Logger.Info("Setting IP for " + SelectedInstance.DisplayName + ": " + newIp + "; Old IP: " + oldIp + ".");
            _discovery.SetIp(SelectedInstance);

            // The wait runs off the UI thread, and only the cursor reset is marshalled to the
            // dispatcher; the Discover call at the end starts a new pass whose results arrive
            // through UpdateInstances on the UI thread.
            new Thread(() =>
            {
                Thread.Sleep(_ipTimerInterval);
                // With the default interval this logs 40000 / 1000 = 40 seconds.
                Logger.Info($"Updating UI after {_ipTimerInterval/1000} second wait for device bootup.");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                }));
                
                _settingIp = false;
                Editing = false;
                OnPropertyChanged("CanEdit");

                Discover();
                
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Loads factory address, mask and gateway into the controls and switches DHCP off without
        /// sending anything; the user still has to apply the values.
        /// </summary>
        private void OnRestoreDefaults()
        {
            // Editing is set and a snapshot is taken first, so the values from before the restore
            // are kept for OnApply's log and for Copy on deselection.
            Editing = true;
            if (SelectedInstance.OriginalInstance == null)
            {
                SelectedInstance.OriginalInstance = new DiscoveryInstance(SelectedInstance);
            }
            Logger.Info("Restoring factory defaults.");
            // Writes the field rather than IsDhcp so that the setter's SetEditingProperties does
            // not recompute Editing.
            _isDhcp = false;
            _view.IpAddress.ViewModel.SetIpAddress("192.168.1.10");
            _view.Mask.ViewModel.SetIpAddress("255.255.255.0");
            _view.Gateway.ViewModel.SetIpAddress("0.0.0.0");
            UpdateControls();
        }

        private void OnRestartDevice()
        {
            // PC instances are skipped; the confirmation text names a GoMax or a sensor depending
            // on the model.
            if (IsPcInstanceModel(Model))
            {
                return;
            }
            var message = "Are you sure you want to shut down and restart ";
            message += IsGoMaxModel(Model) ? "the GoMax" : "the sensor";
            message = message + " with ID " + SelectedInstance.AppId + "?" + Environment.NewLine;
            message +=  "This will result in reloading the default job and discard any unsaved changes made to the current job.";
            // Answering No returns without contacting the device.
            if (MessageBox.Show(message, "GoPxL Discovery", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                    return;
            }

            Logger.Info($"Restarting device {SelectedInstance.Address} {SelectedInstance.ControlPort}.");
            _server.RestartDevice(SelectedInstance.Address, SelectedInstance.ControlPort);
        }

        private void OnRestoreFactory()
        {
            if (MessageBox.Show("Are you sure you want to factory restore your device?" + Environment.NewLine +
                                "All configuration options and jobs will be lost.", "GoPxL Discovery",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            // Only a Yes answer reaches this call to the device's control port.
            Logger.Info($"Factory restore {SelectedInstance.Address} {SelectedInstance.ControlPort}.");
            _server.RestoreFactory(SelectedInstance.Address, SelectedInstance.ControlPort);
        }

        private void OnTransfer()
        {
            // Set before the target list is built so that CanTransfer turns false at once.
            _transferring = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            UpdateControls();
            List<DiscoveryInstance> instances;
            if (IsConnectableSensor)
            {
                // A selected sensor can only transfer to PC or GoMax instances, never to itself.
                instances = Instances.Where(item =>(IsPcInstanceModel(item.DeviceModel) || IsGoMaxModel(item.DeviceModel)) && item.AppId != SelectedInstance.AppId)
                                .Select(item => item.Instance)
                                .ToList();
            }
            else if (IsPcInstanceModel(Model) || IsGoMaxModel(Model))
            {
                // A selected PC or GoMax instance can transfer to any local sensor, PC or GoMax
                // instance other than itself.
                instances = Instances.Where(item => !item.Instance.IsRemote && (IsSensorModel(item.DeviceModel) || IsPcInstanceModel(item.DeviceModel) || IsGoMaxModel(item.DeviceModel)) && item.AppId != SelectedInstance.AppId)
                                .Select(item => item.Instance)
                                .ToList();
            }
            else
            {
                return;
            }
            _transferViewModel = new TransferViewModel();
            _transferViewModel.Initialize(instances);
            // On success, the selected instance is backed up and the data restored into the
            // instance chosen in the transfer view; in every case the handler clears _transferring
            // and updates the controls.
            _transferViewModel.Completed += (success) =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                if (success)
                {
                    var item = _transferViewModel.SelectedInstance;
                    Logger.Info($"Transferring data from {SelectedInstance.AppName} {SelectedInstance.DisplayName} {SelectedInstance.Address} {SelectedInstance.ControlPort} " + 
                                $"to {item.AppName} {item.DisplayName} {item.Address} {item.ControlPort}.");
                    var data = _server.Backup(SelectedInstance.Address, SelectedInstance.ControlPort);
                    // A null backup is reported to the user and the restore is skipped.
                    if (data == null)
                    {
                        MessageBox.Show("Failed to get transfer data from instance " + SelectedInstance.DisplayName + ".", "GoPxL Discovery",
                                        MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    else
                    {
                        _server.Restore(item.Address, item.ControlPort, data);
                        Logger.Info("Transfer finished.");
                    }
                }
                _transferring = false;
                UpdateControls();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            };
            _transferViewModel.ShowTransferView();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        public void OnDiscoveryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread; stopping the pass and dropping the timer lets the next
            // Discover create a new one, and the list update is handed to UpdateInstances unless
            // the window is closing.
            _discovery.StopDiscovery();
            _discoveryTimer?.Stop();
            _discoveryTimer = null;
            if (_closing)
            {
                return;
            }
            UpdateInstances();
        }

        public void OnIpModified(object sender, EventArgs e)
        {
            if (!_updatingIp)
            {
                SetEditingProperties();
            }
            UpdateControls();
        }

        public void OnColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (sender is GridViewColumnHeader columnHeader)
            {
                var header = columnHeader.Content.ToString();
                Logger.Debug("User sorted list by " + header);
                // Clicking the column that is already ascending makes it descending; any other
                // click, including a third click on the same column, sorts ascending.
                if (header == _sortColumn && _sortDirection == ListSortDirection.Ascending)
                {
                    _sortDirection = ListSortDirection.Descending;
                }
                else
                {
                    _sortDirection = ListSortDirection.Ascending;
                }
                _sortColumn = header;
                // Re-sorts the current rows' instances without a new discovery pass.
                RefreshInstances(Instances.Select(item => item.Instance).ToList());
            }
        }

        public void OnStatusChanged(object sender, EventArgs e)
        {
            // Ignored during auto refresh, where each timed pass already updates the list.
            if (_closing || IsAutoRefresh)
            {
                return;
            }

            // Waits in 100 ms steps until no pass is running or the window is closing, then
            // updates the list.
            while (_isDiscovering && !_closing)
            {
                Thread.Sleep(100);
            }

            UpdateInstances();
        }

        private void Discover()
        {
            // A call while a pass is running does nothing, so manual refresh, auto refresh and
            // OnApply never overlap passes.
            if (_isDiscovering)
            {
                return;
            }
            _isDiscovering = true;
            OnPropertyChanged("CanRefresh");
            Logger.Debug("Starting discovery");
            _discovery.StartDiscovery(true);
            StartTimer();
            // Cleared after StartTimer, so only the first timer used the shorter interval.
            _firstDiscover = false;
        }

        private void StartTimer()
        {
            // An existing timer is kept, so there is at most one timed pass.
            if (_discoveryTimer != null)
            {
                return;
            }
            // System.Timers.Timer raises Elapsed on a thread pool thread, which is why the list
            // update is marshalled to the dispatcher in UpdateInstances.
            _discoveryTimer = new Timer { Interval = _firstDiscover ? FirstTimerInterval : _timerInterval };
            _discoveryTimer.Elapsed += OnDiscoveryTimerElapsed;
            _discoveryTimer.Start();
        }

        private void UpdateControls()
        {
            // Raises change notifications for every property that depends on the selection or on
            // the editing and progress flags.
            OnPropertyChanged("SelectedInstanceItem");
            OnPropertyChanged("IsConnectableSensor");
            OnPropertyChanged("IsApplication");
            OnPropertyChanged("Title");
            OnPropertyChanged("DisplayName");
            OnPropertyChanged("IsDhcp");
            OnPropertyChanged("CanApply");
            OnPropertyChanged("CanEdit");
            OnPropertyChanged("CanLaunch");      
            OnPropertyChanged("CanRefresh");  
            OnPropertyChanged("CanRestart");  
            OnPropertyChanged("CanTransfer");
            OnPropertyChanged("DisplayStatus");
            OnPropertyChanged("SerialNumber");
        }

        private void UpdateIpControls()
        {
            // With no selection or no address, the IP controls keep whatever they show.
            if (SelectedInstance == null || SelectedInstance.Address == null)
            {
                return;
            }
            _updatingIp = true;
            // The field is written instead of IsDhcp so that filling the controls does not mark
            // the instance as edited.
            _isDhcp = SelectedInstance.Dhcp;
            _view.IpAddress.ViewModel.SetIpAddress(SelectedInstance.Address);
            _view.Mask.ViewModel.SetIpAddress(SelectedInstance.Mask);
            _view.Gateway.ViewModel.SetIpAddress(SelectedInstance.Gateway);
            _updatingIp = false;
        }

        private void UpdateInstances()
        {
            Logger.Debug("Updating instances");
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // While the warning box is open, the results are not shown and the flag is still
                // cleared; this path does not call Discover, even with auto refresh on.
                if (_showingWarning)
                {
                    _isDiscovering = false;
                    return;
                }
                _isDiscovering = false;
                RefreshInstances(_discovery.GetInstances());
                Logger.Debug("Updated instances in UI");
                if (IsAutoRefresh)
                {
                    Discover();
                }
            }));
        }

        private void RefreshInstances(List<DiscoveryInstance> instances)
        {
            Logger.Debug("Refreshing instances");
            // The collection is always replaced, so an empty result leaves an empty list and keeps
            // the current selection.
            Instances = new ObservableCollection<InstanceItem>();
            if (instances.Count > 0)
            {
                // Without a chosen column the list is ordered by display name using a null-safe
                // key; a header that matches no constant leaves the incoming order.
                if (_sortColumn == null)
                    Sort(ref instances, instance => instance?.DisplayName);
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
                        case ColumnAppId:
                            Sort(ref instances, instance => instance.AppId);
                            break;
                        case ColumnWebPort:
                            Sort(ref instances, instance => instance.DisplayWebPort);
                            break;
                        case ColumnControlPort:
                            Sort(ref instances, instance => instance.DisplayControlPort);
                            break;
                        case ColumnGdpPort:
                            Sort(ref instances, instance => instance.DisplayGdpPort);
                            break;
                    }
                }
                
                foreach (var instance in instances)
                {
                    // During auto refresh the tooltip is null; otherwise it is the display name,
                    // followed by the application ID on a second line when the two differ.
                    var tooltip = IsAutoRefresh ? null : 
                                  instance.DisplayName == instance.AppId ? instance.DisplayName : 
                                  instance.DisplayName + Environment.NewLine + instance.AppId;
                    Instances.Add(new InstanceItem(instance, false, tooltip, this));
                }
                
                // Picks the row with the previously selected application ID, or else the first
                // row.
                var selectedInstance = Instances.FirstOrDefault(item => item.AppId == _previousSelectedAppId);
                // While editing, the selection is left unchanged so pending edits stay attached to
                // their instance.
                if (!Editing)
                    SelectedInstanceItem = selectedInstance ?? (Instances.Count > 0 ? Instances[0] : null);
            }
            if (Editing)
            {
                // The guard makes a selection change caused by this notification return early
                // instead of warning about discarded edits.
                _updatingInstances = true;
                OnPropertyChanged("Instances");
                _updatingInstances = false;
            }
            else
            {
                OnPropertyChanged("Instances");
            }
            
            foreach (var item in Instances)
            {
                item.UpdateControls();
            }
            
            // Runs after the row updates so the Can* flags reflect the rebuilt list.
            UpdateControls();
        }

        /// <summary>
        /// Replaces the caller's list through ref with a sorted copy in _sortDirection order; if
        /// OrderBy throws ArgumentNullException, the error is logged and the list stays in its
        /// incoming order.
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

        /// <summary>
        /// Compares the IP controls and _isDhcp with the selected instance.
        /// </summary>
        private void SetEditingProperties()
        {
            var newIp = _view.IpAddress.ViewModel.GetIpAddress();
            var newMask = _view.Mask.ViewModel.GetIpAddress();
            var newGateway = _view.Gateway.ViewModel.GetIpAddress();
            // Editing becomes true if the DHCP flag, address, mask or gateway differs, and false
            // again once they all match.
            Editing = SelectedInstance != null && (SelectedInstance.Dhcp != _isDhcp || SelectedInstance.Address != newIp || SelectedInstance.Mask != newMask || SelectedInstance.Gateway != newGateway);
            // The snapshot is taken only on the first change, so repeated edits keep the values
            // the instance had before editing began.
            if (Editing && SelectedInstance.OriginalInstance == null)
            {
                SelectedInstance.OriginalInstance = new DiscoveryInstance(SelectedInstance);
            }
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
