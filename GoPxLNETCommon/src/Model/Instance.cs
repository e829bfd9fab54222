/*
 * Abstract base holding a service's AppConfig and lifecycle state: the current and requested
 * ServiceStatus, a pending request, a process and several flags. The Status setter is the core: it
 * rewrites incoming values for duplicates and port conflicts, turns on global stack-trace logging
 * after an error, and clears RequestedStatus once the start or stop it waits for has finished.
 * Duplicate assigns Status to itself so those rules run again with the new flag. GetStatus reports
 * the requested status while one is set, and GetDescription turns a status into its Description
 * attribute text.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Serialization;

namespace GoPxLNETCommon.Model;

public abstract class Instance
{
    private static Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Written only by the Status setter, after its rewriting rules.
    /// </summary>
    private ServiceStatus _status;

    private bool _duplicate;

    /// <summary>
    /// Implemented by subclasses to produce a copy of their own concrete type.
    /// </summary>
    public abstract Instance CreateInstance(Instance other);

    [XmlIgnore]
    public ServiceStatus Status
    {
        get
        {
            return _status;
        }
        set
        {
            // Globals.UseStackTrace is switched on by the Error branch below, after which each
            // status change logs the call stack at Trace level.
            if (Globals.UseStackTrace)
            {
                StackTrace stackTrace = new StackTrace();
                Logger.Trace($"New status {value} stack trace {stackTrace}");
            }
            // A duplicate maps NotRunning and Installed to PortConflict and keeps any other value
            // as given, PortConflict included.
            if (Duplicate)
            {
                if (value == ServiceStatus.NotRunning || value == ServiceStatus.Installed)
                {
                    Logger.Debug("PortConflict " + AppConfig.ApplicationId);
                    _status = ServiceStatus.PortConflict;
                }
                else
                {
                    _status = value;
                    if (Globals.UseStackTrace)
                    {
                        Logger.Trace($"Setting Duplicate status {value}");
                    }
                }
            }
            else if (value == ServiceStatus.PortConflict)
            {
                // For a non-duplicate, PortConflict is replaced by GetPortConflictStatus,
                // NotRunning unless a subclass overrides it. Example: clearing Duplicate on a
                // conflicted instance re-runs this setter with PortConflict, which becomes
                // NotRunning.
                _status = GetPortConflictStatus();
            }
            else if (value == ServiceStatus.Error)
            {
                _status = value;
                // Sets the static flag shared by all instances; this class never resets it.
                Globals.UseStackTrace = true;
            }
            else
            {
                _status = value;
                if (Globals.UseStackTrace)
                {
                    Logger.Trace($"Setting status {value}");
                }
            }
            // Judged on the stored status after rewriting, not on the incoming value: a pending
            // start clears on Running or Error.
            if (RequestedStatus == ServiceStatus.Starting)
            {
                if (_status == ServiceStatus.Running || _status == ServiceStatus.Error)
                {
                    RequestedStatus = ServiceStatus.None;
                }
            }
            // A pending stop clears on any status IsStopped accepts, which includes Error and
            // PortConflict.
            if (RequestedStatus == ServiceStatus.Stopping && IsStopped())
            {
                RequestedStatus = ServiceStatus.None;
            }
        }
    }

    [XmlIgnore]
    public ServiceStatus RequestedStatus { get; set; }

    /// <summary>
    /// Uses GetStatus, so a pending requested status is described instead of the current one.
    /// </summary>
    [XmlIgnore]
    public string StatusDescription => GetDescription(GetStatus());

    [XmlIgnore]
    public ServiceRequest Request { get; set; }

    [XmlIgnore]
    public Process Process { get; set; }

    [XmlIgnore]
    public bool VersionRead { get; set; }

    [XmlIgnore]
    public bool Duplicate
    {
        get
        {
            return _duplicate;
        }
        set
        {
            // Reassigning Status to itself reapplies the setter rules with the new flag: setting
            // Duplicate turns NotRunning or Installed into PortConflict, and clearing it turns
            // PortConflict into GetPortConflictStatus.
            _duplicate = value;
            Status = Status;
        }
    }

    [XmlIgnore]
    public int UpdatedProcessId { get; set; }

    [XmlIgnore]
    public bool UpdateRunning { get; set; }

    [XmlIgnore]
    public bool Listening { get; set; }

    /// <summary>
    /// Each instance gets its own AppConfig, so its ApplicationId is a fresh GUID until a copy
    /// overwrites it.
    /// </summary>
    public AppConfig AppConfig = new AppConfig();

    protected Instance()
    {
        AppConfig.Title = "";
    }

    protected Instance(string title)
    {
        AppConfig.Title = title;
    }

    /// <summary>
    /// Status is copied before Duplicate, so Duplicate's setter re-runs the Status rules on the
    /// copied value. Example: a duplicate source in PortConflict first stores NotRunning, since
    /// this copy is not yet a duplicate, then Duplicate = true turns that back into PortConflict.
    /// The same Process object is shared with the source.
    /// </summary>
    protected Instance(Instance other)
    {
        AppConfig.Title = other.AppConfig.Title;
        AppConfig.ApplicationId = other.AppConfig.ApplicationId;
        AppConfig.IpAddress = other.AppConfig.IpAddress;
        AppConfig.WebPort = other.AppConfig.WebPort;
        AppConfig.ControlPort = other.AppConfig.ControlPort;
        Status = other.Status;
        RequestedStatus = other.RequestedStatus;
        Request = other.Request;
        Process = other.Process;
        VersionRead = other.VersionRead;
        Duplicate = other.Duplicate;
        UpdatedProcessId = other.UpdatedProcessId;
        UpdateRunning = other.UpdateRunning;
        Listening = other.Listening;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        Instance instance = obj as Instance;
        if ((object)instance == null)
        {
            return false;
        }
        // WebPort, Process and UpdatedProcessId do not take part in equality.
        if (AppConfig.Title == instance.AppConfig.Title && AppConfig.ApplicationId == instance.AppConfig.ApplicationId && AppConfig.IpAddress == instance.AppConfig.IpAddress && AppConfig.ControlPort == instance.AppConfig.ControlPort && Status == instance.Status && RequestedStatus == instance.RequestedStatus && Request == instance.Request && VersionRead == instance.VersionRead && Duplicate == instance.Duplicate && UpdateRunning == instance.UpdateRunning)
        {
            return Listening == instance.Listening;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Both hashed values are compared in Equals, so equal instances get equal hashes.
        return Status.GetHashCode() ^ Duplicate.GetHashCode();
    }

    public static bool operator ==(Instance instance1, Instance instance2)
    {
        // Casting to object avoids calling this operator again; two nulls are equal and one null
        // is not.
        if ((object)instance1 == null || (object)instance2 == null)
        {
            return (object)instance1 == null && (object)instance2 == null;
        }
        return instance1.Equals(instance2);
    }

    public static bool operator !=(Instance instance1, Instance instance2)
    {
        return !(instance1 == instance2);
    }

    /// <summary>
    /// Overwrites this object with other's state in the same order as the copy constructor and
    /// returns this, not a new object.
    /// </summary>
    public Instance Clone(Instance other)
    {
        AppConfig.Title = other.AppConfig.Title;
        AppConfig.ApplicationId = other.AppConfig.ApplicationId;
        AppConfig.IpAddress = other.AppConfig.IpAddress;
        AppConfig.WebPort = other.AppConfig.WebPort;
        AppConfig.ControlPort = other.AppConfig.ControlPort;
        Status = other.Status;
        RequestedStatus = other.RequestedStatus;
        Request = other.Request;
        Process = other.Process;
        VersionRead = other.VersionRead;
        Duplicate = other.Duplicate;
        UpdatedProcessId = other.UpdatedProcessId;
        UpdateRunning = other.UpdateRunning;
        Listening = other.Listening;
        return this;
    }

    public bool IsActive()
    {
        // Starting, LoadingData and Running count as active.
        if (Status != ServiceStatus.Starting && Status != ServiceStatus.LoadingData)
        {
            return Status == ServiceStatus.Running;
        }
        return true;
    }

    public bool IsStopped()
    {
        // NotRunning, Installed, Error and PortConflict count as stopped; a status such as
        // Stopping is neither active nor stopped.
        if (Status != ServiceStatus.NotRunning && Status != ServiceStatus.Installed && Status != ServiceStatus.Error)
        {
            return Status == ServiceStatus.PortConflict;
        }
        return true;
    }

    public ServiceStatus GetStatus()
    {
        if (RequestedStatus != ServiceStatus.None)
        {
            return RequestedStatus;
        }
        return Status;
    }

    public static string GetDescription(ServiceStatus value)
    {
        // Looks up the enum member by name through reflection; a member without
        // DescriptionAttribute falls back to its name.
        FieldInfo field = value.GetType().GetField(value.ToString());
        if (!(Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute descriptionAttribute))
        {
            return value.ToString();
        }
        return descriptionAttribute.Description;
    }

    public virtual void ResetStatus()
    {
        // Status is set while Duplicate may still be true, so NotRunning can first become
        // PortConflict; clearing Duplicate below re-runs the setter and turns it into
        // GetPortConflictStatus. VersionRead and UpdatedProcessId are kept.
        Status = ServiceStatus.NotRunning;
        RequestedStatus = ServiceStatus.None;
        Request = ServiceRequest.None;
        Duplicate = false;
        UpdateRunning = false;
        Listening = false;
    }

    /// <summary>
    /// Status stored when a non-duplicate is set to PortConflict.
    /// </summary>
    public virtual ServiceStatus GetPortConflictStatus()
    {
        return ServiceStatus.NotRunning;
    }

    protected virtual void SetDefaultValues()
    {
        // Unlike ResetStatus, also clears VersionRead and UpdatedProcessId.
        Status = ServiceStatus.NotRunning;
        RequestedStatus = ServiceStatus.None;
        Request = ServiceRequest.None;
        VersionRead = false;
        Duplicate = false;
        UpdatedProcessId = 0;
        UpdateRunning = false;
        Listening = false;
    }
}
