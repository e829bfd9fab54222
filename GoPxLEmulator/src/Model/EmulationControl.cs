/*
 * Adapts the shared instance control to emulation. The constructor sets the service type and
 * creates an emulator communication object bound to this control; GetCommunication returns that
 * object, and Start, StartCommunication and StopCommunication drive it. Instances are launched
 * from GoPxLEmulation.exe beside the entry assembly, with a command line built from the instance's
 * app config, its app type and the emulation folder. Start clears the shutdown flag and the
 * stopped-service list before it starts communication.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using GoPxLNETCommon.Model;
using NLog;

namespace GoPxLEmulator.Model
{
  public class EmulationControl : InstanceControl
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public EmulationControl(string storageLocation, bool isConsole, bool isAdmin, bool isDebug):
      base(storageLocation, isConsole, isAdmin, isDebug )
    {
      _serviceType = "GoPxLEmulation";
      _communication = new EmulationCommunication(this);
    }
    public sealed override InstanceCommunication GetCommunication()
    {
      return _communication;
    }

    /// <summary>
    /// Encode the arguments used to start the instance
    /// </summary>
    /// <param name="instance">Instance to start</param>
    public sealed override string GetCodedInstanceAppArguments(Instance instance, bool isDebug)
    {
      // Spaces in each value are swapped for SpaceReplaceCharacter so that the value stays one
      // space-separated argument. For example, a folder "C:\My Data" becomes a single token.
      var folder = FileManager.EmulationFolder().Replace(' ', SpaceReplaceCharacter);
      // The cast throws InvalidCastException if the instance is not an EmulationInstance.
      var appType = ((EmulationInstance)instance).AppType.Replace(' ', SpaceReplaceCharacter);
      var appId = instance.AppConfig.ApplicationId.Replace(' ', SpaceReplaceCharacter);
      var debug = isDebug ? " --debug=true" : "";
      return $"--appid={appId} --root={folder} --webport={instance.AppConfig.WebPort} " +
             $"--baseport={instance.AppConfig.ControlPort} --apptype={appType}{debug}";
    }

    public sealed override string GetInstanceBinaryPath()
    {
      var exePath  = Assembly.GetEntryAssembly()?.Location;
      // Location is null when there is no managed entry assembly, for example when the code is
      // called from unmanaged code.
      if (exePath == null)
        throw new FieldAccessException("Exe path not found from assembly");
      return Path.GetDirectoryName(exePath) + "\\GoPxLEmulation.exe";
    }
    
    public void Start()
    {
      _shuttingDown = false;
      _stoppedServices.Clear();
      _communication.Start();
    }

    public void StartCommunication(Instance instance)
    {
      _communication.ListenService(instance);
    }

    public void StopCommunication(Instance instance)
    {
      _communication.StopListeningService(instance);
    }
  }
}
