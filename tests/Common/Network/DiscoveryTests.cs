/*
 * Runs real discovery over loopback against devices from TestDevices. It covers the non-classic
 * protocol alone, classic discovery with its GetInfo fields, and SetIp for both kinds. Each round
 * starts discovery, waits 1.5 s and keeps only instances whose serial matches a test device.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GoPxLDevice;
using GoPxLNETCommon.Model;
using Xunit;

namespace Tests.Common.Network
{
    [Collection("Network")]
    public class DiscoveryTests
    {
        /// <summary>
        /// Listeners collect for 1 s (classic 3 s); replies on loopback come within that. Only the
        /// given devices count: other programs may run devices on this machine.
        /// </summary>
        private static List<DiscoveryInstance> Discover(Discovery discovery, bool classic, params DeviceStandIn[] devices)
        {
            discovery.StartDiscovery(classic);
            Thread.Sleep(1500);
            return discovery.GetInstances().Where(i => devices.Any(d => d.Info.SerialNumber == i.SerialNumber)).ToList();
        }

        [Fact]
        public void GoPxLDiscovery_ListsEachDeviceWithItsFields_ClassicOnlyWhenAsked()
        {
            using var a = TestDevices.Start(1);
            using var b = TestDevices.Start(2);
            using var classic = TestDevices.Start(3, classic: true);

            // With classic off, the classic device is not listed, and the two others must match
            // their own Info field for field, compared as serialized JSON.
            var found = Discover(new Discovery(), false, a, b, classic).OrderBy(i => i.SerialNumber).ToList();

            Assert.Equal(new[] { a.Info, b.Info }.Select(i => JsonSerializer.Serialize(i)), found.Select(i => JsonSerializer.Serialize(i)));
            Assert.All(found, i => Assert.Equal(1, i.MsgStatus));
        }

        [Fact]
        public void ClassicDiscovery_TakesPortsVersionModelAndRemoteFromGetInfo()
        {
            using var device = TestDevices.Start(4, classic: true, remote: true);
            var info = device.Info;

            // The classic instance's ports, version and model come from GetInfo, and a remote
            // device reports IsRemote; classic instances carry HMIStatus -1.
            var found = Assert.Single(Discover(new Discovery(), true, device));

            Assert.Equal(("classic-" + info.SerialNumber, "127.0.0.1", info.ControlPort, 8004, 9004, "6.1.2.4", info.DeviceModel, true, -1),
                (found.AppId, found.Address, found.ControlPort, found.WebPort, found.GdpPort, found.AppVersion, found.DeviceModel, found.IsRemote, found.HMIStatus));
        }

        [Fact]
        public void SetIp_MovesAGoPxLDeviceAndAClassicDevice()
        {
            using var gopxl = TestDevices.Start(5);
            using var classic = TestDevices.Start(6, classic: true);
            var discovery = new Discovery();

            foreach (var found in Discover(discovery, true, gopxl, classic))
                discovery.SetIp(new DiscoveryInstance(found) { Address = found.IsClassic ? "127.0.0.6" : "127.0.0.5", Mask = "255.255.0.0", Gateway = "127.0.0.1" });
            // Gives the devices time to apply the change before discovering again.
            Thread.Sleep(300);
            var moved = Discover(discovery, true, gopxl, classic).ToDictionary(i => i.IsClassic, i => (i.Address, i.Mask, i.Gateway));

            Assert.Equal(("127.0.0.5", "255.255.0.0", "127.0.0.1"), moved[false]);
            Assert.Equal("127.0.0.6", moved[true].Address);
            // For the classic device, mask and gateway are checked on the device itself, not on
            // the rediscovered instance.
            Assert.Equal(("127.0.0.6", "255.255.0.0", "127.0.0.1"), (classic.Info.Address, classic.Info.Mask, classic.Info.Gateway));
        }
    }
}
