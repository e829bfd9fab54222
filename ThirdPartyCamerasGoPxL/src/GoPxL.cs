/*
 * Drives a GoPxL 3D sensor as a camera that grabs from a queue. Allocation connects over the SDK
 * control port and caches the matching sensor's attributes. It then rewrites the job for
 * software-triggered surface or profile scanning and opens a GDP data client, whose OnData
 * callback passes each data set to DataHandler, which fills GrabQueue. DoTrigger sends a REST
 * trigger while the queue is empty, and DoGrab takes the next container within Timeout. A
 * background watcher pings the sensor each second, reconnects through TryToConnect, and frees the
 * camera once a pass exceeds five attempts. _triggerLock is shared by the watcher, triggering,
 * queue resizing and Free, so a reconnect cannot swap the system or data client while another of
 * them is using it.
 */
using System;
using System.Collections.Concurrent;
using Matrox.DesignAssistant.Core.CommonTypes;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Utilities;
using GoPxLSdk;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Matrox.MatroxImagingLibrary;
using Newtonsoft.Json.Linq;

namespace ThirdPartyCameras.GoPxL
{
    [ThirdPartyCameraClass(LibraryName = "ThirdPartyCameras.dll")]
    class GoPxL : GrabQueueProvidedThirdPartyCamera
    {
        /// <summary>
        /// Kept as text and parsed by IPAddress.Parse on every connect, so each reconnect targets
        /// the allocated address.
        /// </summary>
        private string _ipAddress;
        /// <summary>
        /// Control connection; TryToConnect disposes and recreates it on each reconnect, and Free
        /// sets it to null.
        /// </summary>
        private GoSystem _system;
        /// <summary>
        /// Data client; SetupGdp recreates it on allocation, reconnect, queue resize and grab
        /// timeout.
        /// </summary>
        private GoGdpClient _gdpClient;
        private DataHandler _dataHandler;
        private readonly object _triggerLock = new object();
        private GoPxLUtilities.GoPxLSettings _settings = new GoPxLUtilities.GoPxLSettings();
        private Task _connectionWatcher;
        private CancellationTokenSource _watcherCancel;

        /// <summary>
        /// Counts tries within one watcher pass; it is reset to zero at the start of every pass and
        /// is also read by DoGrab.
        /// </summary>
        private int _reconnectionAttempts;
        /// <summary>
        /// Set by aborts and grab timeouts so that OnData drops the next data set; cleared again
        /// after that set, or by DoTrigger.
        /// </summary>
        private bool _grabAborted;
        /// <summary>
        /// Set by SetupGdp and cleared while reconnecting or resizing; IsReadyToGrab requires it.
        /// </summary>
        private bool _dataReceptionEnabled;
        /// <summary>
        /// Recreated for every DoGrab; DoAbortGrab cancels it to end a waiting TryTake early.
        /// </summary>
        private CancellationTokenSource _abortGrab;
        /// <summary>
        /// A struct field, so Populate called through it updates these attributes in place.
        /// </summary>
        private GoPxLUtilities.SensorAttributes _sensorAttr;

        private const int REST_COMMAND_TIMEOUT_MSEC = 3000; // Generic GoPxL REST command timeout
        private const int GO_PXL_SDK_DEFAULT_PORT = 3600;   // GoPxLSDK default connection port
        private const int GO_PXL_SDK_DEFAULT_GDP_SERVER_PORT = 3601;  // GoPxLSDK default server port
        private const string VISIBLE_SENSORS_PATH = "/scan/visibleSensors/";

        public override List<ComponentInfo> AvailableComponents
        {
            get
            {
                // Built once, on first read, and reused for the rest of the instance's life.
                if (_availableComponents == null)
                {
                    _availableComponents = new List<ComponentInfo>
                    {
                        new ComponentInfo
                        {
                            ComponentType = ComponentTypeConstants.Range,
                            OutputMode = Representation3DConstants.Representation3DZSigned16Bit,
                            InvalidValue = -32768,
                            Unit = DistanceUnitConstants.Millimeter
                        },
                        new ComponentInfo
                        {
                            ComponentType = ComponentTypeConstants.Range,
                            OutputMode = Representation3DConstants.Representation3DZUnsigned16Bit,
                            InvalidValue = -32768,
                            Unit = DistanceUnitConstants.Millimeter
                        },
                        new ComponentInfo
                        {
                            ComponentType = ComponentTypeConstants.Range,
                            OutputMode = Representation3DConstants.Representation3DZFloat,
                            InvalidValue = -32768,
                            Unit = DistanceUnitConstants.Millimeter,
                            ProfileOrientation = ProfileOrientation
                        },
                        new ComponentInfo
                        {
                            ComponentType = ComponentTypeConstants.Reflectance,
                        }
                    };
                }
                return _availableComponents;
            }
        }

        public override int Timeout
        {
            // Milliseconds, read from GoPxL.xml or defaulting to 10000; used both as the DoGrab
            // wait and as the watcher's ping timeout.
            get { return _settings.timeout; }
        }

        protected override bool TriggerNeeded
        {
            get
            {
                // Because this is false, the queue-full term in IsReadyToGrab always holds;
                // DoTrigger handles a full queue itself by counting a missed frame.
                return false;
            }
        }

        public override int GrabQueueSize
        {
            set
            {
                // The base setter runs before the allocation check, so the new size is stored even
                // when the setter then throws.
                base.GrabQueueSize = value;
                if (!IsAllocated)
                {
                    throw new ThirdPartyCameraGrabException("GoPxL: Cannot set image queue size if camera is not allocated.");
                }

                // The trigger lock keeps the connection watcher from reconnecting while the data
                // client is closed and replaced here.
                lock (_triggerLock)
                {
                    // The data client is closed and any waiting grab is aborted before the queue
                    // is cleared, so no callback or grab is using the old DataHandler when it is
                    // replaced.
                    _gdpClient.Close();
                    _dataReceptionEnabled = false;
                    AbortGrab();

                    lock (_grabLock)
                    {
                        ClearGrabQueue();
                        _dataHandler?.Dispose();
                        // The new DataHandler is sized with the new GrabQueueSize, and SetupGdp
                        // then opens a fresh client that delivers into it.
                        _dataHandler = new DataHandler(MILSystem, GrabQueue, ContainerReserve, GrabQueueSize, AvailableComponents, InternalGrabReferenceStamp, _settings.resample);
                        SetupGdp();
                    }
                }
            }
        }

        protected override bool IsReadyToGrab
        {
            get
            {
                // Requires a DataHandler, a connected control link and enabled data reception;
                // reception is off while the watcher reconnects.
                return IsAllocated && (_dataHandler != null && _system.IsConnected && (!GrabQueueFull || !TriggerNeeded) && _dataReceptionEnabled);
            }
        }

        public override string InternalGrabReferenceStamp
        {
            set
            {
                // Only "Encoder" and "Time" are kept; any other value, null included, is stored as
                // null so GetGrabReferenceStamp falls back to the base stamp.
                if (value == "Encoder" || value == "Time")
                {
                    base.InternalGrabReferenceStamp = value;
                }
                else
                {
                    base.InternalGrabReferenceStamp = null;
                }
            }
        }

        public GoPxL(ThirdPartyCameraResourceId id, Matrox.DesignAssistant.Core.IMILSystem system) : base(id, system)
		{
        }

        public override void Allocate(object data = null)
        {
            var allocationMode = ResourceId.AllocationMode;
            var allocationValue = ResourceId.AllocationValue;

            // Checked before the mode, so an empty value with a wrong mode reports the empty
            // value.
            if (string.IsNullOrEmpty(allocationValue))
            {
                throw new ThirdPartyCameraAllocateException("GoPxL: AllocationValue cannot be an empty string.");
            }
            if (allocationMode != "IPAddress")
            {
                throw new ThirdPartyCameraAllocateException("GoPxL: Only IPAddress allocation mode is supported");
            }

            try
            {
                _ipAddress = allocationValue;
                
                // Attempt Connection and Check Status
                TryToConnect();
                if (!_system.IsConnected)
                {
                    throw new ThirdPartyCameraAllocateException("GoPxL: The sensor is not responsive.");
                }

                // TryToConnect ends by stopping the sensor, so a sensor that stopped cleanly
                // reports Ready here.
                if (_system.RunningState() != GoSystem.State.Ready)
                {
                    throw new ThirdPartyCameraAllocateException("GoPxL: The sensor is not ready.");
                }
                
                if (Log.IsInfoEnabled)
                {
                    Log.Info($"GoPxL: Connected successfully to device '{allocationValue}' model '{_sensorAttr.model}'.");
                }

                // scanMode comes from CacheSensorAttr; if no visible sensor matched, it keeps its
                // earlier value, 0 on a first allocation, and is rejected here.
                if (_sensorAttr.scanMode != GoPxLUtilities.SCAN_MODE_SURFACE &&
                    _sensorAttr.scanMode != GoPxLUtilities.SCAN_MODE_PROFILE)
                {
                    throw new ThirdPartyCameraAllocateException($"GoPxL: Sensor is in {_sensorAttr.scanMode} scan mode. Only Surface and Profile are supported.");
                }
                
                // Scanning starts only after every check has passed.
                _system.Start();
            }
            catch(ThirdPartyCameraAllocateException) {
                // Free releases whatever part of the connection was opened; allocation errors are
                // rethrown unchanged, and others are wrapped with their message.
                Free();
                throw;
            }
            catch (Exception e)
            {
                Free();
                throw new ThirdPartyCameraAllocateException("GoPxL: Allocation error: " + e.Message, e);
            }
            // The watcher starts only after a successful allocation, and a failed one is freed, so
            // it leaves no background task and no connection open.
            base.Allocate();

            _watcherCancel = new CancellationTokenSource();
            _connectionWatcher = new Task(WatchConnection, _watcherCancel.Token);
            _connectionWatcher.Start();
        }

        /// <summary>
        /// Rebuilds the whole connection and is shared by Allocate and the watcher. It closes any
        /// old data client, replaces the system, reads the sensor attributes, rewrites the job's
        /// trigger settings and opens a new data client.
        /// </summary>
        private void TryToConnect()
        {
            if (string.IsNullOrEmpty(_ipAddress))
            {
                throw new ThirdPartyCameraAllocateException("GoPxL: IP Address not specified");
            }

            if (_gdpClient != null && _gdpClient.IsConnected)
            {
                _gdpClient.Close();
            }

            var ipAddress = IPAddress.Parse(_ipAddress);
            _system?.Dispose();
            _system = new GoSystem(ipAddress, GO_PXL_SDK_DEFAULT_PORT);
            
            _system.Connect();
            // Attributes must be read first, because SetupSensorTriggers chooses by scanMode and
            // edits at scannerPath.
            CacheSensorAttr();
            SetupSensorTriggers();
            SetupGdp();
            // The sensor is left stopped with its buffered data cleared, so frames from before the
            // reconnect are not queued; DoTrigger starts it again when it reports Ready.
            _system.Stop();
            _gdpClient.ClearData();
        }

        private void SetupSensorTriggers()
        {
            if (_sensorAttr.scanMode == GoPxLUtilities.SCAN_MODE_SURFACE)
            {
                GoPxLUtilities.SetupSurfaceMode(_system, _sensorAttr.scannerPath);
                // Re-read after the job is rewritten, so the cached trigger fields match what was
                // written.
                CacheSensorAttr();
            }
            else if (_sensorAttr.scanMode == GoPxLUtilities.SCAN_MODE_PROFILE)
            {
                GoPxLUtilities.SetupProfileMode(_system, _sensorAttr.scannerPath);
                CacheSensorAttr();
            }
        }

        // Tries to cache the attributes for the sensor, if uninteded sensors are connected wrong one may be cached
        private void CacheSensorAttr()
        {
            // get all sensors connected
            JToken[] sensors = _system.Client().Read(VISIBLE_SENSORS_PATH).GetResponse(REST_COMMAND_TIMEOUT_MSEC).Payload["sensors"].ToArray();
            // Takes the first visible sensor whose serial number resolves to a non-empty sensor
            // path; if none does, _sensorAttr is left unchanged.
            foreach (var sensor in sensors)
            {
                // get serial number
                string serialNum = sensor["serialNumber"].Value<string>();
                // check if this is the sensor to use
                if (!string.IsNullOrEmpty(_system.SensorPath(serialNum)))
                {
                    _sensorAttr.Populate(_system, sensor);
                    break;
                }
            }
        }

        private void SetupGdp()
        {
            _gdpClient?.Dispose();
            // Connects to the data port at the same address as the control link and registers
            // OnData, which then runs for each received data set.
            _gdpClient = new GoGdpClient();
            _gdpClient.Connect(_system.Address, GO_PXL_SDK_DEFAULT_GDP_SERVER_PORT);
            _gdpClient.ReceiveDataAsync(OnData);
            // Reached only if Connect did not throw, so reception is reported enabled only for a
            // connected client.
            _dataReceptionEnabled = true;
        }

        private void WatchConnection()
        {
            while (!_watcherCancel.IsCancellationRequested)
            {
                lock (_triggerLock)
                {
                    var needReconnect = false;
                    // ping
                    try
                    {
                        // Any exception from this read within Timeout milliseconds, including a
                        // timeout, counts as needing a reconnect.
                        _system.Client().Read("/system").GetResponse(Timeout);
                    }
                    catch
                    {
                        needReconnect = true;
                    }

                    _reconnectionAttempts = 0;
                    // The loop is also entered when either link reports disconnected, even if the
                    // ping succeeded.
                    while (_system != null && (needReconnect || !_system.IsConnected || !_gdpClient.IsConnected) &&
                           !_watcherCancel.IsCancellationRequested)
                    {
                        if (_reconnectionAttempts == 0)
                        {
                            MessageLogger.Log(MessageSeverity.Warning,
                                "GoPxL: Sensor is unresponsive or disconnected. Will try to reconnect.");
                        }

                        // Makes IsReadyToGrab false for as long as the reconnect takes.
                        _dataReceptionEnabled = false;

                        try
                        {
                            TryToConnect();
                            needReconnect = false;
                        }
                        catch
                        {
                            // The task waits on itself, so this returns when the 1000 ms timeout
                            // expires and acts as a one-second pause before the next try.
                            _connectionWatcher.Wait(1000);
                        }

                        _reconnectionAttempts++;

                        // For example, six failed tries in one pass lead to Free, which nulls
                        // _system and cancels the watcher, ending both loops.
                        if (_reconnectionAttempts > 5)
                        {
                            MessageLogger.Log(MessageSeverity.Warning,
                                "GoPxL: Too many reconnection attempts. Sensor is disconnected. Free and re-Allocate to reconnect.");
                            
                            // Terminal error. Clean up state safely.
                            Free();
                        }
                    }
                }

                // The pause happens outside the lock, so triggering and Free can take it between
                // pings.
                _connectionWatcher.Wait(1000);
            }
        }
        
        // General GDP data callback with common exception handling
        private void OnData(GoDataSet data)
        {
            // Drops exactly one data set after an abort or grab timeout, then clears the flag.
            if (_grabAborted)
            {
                _grabAborted = false;
                return;
            }

            try
            {
                // DataHandler turns the data set into a container for GrabQueue and reports missed
                // frames and an optional warning.
                _dataHandler.OnDataCallback(data, out var numMissedFrames, out var warningMessage);
                if (warningMessage.Length > 0)
                {
                    MessageLogger.Log(MessageSeverity.Information, warningMessage);
                }

                MissedFramesCount += numMissedFrames;
            }
            catch (Exception e)
            {
                throw new ThirdPartyCameraGrabException(e.Message);
            }
            finally
            {
                _grabAborted = false;
            }
        }

        public override void Free()
        {
            try
            {
                // The watcher is cancelled first so it starts no further reconnect.
                if (_watcherCancel != null)
                {
                    // Cancelled first so the watcher starts no further reconnect.
                    _watcherCancel.Cancel();
                    _connectionWatcher?.Wait(new TimeSpan(5000));
                }

                // The rest runs under the trigger lock, so a reconnect that the watcher has begun
                // ends before the objects are disposed and none recreates them afterwards.
                lock (_triggerLock)
                {
                    if (_gdpClient != null)
                    {
                        _gdpClient.ClearData();
                        _gdpClient.Dispose();
                        _gdpClient = null;
                    }

                    if (_system != null)
                    {
                        if (_system.IsConnected)
                        {
                            try
                            {
                                // A failed Stop is ignored so that Disconnect still runs.
                                _system.Stop();
                            }
                            catch { }

                            _system.Disconnect();
                            if (_system.IsConnected)
                            {
                                MessageLogger.Log(MessageSeverity.Warning, "GoPxL: Could not disconnect the sensor.");
                            }
                        }
                        _system.Dispose();
                        _system = null;
                    }

                    _dataHandler?.Dispose();
                    _dataHandler = null;
                
                    _abortGrab?.Dispose();
                    _abortGrab = null;
                }
            }
            catch (Exception e)
            {
                Log.Error($"GoPxL: Free error: {e}");
            }

            // Runs even when cleanup threw, because those errors are only logged.
            base.Free();
        }

        protected override void DoGrab()
        {
            // The previous container goes back to ContainerReserve, which DataHandler was given,
            // while it is still allocated; otherwise it is disposed.
            if (LastGrabbedMILContainer != null)
            {
                if (LastGrabbedMILContainer.IsAllocated)
                {
                    ContainerReserve.Enqueue(LastGrabbedMILContainer);
                }
                else
                {
                    LastGrabbedMILContainer.Dispose();
                }
                // Cleared so a grab that times out or is aborted cannot hand it back a second time.
                LastGrabbedMILContainer = null;
            }
            
            _abortGrab?.Dispose();
            _abortGrab = new CancellationTokenSource();
            
            // Waits up to Timeout milliseconds. Cancelling the token through DoAbortGrab makes
            // TryTake throw OperationCanceledException instead of reaching the timeout branch.
            if (!GrabQueue.TryTake(out MILContainer milContainer, Timeout, _abortGrab.Token))
            {
                if (_reconnectionAttempts > 30)
                {
                    _reconnectionAttempts = 0;
                    throw new ThirdPartyCameraGrabException(
                        "GoPxL: Sensor is unresponsive or disconnected. Could not reconnect after multiple attempts.");
                }

                // On timeout, the next data set is dropped, a missed frame is counted and the data
                // client is rebuilt before reporting the error.
                _grabAborted = true;
                MissedFramesCount++;
                SetupGdp();
                throw new ThirdPartyCameraGrabException(
                    "GoPxL: Timeout occured - Could not take the next received frame.");
            }
            LastGrabbedMILContainer = milContainer;

        }

        protected override void ClearGrabQueueInternal()
        {
            base.ClearGrabQueueInternal();
            // Also discards data buffered in the SDK client, so cleared frames are not delivered
            // afterwards.
            _gdpClient?.ClearData();
        }

        public override object GetSDKObject(string objectName)
        {
            object obj = null;

            // Unknown names return null; the address and port are null when no system exists.
            if (objectName == "GoSystem")
            {
                obj = _system;
            }
            if (objectName == "GoGdpClient")
            {
                obj = _gdpClient;
            }
            if (objectName == "IpAddress")
            {
                obj = _system?.Address;
            }
            if (objectName == "ControlPort")
            {
                obj = _system?.ControlPort;
            }

            return obj;
        }

        protected override ReferenceStamp GetGrabReferenceStamp()
        {
            ReferenceStamp referenceStamp;
            // Without a stamp type, or without a still-allocated last container, the base stamp is
            // used.
            if (string.IsNullOrEmpty(InternalGrabReferenceStamp) || LastGrabbedMILContainer == null ||
                !LastGrabbedMILContainer.IsAllocated)
            {
                referenceStamp = base.GetGrabReferenceStamp();
            }
            else if (InternalGrabReferenceStamp == "Encoder")
            {
                referenceStamp = ReferenceStamp.Create();
                var encoderData = 0L;
                // Both branches read the container's 64-bit chunk-data M_TIMESTAMP value and
                // differ only in how the ReferenceStamp is created.
                MIL.MbufInquireContainer(LastGrabbedMILContainer.ID, MIL.M_GC_CHUNKDATA_ID | MIL.M_TYPE_INT64, MIL.M_TIMESTAMP, ref encoderData);
                referenceStamp.Value = encoderData;
            }
            else if (InternalGrabReferenceStamp == "Time")
            {
                referenceStamp = ReferenceStamp.Create(true);
                var timestamp = 0L;
                MIL.MbufInquireContainer(LastGrabbedMILContainer.ID, MIL.M_GC_CHUNKDATA_ID | MIL.M_TYPE_INT64, MIL.M_TIMESTAMP, ref timestamp);
                referenceStamp.Value = timestamp;
            }
            else
            {
                throw new ThirdPartyCameraGrabException("GoPxL: specified internal grab reference stamp type '" + InternalGrabReferenceStamp + "' is invalid.");
            }

            return referenceStamp;
        }

        protected override void DoTrigger()
        {
            // NOTE: Only one command is sent to the GDP data server. For further reading, see GoPxL 6.7.4.4.1.1 Command Notification: "The user must call notifyOne() after each call to expose(), scan(), or step(), and only after the all data has been delivered."

            base.DoTrigger();
            _grabAborted = false;
            
            // A full queue counts a missed frame and sends no trigger.
            if (GrabQueueFull)
            {
                MissedFramesCount++;
                return;
            }
            
            try
            {
                // A trigger is sent only when the queue is empty; a non-empty queue returns
                // without triggering or counting.
                if (GrabQueueEmpty)
                {
                    lock (_triggerLock) // Block watchdog from acting while triggering and reconnecting
                    {
                        // Restarts the sensor, for example after TryToConnect left it stopped.
                        if (_system.RunningState() == GoSystem.State.Ready)
                        {
                            _system.Start();
                        }

                        string path = _sensorAttr.scannerPath + "/actions/trigger";
                        _system.Client().Call(path).CheckResponse(REST_COMMAND_TIMEOUT_MSEC);
                    }
                }
            }
            catch (GoRequestException e)
            {
                // GoPxL returns NotificationInterrupted (-1000) if the command "trigger" has not sent notification in reaching the maximum waiting time
                var response = e.Response;
                // Other GoRequestExceptions are rethrown unchanged; a sibling catch does not
                // handle them, so no abort runs for them.
                if (response.Status != GoResultCode.NotificationInterrupted)
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                // Aborts the pending grab so DoGrab does not wait the full Timeout for a frame
                // that will not come.
                DoAbortGrab();
                throw new ThirdPartyCameraTriggerException("GoPxL: Trigger failed: " + e.Message, e);
            }
        }

        public override void DoAbortGrab()
        {
            // The flag makes OnData drop the next data set, and cancelling ends a DoGrab that is
            // waiting.
            _grabAborted = true;
            _abortGrab?.Cancel();
        }
    }
}
