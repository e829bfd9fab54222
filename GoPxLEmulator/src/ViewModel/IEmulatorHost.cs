/*
 * Lets a host report running emulations, refresh status and track which web and base ports are in
 * use.
 */
namespace GoPxLEmulator.ViewModel
{
  public interface IEmulatorHost
  {
    bool HasRunningEmulation(string emulationFile);
    void UpdateEmulatingStatus ();
    void AddUsedPorts(int webPort, int basePort);
    void RemoveUsedPorts(int webPort, int basePort);
    bool IsPortUsed(int port);
  }
}
