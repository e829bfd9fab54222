// Stands in for one networked measurement device, run as its own process: arguments configure it,
// each request it handles prints one line. Stop it with Ctrl+C.
// Arguments (all optional): --name N --app-id ID --version 1.2.3.4 --model M --serial 12345
//   --address 127.0.0.1 --mask 255.0.0.0 --gateway 0.0.0.0 --dhcp --control-port P (0: a free one)
//   --web-port P --gdp-port P --hmi-status N --classic --remote --reply-address 127.255.255.255
//   --jobs job1,job2 (first is loaded) --dirty (the loaded job has unsaved changes)
//   --scan scan.json (data set a trigger sends; opens the data port) --scan-mode N --state Ready|Running|Error --engine-id ID
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace GoPxLDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var a = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--"))
                    a[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            string Get(string key, string fallback) => a.TryGetValue(key, out var value) ? value : fallback;

            var device = new DeviceStandIn
            {
                Classic = a.ContainsKey("classic"),
                ReplyAddress = IPAddress.Parse(Get("reply-address", "127.255.255.255")),
                InitialJobs = Get("jobs", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
            var info = device.Info;
            info.SerialNumber = Get("serial", "10001");
            info.AppName = Get("name", "Device " + info.SerialNumber);
            info.AppId = Get("app-id", "device-" + info.SerialNumber);
            info.AppVersion = Get("version", "1.0.0.0");
            info.DeviceModel = Get("model", "Model-1");
            info.Address = Get("address", "127.0.0.1");
            info.Mask = Get("mask", "255.0.0.0");
            info.Gateway = Get("gateway", "0.0.0.0");
            info.Dhcp = a.ContainsKey("dhcp");
            info.IsRemote = a.ContainsKey("remote");
            info.ControlPort = int.Parse(Get("control-port", "0"));
            info.WebPort = int.Parse(Get("web-port", "0"));
            info.GdpPort = int.Parse(Get("gdp-port", "0"));
            info.HMIStatus = int.Parse(Get("hmi-status", "0"));
            device.ConfigureScan(Get);
            device.Start();
            device.LoadedJobDirty = a.ContainsKey("dirty");
            Console.WriteLine($"{(device.Classic ? "Classic" : "GoPxL")} device {info.AppName} ({info.SerialNumber}) at {info.Address}, control port {info.ControlPort}, jobs [{string.Join(",", device.State.Jobs)}]");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
