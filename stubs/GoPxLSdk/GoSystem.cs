// Stand-in for the device SDK's system object: one device's control connection, its running
// state with start and stop, and the path of a visible sensor.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace GoPxLSdk
{
    public class GoSystem : IDisposable
    {
        public enum State { Ready, Running, Error }

        private const int TimeoutMsec = 3000;
        private readonly GoRestClient _client = new GoRestClient();

        public GoSystem(IPAddress address, int controlPort)
        {
            Address = address;
            ControlPort = (ushort)controlPort;
        }

        public IPAddress Address { get; }
        public ushort ControlPort { get; }
        public bool IsConnected => _client.IsConnected;

        public void Connect() => _client.Connect(Address, ControlPort);

        public void Disconnect() => _client.Disconnect();

        public GoRestClient Client() => _client;

        public State RunningState() => (State)Enum.Parse(typeof(State), _client.Read("/system").GetResponse(TimeoutMsec).Payload["runningState"].Value<string>(), true);

        public void Start() => _client.Call("/system/commands/start").CheckResponse(TimeoutMsec);

        public void Stop() => _client.Call("/system/commands/stop").CheckResponse(TimeoutMsec);

        /// <summary>The path of the visible sensor with this serial number; null when none is visible.</summary>
        public string SensorPath(string serialNumber) => _client.Read("/scan/visibleSensors/").GetResponse(TimeoutMsec).Payload["sensors"]
            .FirstOrDefault(sensor => sensor.Value<string>("serialNumber") == serialNumber)?.Value<string>("path");

        public void Dispose() => Disconnect();
    }
}
