/*
 * Status and request codes for service instances, plus the contract for controlling them: install,
 * uninstall, start, stop, query status and version, find installed services and shut down.
 */
using NLog;
using System.Collections.Generic;
using System.ComponentModel;

namespace GoPxLNETCommon.Model;
// Instance status
internal enum InstanceStatus {
  OK = 1,
  Error = 0,
  Incomplete = -992,
}

// Get states of service
public enum ServiceStatus {
  /// <summary>
  /// NotRunning through LoadingData take the implicit values 0 to 6, so inserting a member shifts
  /// every later value, while None and PortConflict are pinned to negative values.
  /// </summary>
  [Description("Not running")]
  NotRunning,
  Installed,
  Starting,
  Running,
  Stopping,
  Error,
  LoadingData,
  None = -1,       // "none" is used for setting the status to none (and does not reflect a real status)
  [Description("Port conflict")]
  PortConflict = -2
}

// Request to service
public enum ServiceRequest {
  None,
  GetStatus,
  GetVersion,
  Stop,
  GetProcessId,
}

public enum HmiStatus {
  Running, Stopped, Starting, Stopping, FailedToStart, FailedToStop,
}

public interface IInstanceControl {
  string GetWindowsServiceName(string title);
  ServiceStatus CheckWindowsServiceStatus(Instance service);
  void Install(Instance service);
  void Uninstall(Instance service);
  void Uninstall(string serviceTitle);
  void Start(Instance service);
  void Stop(Instance service);
  void PrepareShutdown();
  void Shutdown(bool waitStopped);
  void AddServiceInfoRequest(List<Instance> services);
  /// <summary>
  /// ref lets an implementation fill in or replace the caller's Instance variable, and CheckVersion
  /// follows the same pattern.
  /// </summary>
  void ReadServiceInfo(ref Instance service);
  InstanceCommunication GetCommunication();
  void InformServiceStopped(Instance service);
  SortedSet<string> FindInstalledServices();
  void CheckVersion(ref Instance instance);
}
