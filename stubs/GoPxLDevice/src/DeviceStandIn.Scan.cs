// Stands in for the device's scan side (a device can't be had here): its running state with start
// and stop, the visible sensor and its scanner's parameters, a trigger action that sends one data
// set on the data port, and loading a job by name. A data set is the scan description (a file
// {"messages": [...]}, see examples/CameraHost/scan.json) framed as the GoPxLSdk stand-in reads it:
// one ready byte on accept, then a 4-byte little-endian length and the UTF-8 JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace GoPxLDevice
{
    public partial class DeviceStandIn
    {
        /// <summary>Ready or Running; any other state (Error) is left alone by start and stop.</summary>
        public string RunningState { get; set; } = "Ready";
        public string EngineId { get; set; } = "engine-1";
        /// <summary>The data set a trigger sends; without one no data port is opened.</summary>
        public string ScanDescription { get; set; }
        /// <summary>The scanner's parameters: scan mode, trigger source, surface generation type, start trigger.</summary>
        public JsonObject ScannerParameters { get; set; } = Parameters(3, 0, 1, 2);

        private readonly List<TcpClient> _dataClients = new List<TcpClient>();

        public string SensorPath => ScannerPath + "/scanners/Scanner1";
        private string ScannerPath => "/scan/sensors/" + Info.SerialNumber;

        public static JsonObject Parameters(int scanMode, int triggerSource, int surfaceType, int startTrigger) => new JsonObject
        {
            ["scanModeSettings"] = new JsonObject
            {
                ["scanMode"] = scanMode,
                ["surface"] = new JsonObject { ["type"] = surfaceType, ["fixedLength"] = new JsonObject { ["startTrigger"] = startTrigger } }
            },
            ["triggerSettings"] = new JsonObject { ["source"] = triggerSource }
        };

        /// <summary>Program arguments: --scan FILE --scan-mode N --state S --engine-id ID.</summary>
        public void ConfigureScan(Func<string, string, string> get)
        {
            var file = get("scan", null);
            ScanDescription = file == null ? null : JsonNode.Parse(File.ReadAllText(file)).ToJsonString();
            ScannerParameters["scanModeSettings"]["scanMode"] = int.Parse(get("scan-mode", "3"));
            RunningState = get("state", RunningState);
            EngineId = get("engine-id", EngineId);
        }

        /// <summary>The scan requests; null for a path this part doesn't know.</summary>
        private ControlReply HandleScan(ControlRequest request)
        {
            var payload = request.Json?["payload"];
            switch (request.Method + " " + request.Path)
            {
                case "read /system":
                    return JsonReply(new JsonObject { ["runningState"] = RunningState });
                case "call /system/commands/start":
                    if (RunningState != "Ready") return Done(request, -1);
                    RunningState = "Running";
                    return Done(request);
                case "call /system/commands/stop":
                    if (RunningState == "Running") RunningState = "Ready";
                    return Done(request);
                case "read /scan/visibleSensors/":
                    var sensor = new JsonObject { ["serialNumber"] = Info.SerialNumber, ["model"] = Info.DeviceModel, ["engineId"] = EngineId, ["path"] = SensorPath };
                    return JsonReply(new JsonObject { ["sensors"] = new JsonArray(sensor) });
                case "call /jobs/commands/load":
                    var name = (string)payload?["name"];
                    if (!State.Jobs.Contains(name)) return Done(request, -1);
                    State.LoadedJob = name;
                    LoadedJobDirty = false;
                    return Done(request);
            }
            if (request.Path == ScannerPath && request.Method == "read")
                return JsonReply(new JsonObject { ["parameters"] = ScannerParameters.DeepClone() });
            if (request.Path == ScannerPath && request.Method == "update")
            {
                ScannerParameters = (JsonObject)payload["parameters"].DeepClone();
                return Done(request);
            }
            if (request.Path == ScannerPath + "/actions/trigger" && request.Method == "call")
                return Done(request, RunningState == "Running" && SendDataSet() ? 1 : -1);
            return null;
        }

        /// <summary>expandLevel 0 gives the jobs node's own fields only; 1 or none adds its job list.</summary>
        private JsonObject JobsPayload(ControlRequest request)
        {
            var jobs = JobsPayload();
            var level = request.Json?["args"]?["expandLevel"];
            if (level != null && (int)level < 1) jobs.Remove("jobs");
            return jobs;
        }

        /// <summary>Sends the scan description to every data client; false when there is none to send.</summary>
        private bool SendDataSet()
        {
            if (ScanDescription == null) return false;
            var body = Encoding.UTF8.GetBytes(ScanDescription);
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            lock (_dataClients)
            {
                _dataClients.RemoveAll(client =>
                {
                    try { client.GetStream().Write(frame, 0, frame.Length); return false; }
                    catch (Exception) { client.Close(); return true; }
                });
                Log($"data: sent a data set of {body.Length} bytes to {_dataClients.Count} client(s)");
                return _dataClients.Count > 0;
            }
        }

        /// <summary>The data port: the GDP port, or control port + 1 when none is set.</summary>
        private void StartData()
        {
            if (ScanDescription == null) return;
            if (Info.GdpPort == 0) Info.GdpPort = Info.ControlPort + 1;
            lock (_sockets)
                _sockets.Add(new DisposeAction(() => { lock (_dataClients) _dataClients.ForEach(c => c.Close()); }));
            Listen(Info.GdpPort, client =>
            {
                lock (_dataClients) _dataClients.Add(client);
                client.GetStream().WriteByte(1);
            });
        }
    }
}
