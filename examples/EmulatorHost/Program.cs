// Example host of the emulator library: emulates the support file given as the first argument (or one chosen
// in a dialog) and exits when the emulator completes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using GoPxLEmulator.Model;
using GoPxLEmulator.ViewModel;
using GoPxLNETCommon.Model;

namespace EmulatorHost
{
  internal class Program : IEmulatorHost
  {
    private readonly HashSet<int> _usedPorts = new HashSet<int>();
    private EmulatorViewModel _emulator;

    [STAThread]
    private static void Main(string[] args)
    {
      var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
      FileManager.Instance.Create(false);
      var host = new Program();
      var control = new EmulationControl(FileManager.EmulationFolder(), false, false, false);
      // Created on the UI thread: the view model keeps this thread's dispatcher for its windows.
      host._emulator = new EmulatorViewModel(host, control, args.Length > 0 ? args[0] : null, false, false, false);
      host._emulator.Completed += () => app.Dispatcher.BeginInvoke(new Action(app.Shutdown));
      // Emulate blocks while the engine starts, so it runs off the UI thread; a cancelled or failed start
      // leaves no window, and shutting the emulator down then completes it.
      app.Startup += (s, e) => Task.Run(() => { if (!host._emulator.Emulate()) host._emulator.Shutdown(); });
      app.Run();
    }

    public bool HasRunningEmulation(string emulationFile)
    {
      return _emulator.IsEmulating() && _emulator.EmulationFile == emulationFile;
    }

    public void UpdateEmulatingStatus()
    {
      Debug.WriteLine("Emulating: " + _emulator.IsEmulating());
    }

    public void AddUsedPorts(int webPort, int basePort)
    {
      lock (_usedPorts) { _usedPorts.Add(webPort); _usedPorts.Add(basePort); }
    }

    public void RemoveUsedPorts(int webPort, int basePort)
    {
      lock (_usedPorts) { _usedPorts.Remove(webPort); _usedPorts.Remove(basePort); }
    }

    public bool IsPortUsed(int port)
    {
      lock (_usedPorts) return _usedPorts.Contains(port);
    }
  }
}
