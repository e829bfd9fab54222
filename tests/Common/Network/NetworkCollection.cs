using System;
using System.Linq;
using GoPxLDevice;
using Xunit;

namespace Tests.Common.Network
{
    /// <summary>
    /// Network tests share UDP ports 3320/3220 and the loopback broadcast: they run one at a time, so
    /// no round sees another test's devices.
    /// </summary>
    [CollectionDefinition("Network", DisableParallelization = true)]
    public class NetworkCollection
    {
    }

    internal static class TestDevices
    {
        /// <summary>
        /// Serials differ from run to run, so a device another process still runs is never taken for
        /// one of this run's.
        /// </summary>
        private static readonly int SerialBase = new Random().Next(100000, 999999) * 100;

        /// <summary>
        /// A stand-in device hosted in the test on 127.0.0.1, its control port a free one.
        /// </summary>
        public static DeviceStandIn Start(int n, bool classic = false, bool remote = false, params string[] jobs)
        {
            string serial = (SerialBase + n).ToString();
            var device = new DeviceStandIn { Classic = classic, InitialJobs = jobs.ToList(), Log = _ => { } };
            var info = device.Info;
            info.SerialNumber = serial;
            info.AppName = "Device " + serial;
            info.AppId = "app-" + serial;
            info.AppVersion = "6.1.2." + n;
            info.DeviceModel = "M" + serial;
            info.Address = "127.0.0.1";
            info.Mask = "255.0.0.0";
            info.Gateway = "127.0.0.254";
            info.WebPort = 8000 + n;
            info.GdpPort = 9000 + n;
            info.IsRemote = remote;
            info.HMIStatus = 2;
            device.Start();
            return device;
        }
    }
}
