using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;

namespace GoPxLNETCommon.Model
{
	/// <summary>
	/// Base for talking to service instances over two named pipes per instance: requests go out on
	/// "&lt;_serverPipe&gt;-&lt;appId&gt;" and instances push status on
	/// "&lt;_clientPipe&gt;-&lt;appId&gt;". Subclasses set both pipe name prefixes and override the
	/// version hooks.
	/// </summary>
	public abstract class InstanceCommunication
	{
		protected string _serverPipe;
		protected string _clientPipe;

		protected readonly IInstanceControl _serviceControl;

		// service control queue and input item, which request is to be sent to service app
		// request can be e.g get status, get version, get process id or stop service app.
		// Input is enqueued and handled in FIFO manner.
		protected ConcurrentQueue<(string appId, ServiceRequest appRequest, Instance service)> _serviceQueue;

		// response from service app is handled here.
		protected Dictionary<string, Instance> _updatedServices;
		private Thread _readServerThread;
		/// <summary>
		/// Keyed by application id. An entry's presence is what keeps ListenThread looping, so
		/// removing it is how a listener is told to stop.
		/// </summary>
		private readonly ConcurrentDictionary<string, Thread> _listenThreads;

		private readonly ConcurrentDictionary<string, NamedPipeServerStream> _pipeServers;
		private bool _shuttingDown;
		private bool _preparingShutDown;

		// Instance pipe commands
		private const string ServiceRequestStatus = "Status";
		protected const string ServiceRequestVersion = "Version";
		private const string ServiceRequestProcessId = "ProcessId";
		private const string ServiceRequestStop = "Stop";
		private const string ServiceReplyOk = "Ok";

		/// <summary>
		/// Milliseconds. ListenService waits this long after starting a listener so the pipe server
		/// can be created before the instance tries to connect.
		/// </summary>
		private const int ThreadSleep = 150;
		private const int ReadServerThreadSleep = 150;
		/// <summary>
		/// Milliseconds for both request connects and the fake wake-up connect. A slow instance
		/// reads as a timeout, not a hang.
		/// </summary>
		private const int ConnectTimeout = 100;
		/// <summary>
		/// Number of extra Stop sends after the first reply without "Ok", giving up to 4 attempts
		/// in total.
		/// </summary>
		private const int StopRetryMaxCount = 3;

		/// <summary>
		/// Milliseconds to wait for the request thread to notice _shuttingDown. It sleeps at most
		/// 150 ms between checks unless it is blocked in a request.
		/// </summary>
		private const int ShutdownTimeout = 10000;

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly object _serverCommunicationLock = new object();
		protected readonly object _serviceReadLock = new object();
		protected readonly object _queueLock = new object();

		protected InstanceCommunication(IInstanceControl serviceControl)
		{
			_serviceControl = serviceControl;
			_listenThreads = new ConcurrentDictionary<string, Thread>();
			_pipeServers = new ConcurrentDictionary<string, NamedPipeServerStream>();
		}

		/// <summary>
		/// Queue and reply map are recreated under their locks, so a restart drops requests and
		/// replies left from the previous run.
		/// </summary>
		public void Start()
		{
			_shuttingDown = false;
			lock (_queueLock)
			{
				_serviceQueue = new ConcurrentQueue<(string appId, ServiceRequest serviceRequest, Instance service)>();
			}

			lock (_serviceReadLock)
			{
				_updatedServices = new Dictionary<string, Instance>();
			}

			_pipeServers.Clear();
			_listenThreads.Clear();

			_readServerThread = new Thread(ReadServerThread);
			_readServerThread.Start();
		}

		/// <summary>
		/// Duplicates by appId and request are dropped, so repeated polling cannot grow the queue.
		/// The check and the enqueue share the lock so two callers cannot both add the same pair.
		/// </summary>
		public void AddServiceRequest(List<Instance> services)
		{
			foreach (var service in services)
			{
				lock (_queueLock)
				{
					if (_serviceQueue.Any(item => item.appId == service.AppConfig.ApplicationId
						&& item.appRequest == service.Request)) continue;
					_serviceQueue.Enqueue((service.AppConfig.ApplicationId, service.Request, service));
					Logger.Trace($"Enqueueing request {service.Request}.");
				}
			}
		}

		/// <summary>
		/// Copies a pending reply into the caller's instance, then removes it, so each reply is
		/// applied once. UpdateRunning is raised only on the change into Running.
		/// </summary>
		public void ReadService(ref Instance service)
		{
			lock (_serviceReadLock)
			{
				if (_updatedServices.ContainsKey(service.AppConfig.ApplicationId))
				{
					var updatedService = _updatedServices[service.AppConfig.ApplicationId];
					if (updatedService.Status == ServiceStatus.Running && service.Status != updatedService.Status)
					{
						service.UpdateRunning = true;
					}
					service.Status = updatedService.Status;
					ReadVersion(ref service, ref updatedService);
					_updatedServices.Remove(service.AppConfig.ApplicationId);
				}
			}
		}

		/// <summary>
		/// At most one listener per application id. Nothing new is started once Shutdown has begun.
		/// </summary>
		public void ListenService(Instance service)
		{
			if (_shuttingDown || _listenThreads.ContainsKey(service.AppConfig.ApplicationId)) return;
			var thread = new Thread(() => ListenThread(service));
			_listenThreads[service.AppConfig.ApplicationId] = thread;
			thread.Start();
			service.Listening = true;
			// Gives the listener thread time to create its pipe server before the caller goes on.
			Thread.Sleep(ThreadSleep);
		}

		public void StopListeningService(Instance service)
		{
			Logger.Debug($"Stop listening service {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
			service.Process = null;
			if (!_listenThreads.ContainsKey(service.AppConfig.ApplicationId)) return;

			StopThread(service.AppConfig.ApplicationId);
			service.Listening = false;
		}

		/*
		 * Only communication shutdown.
		 * After PrepareShutdown is called, final statuses are fectched before Shutdown is called.
		 */
		public void PrepareShutdown()
		{
			_preparingShutDown = true;
		}

		// close all streams
		public void Shutdown()
		{
			Logger.Info("Shutting down communication with services.");
			_shuttingDown = true;

			while (_listenThreads.Count > 0)
			{
				StopThread(_listenThreads.First().Key);
				Thread.Sleep(ThreadSleep);
			}

			// Bounded join: after 10 s the thread reference is dropped even if the thread is still
			// inside a request.
			_readServerThread?.Join(ShutdownTimeout);
			_readServerThread = null;
		}

		public virtual void CheckVersion(ref Instance service)
		{
		}

		protected virtual void ReadVersion(ref Instance service, ref Instance updatedService)
		{
		}

		protected virtual void SetVersion(ref Instance service, string line)
		{
		}

		/// <summary>
		/// Publishes the reply and drops every queued request for the same application id, because
		/// the queued instances have just been given the fresh status and process id.
		/// </summary>
		protected virtual void UpdateServices(Instance service)
		{
			lock (_serviceReadLock)
			{
				_updatedServices[service.AppConfig.ApplicationId] = service;
			}

			// Update service queue.
			lock (_queueLock)
			{
				var removeList = new HashSet<string>();
				// update status
				foreach (var (appId, _, updatedService) in _serviceQueue)
				{
					if (updatedService.AppConfig.ApplicationId != service.AppConfig.ApplicationId) continue;
					updatedService.Status = service.Status;
					removeList.Add(appId);
					updatedService.UpdatedProcessId = service.UpdatedProcessId;
				}

				// remove queued requests of the updated service
				_serviceQueue = new ConcurrentQueue<(string appId, ServiceRequest serviceRequest, Instance service)>(
					_serviceQueue.Where(item => !removeList.Contains(item.appId)));
			}
		}

		/// <summary>
		/// Single worker that drains the queue one request at a time. The queue is checked and
		/// dequeued under the lock because UpdateServices may replace it in between.
		/// </summary>
		private void ReadServerThread()
		{
			while (!_shuttingDown)
			{
				bool isEmpty;
				lock (_queueLock)
				{
					isEmpty = _serviceQueue.IsEmpty;
				}

				if (isEmpty)
				{
					// there are no instances to query about.
					Logger.Trace("Instance queue empty.");
					Thread.Sleep(ReadServerThreadSleep);
					continue;
				}
				
				Logger.Trace("Try dequeue service queue.");

				bool success;
				(string instanceId, ServiceRequest appRequest, Instance instance) result;
				lock (_queueLock)
				{
					success = _serviceQueue.TryDequeue(out result);
				}

				if (!success) continue;
				
				var instance = result.instance;
				Logger.Trace("ReadServer " + instance.AppConfig.ApplicationId + ".");
				ReadServer(instance);
				CheckVersion(ref instance);
			}

			Logger.Debug("ReadServerThread closing.");
		}

		protected virtual void HandleUnresponsiveStopping(ref Instance service)
		{
			service.Status = ServiceStatus.NotRunning;
		}

		// returns false if return from ReadServer is desired.
		protected virtual bool HandlePipeConnectError(ref Instance service, IOException ioe)
		{
			return true;
		}

		// returns false if return from ReadServer is desired.
		protected virtual bool HandleUnauthorizedAccessException(ref Instance service, ref bool error, UnauthorizedAccessException uae)
		{
			Logger.Error(uae,
				$"UnauthorizedAccessException in named pipe request for instance {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
			error = true;
			return true;
		}

		protected virtual ServiceStatus CheckInstallationStatusOnError(Instance service)
		{
			return ServiceStatus.NotRunning;
		}

		/// <summary>
		/// Sends one request and applies the reply. After a Stop without "Ok", HandleServiceRequest
		/// sets retry and the call repeats outside the lock, each failed retry counting down to 0.
		/// The nested calls also publish, so UpdateServices runs once per attempt.
		/// </summary>
		protected void ReadServer(Instance service, int retry = 0)
		{
			lock (_serverCommunicationLock)
			{
				// Instances whose request is None have nothing to send. This also stops a retry
				// chain once a reply cleared the request.
				if (_shuttingDown || service.Request == ServiceRequest.None) return;
				// commands to instance
				var readBuffer = new byte[2048];
				var read = 0;
				var error = false;
				var checkServiceStatus = true;

				if (!CreateServerPipeConnection(ref service, ref readBuffer, ref read, ref error, ref checkServiceStatus)) return;

				var line = "";
				if (!error)
				{
					// Replies are UTF-16 ("Unicode") and bounded by the 2048-byte buffer, that is
					// at most 1024 characters.
					line = Encoding.Unicode.GetString(readBuffer, 0, read);
					if (string.IsNullOrWhiteSpace(line))
					{
						Logger.Warn(
							$"Received empty reply line for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
						error = true;
					}
				}

				// A failed exchange ends the request and publishes the fallback status. Instances
				// already in Error keep it and go on to request handling with an empty line.
				if (error && service.Status != ServiceStatus.Error)
				{
					// Skipped after a broken pipe (IOException), where the current status is kept
					// rather than re-derived.
					if (checkServiceStatus) service.Status = CheckInstallationStatusOnError(service);
					service.Request = ServiceRequest.None;
					UpdateServices(service);
					return;
				}

				HandleServiceRequest(ref service, ref retry, line);
			}

			if (retry > 0)
			{
				Logger.Debug($"ReadServer retry {retry}.");
				ReadServer(service, retry);
			}

			UpdateServices(service);
		}

		// returns true if handling can continue
		private bool CreateServerPipeConnection(ref Instance service, ref byte[] readBuffer, ref int read, ref bool error, ref bool checkServiceStatus)
		{
			var message = $"Connecting to service to send {service.Request} to {service.AppConfig.Title} {service.AppConfig.ApplicationId}.";
			// Status and version are polled repeatedly, so they are logged at Trace to keep the
			// log small. Start and stop style requests log at Info.
			if (service.Request == ServiceRequest.GetStatus || service.Request == ServiceRequest.GetVersion)
			{
				Logger.Trace(message);
			}
			else
			{
				Logger.Info(message);
			}

			var pipeName = _serverPipe + "-" + service.AppConfig.ApplicationId;
			using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				try
				{
					client.Connect(ConnectTimeout);
					// Message mode must be set after Connect. One Read then returns the whole
					// reply message.
					client.ReadMode = PipeTransmissionMode.Message;
					Logger.Trace($"Sending request {service.Request} to {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
					// The request name is sent as UTF-16 with a terminating NUL, for example
					// "Stop\0".
					var writeData = Encoding.Unicode.GetBytes($"{service.Request}\0");
					client.Write(writeData, 0, writeData.Length);
					client.Flush();
					read = client.Read(readBuffer, 0, readBuffer.Length);
				}
				catch (TimeoutException)
				{
					if (service.IsStopped() && service.RequestedStatus == ServiceStatus.None)
					{
						// This can happen when service is in moment of stopping.
						// Stopping can happen if system goes to sleep, otherwise it indicates a defect in service.
						Logger.Trace("Instance is not running and not responding in time for named pipe request.");
					}
					else
					{
						if (service.Status == ServiceStatus.Stopping && service.RequestedStatus == ServiceStatus.None)
						{
							Logger.Debug($"Instance is stopping and not responding in time for named pipe request {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
							HandleUnresponsiveStopping(ref service);
						}
						else
						{
							Logger.Debug($"Instance is not responding in time for named pipe request {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
						}
					}
					error = true;
				}
				catch (IOException ioe)
				{
					if (!HandlePipeConnectError(ref service, ioe)) return false;
					Logger.Debug(ioe, "Named pipe " + pipeName + " is broken. Can happen e.g. if service is restarted from Windows Services Panel.");
					error = true;
					checkServiceStatus = false;
				} 
				catch (UnauthorizedAccessException uae)
				{
					if (!HandleUnauthorizedAccessException(ref service, ref error, uae)) return false;
				}
				catch (Exception e)
				{
					Logger.Error(e, "Error in named pipe request.");
					error = true;
				}
				finally
				{
					if (client.IsConnected)
					{
						client.Flush();
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Applies the reply line for the current request. The request is cleared unless a Stop
		/// retry is pending (retry &gt; 0).
		/// </summary>
		private void HandleServiceRequest(ref Instance service, ref int retry, string line)
		{
			switch (service.Request)
			{
				case ServiceRequest.GetStatus:
					var oldStatus = service.Status;
					ParseStatus(service, line, ServiceRequestStatus);
					Logger.Trace($"Status {service.Status} old status {oldStatus} for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
					// A listener ends once an instance that had a known status reports a stopped
					// state, or during shutdown. A first status (old None) never ends it.
					if (_shuttingDown || oldStatus != ServiceStatus.None && service.IsStopped())
					{
						StopListeningService(service);
					}
					break;
				case ServiceRequest.GetVersion:
					SetVersion(ref service, line);
					break;
				case ServiceRequest.GetProcessId:
					// process id parsing
					try
					{
						service.UpdatedProcessId = Convert.ToInt32(ParseReply(line, ServiceRequestProcessId));
					}
					catch (Exception e)
					{
						Logger.Error(e, "Error in service process id parsing.");
					}
					Logger.Debug($"Received process id {service.UpdatedProcessId} for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
					break;
				// A reply other than "Ok" starts the retry countdown only once. Each later failed
				// retry counts it down, and the retry that reaches 0 clears the request.
				case ServiceRequest.Stop:
					// stop can fail, because named pipe reading can be stuck to break. At least resend until not success.
					// pipe reading is stuck for example after sleeping.
					if (ParseReply(line, ServiceRequestStop) == ServiceReplyOk)
					{
						service.Status = ServiceStatus.Stopping;
						Logger.Info($"Received stop reply for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
						retry = 0;
					}
					else if (retry == 0)
					{
						Logger.Warn($"Did not receive stop reply for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
						retry = StopRetryMaxCount;
					}
					else retry--;
					break;
			}

			if (retry == 0) service.Request = ServiceRequest.None;
		}

		/// <summary>
		/// Returns the text after "&lt;marker&gt;:" with the final character dropped, which is
		/// taken to be a terminator. Example: "Status:3\0" with marker "Status" gives indexOf 0 and
		/// toTake 9-0-6-2=1, so the result is "3". A missing marker gives "".
		/// </summary>
		protected string ParseReply(string line, string marker)
		{
			var indexOf = line.IndexOf(marker + ":", StringComparison.Ordinal);
			if (indexOf < 0)
			{
				Logger.Info("Received empty reply line for '" + marker + "'.");
				return "";
			}
			var toTake = line.Length - indexOf - marker.Length - 2;
			return line.Substring(indexOf + marker.Length + 1, toTake);
		}

		/// <summary>
		/// Listens on "&lt;_clientPipe&gt;-&lt;appId&gt;" for status lines that the instance
		/// pushes, one connection at a time. It keeps running until StopThread removes the id, then
		/// disposes its own pipe and removes itself from both maps.
		/// </summary>
		private void ListenThread(Instance service)
		{
			var instance = service;
			var appId = instance.AppConfig.ApplicationId;
			NamedPipeServerStream server = null;
			try
			{
				server = new NamedPipeServerStream(_clientPipe + "-" + appId);
				Logger.Debug($"Created client pipe for {appId}.");
				_pipeServers[appId] = server;
				while (_listenThreads.ContainsKey(appId))
				{
					try
					{
						server.WaitForConnection();

						// server can be closed while waiting connection because client does a fake connection.
						// for example when manually stopping after install configure.
						if (!_pipeServers.ContainsKey(appId))
						{
							_listenThreads.TryRemove(appId, out _);
							return;
						}

						// there is a problem, that named pipe server is closed while this blocks and waits data.
						// and an exception occurs.

						using (var stream = new StreamReader(server, Encoding.Unicode, false, 1024, true))
						{
							var line = stream.ReadLine();
							Logger.Debug($"Received command {line} from service {appId}.");
							ParseStatus(instance, line, "SetStatus");
						}

						UpdateServices(instance);
					}
					catch (IOException)
					{
						// While a requested stop is in progress, outside shutdown, the broken pipe
						// is reported as an update. Either way the pipe is rebuilt so the instance
						// can connect again.
						if (instance.RequestedStatus == ServiceStatus.Stopping && !_preparingShutDown && !_shuttingDown)
						{
							Logger.Debug($"Server {appId} is shutting down.");
							UpdateServices(instance);
						}
						server.Disconnect();
						server.Dispose();

						// re-creation of ListenServer can fail in some ocasions with UnauthorizedAccessException,
						// when a pipe in use couldn't be closed.
						Logger.Debug($"Recreated client pipe for {appId}.");
						server = new NamedPipeServerStream(_clientPipe + "-" + appId);
						_pipeServers[appId] = server;
					}
					catch (Exception e)
					{
						if (instance.RequestedStatus == ServiceStatus.Stopping)
						{
							Logger.Debug(e, "Exception in ServiceCommunication ListenThread.");
						}
						else
						{
							Logger.Error(e, "Exception in ServiceCommunication ListenThread.");
							throw;
						}
					}
				}
			}
			catch (UnauthorizedAccessException uae)
			{
				Logger.Warn(uae, "UnauthorizedAccessException in ServiceCommunication ListenThread.");
			}
			catch (Exception e)
			{
				Logger.Error(e, "Exception in ServiceCommunication ListenThread.");
			}

			try
			{
				server?.Disconnect();
				server?.Dispose();
			}
			catch (ObjectDisposedException e)
			{
				if (instance.RequestedStatus == ServiceStatus.Stopping)
				{
					Logger.Debug(e, "Trying to dispose pipe, which is already disposed.");
				}
				else
				{
					Logger.Error(e, "Trying to dispose pipe, which is already disposed.");
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Exception while trying to dispose pipe.");
			}

			_pipeServers.TryRemove(appId, out _);
			_listenThreads.TryRemove(appId, out _);
		}

		/// <summary>
		/// Disposes the listener's pipe, then connects once as a client to wake a thread blocked in
		/// WaitForConnection. The map entry is removed first so the woken thread sees it is gone
		/// and exits.
		/// </summary>
		private void StopThread(string appId)
		{
			lock (_serverCommunicationLock)
			{
				if (_pipeServers.TryRemove(appId, out var pipeServer))
				{
					pipeServer.Dispose();
					Logger.Debug("Created a fake connection to stop listening client pipe for " + appId + ".");

					using (var client = new NamedPipeClientStream(_clientPipe + "-" + appId))
					{
						// Do a fake connection to stop pipe connection waiting.
						try
						{
							client.Connect(ConnectTimeout);
						}
						catch (TimeoutException te)
						{ 
							Logger.Debug(te, "Timeout in making a fake connection to interrupt pipe waiting.");
						}
						catch (Exception e)
						{
							Logger.Error(e, "Exception in making a fake connection to interrupt pipe waiting.");
						}
					}
				}
				_listenThreads.TryRemove(appId, out _);
			}
		}

		/// <summary>
		/// Status is sent as the integer value of ServiceStatus after the marker. A parse failure
		/// is logged and the previous status is kept.
		/// </summary>
		private void ParseStatus(Instance service, string line, string marker)
		{
			try
			{
				// line can have value of "" if service is shut down by service window, which stops communication server by thread.Abort()
				// for example starting Windows gopx service brings up all processes at shutdown as it should, but we try to communicate at the same
				// time (and fail) with command 'get status'. 
				if (string.IsNullOrEmpty(line))
				{
					Logger.Warn($"Empty status reply line for {service.AppConfig.Title} {service.AppConfig.ApplicationId}.");
					service.Status = ServiceStatus.NotRunning;
				}
				else
				{
					service.Status = (ServiceStatus)Convert.ToInt32(ParseReply(line, marker));
					Logger.Debug(
						$"{service.AppConfig.Title} {service.AppConfig.ApplicationId} status {service.Status}.");
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Error in service status parsing.");
			}
		}
	}
}
