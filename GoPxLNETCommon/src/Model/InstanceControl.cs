/*
 * Starts and stops instance processes and forwards status traffic to an InstanceCommunication
 * object. Start launches the executable, either as a child process or through StartAdminProcess,
 * and then has the communication side listen to it. Stop queues a Stop request and starts a
 * watcher thread that waits for InformServiceStopped to report the id before marking the instance
 * NotRunning. Shutdown can wait in the same way for all reported stops to be consumed before
 * closing communication.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GoPxLNETCommon;
using NLog;

namespace GoPxLNETCommon.Model
{
	public abstract class InstanceControl : IInstanceControl
	{
		/// <summary>
		/// The constructor does not assign this, yet every forwarding method dereferences it, so it
		/// must be set before Start, Shutdown or the request methods run.
		/// </summary>
		protected InstanceCommunication _communication;

		protected readonly string _storageLocation;
		protected readonly bool _isConsole;
		protected readonly bool _isAdmin;
		protected readonly bool _isDebug;

		/// <summary>
		/// Holds the ids reported by InformServiceStopped until a StopProcess watcher removes them.
		/// Being a set, repeated reports for one id count once. Guard it with _stoppedServiceLock.
		/// </summary>
		protected readonly SortedSet<string> _stoppedServices;
		protected string _serviceType;

		protected bool _shuttingDown;

		private const int StopProcessWait = 1000;
		/// <summary>
		/// With StopProcessWait this makes each stop wait at most about 30 polls of 1000 ms,
		/// roughly 30 seconds.
		/// </summary>
		private const int StopProcessTimeout = 30;
		
		protected readonly object _stoppedServiceLock = new object();
		/// <summary>
		/// Used by GetCodedInstanceAppArguments; a root of "C:\My Data" is passed as "C:\My?Data".
		/// </summary>
		protected char SpaceReplaceCharacter = '?';

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public abstract InstanceCommunication GetCommunication();
		protected InstanceControl(string storageLocation, bool isConsole, bool isAdmin, bool isDebug)
		{
			_storageLocation = storageLocation;
			_isConsole = isConsole;
			_isAdmin = isAdmin;
			_isDebug = isDebug;
			_shuttingDown = false;
			_stoppedServices = new SortedSet<string>();
		}

		public virtual string GetWindowsServiceName(string title)
		{
			// Windows service title as shown in Windows Services Panel
			return "";
		}

		public virtual ServiceStatus CheckWindowsServiceStatus(Instance service)
		{
			return service.Status;
		}

		public virtual void Install(Instance service)
		{
		}

		public virtual void Uninstall(Instance service)
		{
		}

		public virtual void Uninstall(string serviceTitle)
		{
		}


		public virtual void Start(Instance service)
		{
			service.RequestedStatus = ServiceStatus.Starting;
			if (!StartProcess(service))
			{
				return;
			}
			// Listening only begins once the process started; ListenService ignores an id that
			// already has a listen thread.
			_communication.ListenService(service);
		}

		public virtual void Stop(Instance service)
		{
			StopProcess(service);
		}

		public virtual void InformServiceStopped(Instance service)
		{
			lock (_stoppedServiceLock)
			{
				_stoppedServices.Add(service.AppConfig.ApplicationId);
			}
		}

		public virtual SortedSet<string> FindInstalledServices()
		{
			return new SortedSet<string>();
		}

		public virtual void CheckVersion(ref Instance instance)
		{
		}

		
		public void PrepareShutdown()
		{
			_communication.PrepareShutdown();
		}

		public void Shutdown(bool waitStopped)
		{
			// A second call returns at once, without waiting or shutting communication down again.
			if (_shuttingDown) return;
			// wait enqueueing to stop requests 
			if (waitStopped)
			{
				// Breaks as soon as the watcher threads have consumed every reported stop;
				// otherwise it gives up after 30 one-second sleeps.
				for (var ix = 0; ix < StopProcessTimeout; ix++)
				{
					lock (_stoppedServiceLock)
					{
						Logger.Debug($"Shutdown. Unhandled stops {_stoppedServices.Count}. Count {ix}.");
						if (_stoppedServices.Count == 0) break;
					}
					Thread.Sleep(StopProcessWait);
				}
			}
			// Set only after the wait, so watcher threads keep polling meanwhile; once true they
			// leave their loops early.
			_shuttingDown = true;
			_communication.Shutdown();
		}

		public void AddServiceInfoRequest(List<Instance> services)
		{
			_communication.AddServiceRequest(services);
		}

		public void ReadServiceInfo(ref Instance service)
		{
			_communication.ReadService(ref service);
		}

		public virtual string GetInstanceAppArguments(
			Instance service, 
			bool isDebug)
		{
			// For id "A", root "/data" and debug this yields "--appid=A --root=/data
			// --debug=true".
			var dbg = isDebug ? " --debug=true" :  "";
			return 
				"--appid=" + service.AppConfig.ApplicationId + 
				" --root=" + _storageLocation + dbg;
		}

		public virtual string GetCodedInstanceAppArguments(Instance service, bool isDebug)
		{
			var dbg = isDebug ? " --debug=true" :  "";
			var root = _storageLocation.Replace(' ', SpaceReplaceCharacter);
			return
				"--appid=" + service.AppConfig.ApplicationId + 
				" --root=" + root + dbg;
		}

		public virtual string GetInstanceBinaryPath()
		{
			throw new NotImplementedException();
		}

		protected virtual void StartAdminProcess(
			ref Instance service, 
			string filename, 
			string arguments)
		{
		}

		// starts process but does not start communication server.
		// returns false if process did not start
		protected bool StartProcess(Instance service)
		{
			string cmd;
			try
			{
				// HasExited can throw InvalidOperationException
				if (service.Process !=  null && !service.Process.HasExited)
				{
					Logger.Debug("Trying to start service " + service.AppConfig.Title + ", which has active process.");
					service.Request = ServiceRequest.None;
					service.RequestedStatus = ServiceStatus.NotRunning;
					service.Status = ServiceStatus.NotRunning;
					return false;
				}
			}
			catch (InvalidOperationException ioe)
			{
				Logger.Error(ioe, "No process associated with service " +service.AppConfig.Title + ".");
				return false;
			}
			catch (Exception e)
			{
				Logger.Error(e, "Exception with service " + service.AppConfig.Title + ".");
				return false;
			}

			// Unless overridden this throws NotImplementedException, which is outside the try and
			// so leaves StartProcess uncaught.
			cmd = GetInstanceBinaryPath();

			// The admin path returns true whatever StartAdminProcess does; the base version starts
			// nothing and sets no Process.
			if (_isAdmin)
			{
				var arg = GetCodedInstanceAppArguments(service, _isDebug);
				StartAdminProcess(ref service, cmd, arg);
			}
			else
			{
				var arg = GetCodedInstanceAppArguments(service, _isDebug);
				// CreateNoWindow only takes effect with UseShellExecute false.
				service.Process = new Process()
				{
					StartInfo =
					{
						FileName = cmd, Arguments = arg,
						CreateNoWindow = !_isConsole,
						WindowStyle = _isConsole ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
						UseShellExecute = false
					}
				};
				
				try
				{
					Logger.Info("Starting process " +service.Process.StartInfo.FileName + " with arguments " +
					            service.Process.StartInfo.Arguments + ".");
					service.Process.Start();
				}
				catch (Exception e)
				{
					Logger.Error(e, "Failed to start process " +
					                service.Process.StartInfo.FileName + " with arguments " +
					                service.Process.StartInfo.Arguments + ".");
					// Cleared so a later start or stop does not see the failed Process object.
					service.Process = null;
					return false;
				}
			}

			return true;
		}

		// starts process stopping iteration thread but does not stop communication server
		// server stop is defined by service status
		protected void StopProcess(Instance service)
		{
			try
			{
				if (service.Process == null)
				{
					Logger.Error("Stopping process " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + ", which does not have process attached.");
					service.Status = ServiceStatus.Error;
					service.RequestedStatus = ServiceStatus.None;
					return;
				}
				// HasExited throws InvalidOperationException when no process is associated; the
				// catch below logs it and the watcher still starts.
				if (service.Process.HasExited)
				{
					Logger.Error("Stopping process " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + ", which process has exited.");
					service.Status = ServiceStatus.Error;
					service.RequestedStatus = ServiceStatus.None;
					return;
				}
				Logger.Debug("Stopping process " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + ".");

				// The Stop request is set on the object CreateInstance returns, and
				// AddServiceRequest drops it when a Stop for the same id is already queued.
				var stopService = service.CreateInstance(service);
				stopService.Request = ServiceRequest.Stop;
				AddServiceInfoRequest(new List<Instance> { stopService });
			}
			catch (InvalidOperationException ioe)
			{
				Logger.Error(ioe, "Stop failed. No process associated with " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + ".");
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to stop process for service " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + ".");
			}

			// Reached after a successful enqueue or after either catch, but not after the two
			// early returns above.
			new Thread(() =>
			{
				for (var ix = 0; ix < StopProcessTimeout; ix++)
				{
					lock (_stoppedServiceLock)
					{
						if (_stoppedServices.Contains(service.AppConfig.ApplicationId))
						{
							// Removing the id lets Shutdown's pending-stop count fall.
							_stoppedServices.Remove(service.AppConfig.ApplicationId);
							Logger.Debug($"ServiceInstance {service.AppConfig.Title} {service.AppConfig.ApplicationId} stop handled in {ix} seconds. " +
							             $"Services remaining to be stopped: {_stoppedServices.Count}");
							break;
						}
					}
					if (_shuttingDown) break;

					Thread.Sleep(StopProcessWait);
				}

				// Runs whether the stop was reported, shutdown began, or all 30 polls ran out; in
				// every case the instance ends NotRunning with RequestedStatus None.
				FileManager.AllowAllFilesForUser(service);
				service.RequestedStatus = ServiceStatus.None;
				service.Status = ServiceStatus.NotRunning;
				Logger.Debug("ServiceInstance " + service.AppConfig.Title + " " + service.AppConfig.ApplicationId + " stopped.");
			}).Start();
		}
	}
}
