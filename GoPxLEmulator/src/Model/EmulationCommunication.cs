/*
 * Gives the inherited communication base its emulator-specific server and client pipe names.
 */
using GoPxLNETCommon.Model;

namespace GoPxLEmulator.Model
{
  internal class EmulationCommunication : InstanceCommunication
  {
    public EmulationCommunication(IInstanceControl serviceControl)
      : base(serviceControl)
    {
      _serverPipe = "GoPxLEmulationPipe";
      _clientPipe = "GoPxLEmulatorPipe";
    }
  }
}
