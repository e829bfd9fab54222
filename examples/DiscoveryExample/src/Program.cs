// Example: uses the shared library as the discovery tool does. Discovers devices (classic on),
// prints each, backs up the first GoPxL-protocol device and restores the archive to the second,
// then prints whether each has unsaved data.
using System;
using System.Linq;
using System.Threading;
using GoPxLNETCommon;
using GoPxLNETCommon.Model;

namespace DiscoveryExample
{
    public static class Program
    {
        public static int Main()
        {
            IDiscovery discovery = new Discovery();
            IServerConnection server = new ServerConnection();

            discovery.StartDiscovery(true);
            // The classic listener collects for 3 s.
            Thread.Sleep(3500);
            var instances = discovery.GetInstances();
            Console.WriteLine($"Found {instances.Count} instance(s):");
            foreach (var instance in instances)
                Console.WriteLine("  " + instance.ToString());

            var gopxl = instances.Where(i => !i.IsClassic && i.ControlPort > 0).ToList();
            if (gopxl.Count < 2)
            {
                Console.WriteLine("Backup and restore need two GoPxL-protocol devices.");
                return 1;
            }
            var data = server.Backup(gopxl[0].Address, gopxl[0].ControlPort);
            if (data == null)
            {
                Console.WriteLine("Failed to get transfer data from instance " + gopxl[0].DisplayName + ".");
                return 1;
            }
            Console.WriteLine($"Backed up {data.Length} bytes from {gopxl[0].DisplayName}, restoring to {gopxl[1].DisplayName}.");
            server.Restore(gopxl[1].Address, gopxl[1].ControlPort, data);
            // Restore gets no reply: give the device a moment to apply it.
            Thread.Sleep(1000);

            foreach (var instance in gopxl)
                Console.WriteLine($"{instance.DisplayName}: unsaved data {server.HasUnsavedData(instance.Address, instance.ControlPort)}");
            return 0;
        }
    }
}
