/*
 * Extends the shared instance model with emulation-only details that are marked to be left out of
 * XML serialization. CreateInstance builds a copy through the copy constructor.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using GoPxLNETCommon.Model;
using NLog;

namespace GoPxLEmulator.Model
{
  public class EmulationInstance : Instance
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    [XmlIgnore]
    public string Description { get; set; }
    [XmlIgnore]
    public string AppType { get; set; }
    [XmlIgnore]
    public string OriginalAppId { get; set; }

    [XmlIgnore]
    public System.Version Version { get; set; }
    [XmlIgnore]
    public List<string> VirtualSensors { get; set; }

    public override Instance CreateInstance(Instance other)
    {
      // The cast throws if other is not an EmulationInstance.
      return new EmulationInstance((EmulationInstance)other);
    }
    
    // ReSharper disable once UnusedMember.Global
    /// <summary>
    /// Default constructor for xml serialization
    /// </summary>
    public EmulationInstance() : base() { }

    public EmulationInstance(EmulationInstance other) : base(other)
    {
      Description = other.Description;
      AppType = other.AppType;
      OriginalAppId = other.OriginalAppId;
      Version = other.Version;
      // The list reference is shared, not cloned, so list changes made through either instance
      // show in both.
      VirtualSensors = other.VirtualSensors;
    }
  }
}
