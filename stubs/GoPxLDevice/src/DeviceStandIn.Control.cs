// Stands in for the device's control service over TCP: requests with the 10-byte header
// (Length, MessageType, DataLength) that ServerConnection writes, replies with the 14-byte header
// (Length, MessageType, Status, DataLength) that ServerConnection checks. Bodies are JSON (0xb001)
// or MessagePack (0xb000) requests {args, method, path, payload}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using GoPxLNETCommon.Model;
using MessagePack;

namespace GoPxLDevice
{
    public class ControlRequest
    {
        public ProtocolMode Mode;
        public string Method;
        public string Path;
        public byte[] Body;
        /// <summary>The whole request of a JSON request.</summary>
        public JsonNode Json;
        /// <summary>The whole request of a MessagePack request.</summary>
        public RestoreRequest Pack;
    }

    public class ControlReply
    {
        public ProtocolMode Mode;
        public int Status = 1;
        public byte[] Body;

        public byte[] ToBytes()
        {
            var bytes = new[] { BitConverter.GetBytes((uint)(14 + Body.Length)), BitConverter.GetBytes((ushort)Mode), BitConverter.GetBytes(Status), BitConverter.GetBytes((uint)Body.Length), Body };
            return bytes.SelectMany(b => b).ToArray();
        }
    }

    public partial class DeviceStandIn
    {
        public static readonly MessagePackSerializerOptions PackOptions = MessagePackSerializerOptions.Standard;

        private readonly object _sync = new object();
        private readonly List<TcpClient> _controlClients = new List<TcpClient>();

        /// <summary>
        /// Answers one control request, under a lock on the device's state.
        /// </summary>
        public ControlReply Handle(ControlRequest request)
        {
            switch (request.Method + " " + request.Path)
            {
                case "call /system/commands/restart":
                    // A restart drops unsaved changes and every open connection, this one included.
                    LoadedJobDirty = false;
                    DropConnections();
                    return Done(request);
                case "call /system/commands/factoryRestore":
                    FactoryRestore();
                    return Done(request);
                case "call /system/commands/archive":
                    return PackReply(JsonSerializer.SerializeToUtf8Bytes(State));
                case "call /system/commands/restore":
                    State = JsonSerializer.Deserialize<DeviceState>(request.Pack.payload.data);
                    LoadedJobDirty = false;
                    return Done(request);
                case "read /jobs":
                    return JsonReply(JobsPayload(request));
                default:
                    return HandleUnknownPath(request);
            }
        }

        public ControlReply HandleUnknownPath(ControlRequest request) => HandleScan(request) ?? Done(request, -1);

        public JsonObject JobsPayload() => new JsonObject
        {
            ["loadedJob"] = State.LoadedJob,
            ["jobs"] = new JsonArray(State.Jobs.Select(j => (JsonNode)j).ToArray()),
            ["loadedJobDirty"] = LoadedJobDirty
        };

        public static ControlReply JsonReply(JsonNode payload, int status = 1) => new ControlReply
        {
            Mode = ProtocolMode.Json, Status = status, Body = Encoding.ASCII.GetBytes(new JsonObject { ["payload"] = payload }.ToJsonString())
        };

        public static ControlReply PackReply(byte[] data, int status = 1) => new ControlReply
        {
            Mode = ProtocolMode.MessagePack, Status = status, Body = MessagePackSerializer.Serialize(new Reply { payload = new ReplyPayload { data = data } }, PackOptions)
        };

        /// <summary>
        /// An empty reply in the request's own format.
        /// </summary>
        public static ControlReply Done(ControlRequest request, int status = 1) =>
            request.Mode == ProtocolMode.Json ? JsonReply(new JsonObject(), status) : PackReply(null, status);

        private void StartControl()
        {
            var listener = Listen(Info.ControlPort, client => new Thread(() =>
            {
                lock (_controlClients) _controlClients.Add(client);
                Serve(client);
                lock (_controlClients) _controlClients.Remove(client);
            }) { IsBackground = true }.Start());
            Info.ControlPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Listens on the device's loopback address (127.0.0.1 when it has another) and hands each
        /// accepted connection on, until the device is disposed.
        /// </summary>
        private TcpListener Listen(int port, Action<TcpClient> accepted)
        {
            var address = IPAddress.Parse(Info.Address);
            var listener = new TcpListener(IPAddress.IsLoopback(address) ? address : IPAddress.Loopback, port);
            listener.Start();
            lock (_sockets)
                _sockets.Add(new DisposeAction(listener.Stop));
            new Thread(() =>
            {
                while (!_disposed)
                {
                    try
                    {
                        accepted(listener.AcceptTcpClient());
                    }
                    catch (Exception e)
                    {
                        if (!_disposed)
                            Log("error: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Shuts the control connections down (each one's Serve then ends) and closes the data ones.
        /// </summary>
        private void DropConnections()
        {
            lock (_controlClients) _controlClients.Where(c => c.Connected).ToList().ForEach(c => c.Client.Shutdown(SocketShutdown.Both));
            lock (_dataClients)
            {
                _dataClients.ForEach(c => c.Close());
                _dataClients.Clear();
            }
        }

        /// <summary>
        /// Serves requests on one connection until the caller closes it.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                byte[] header;
                while ((header = ReadExactly(stream, 10)) != null)
                {
                    var request = new ControlRequest { Mode = (ProtocolMode)BitConverter.ToUInt16(header, 4) };
                    if ((request.Body = ReadExactly(stream, (int)BitConverter.ToUInt32(header, 6))) == null)
                        return;
                    ControlReply reply;
                    try
                    {
                        if (request.Mode == ProtocolMode.Json)
                        {
                            request.Json = JsonNode.Parse(Encoding.ASCII.GetString(request.Body));
                            request.Method = (string)request.Json["method"];
                            request.Path = (string)request.Json["path"];
                        }
                        else
                        {
                            request.Pack = MessagePackSerializer.Deserialize<RestoreRequest>(request.Body, PackOptions);
                            request.Method = request.Pack.method;
                            request.Path = request.Pack.path;
                        }
                        lock (_sync)
                            reply = Handle(request);
                    }
                    catch (Exception e)
                    {
                        Log("error: " + e.Message);
                        reply = Done(request, -1);
                    }
                    Log($"control: {request.Method} {request.Path} -> status {reply.Status}");
                    var bytes = reply.ToBytes();
                    try
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    catch (IOException)
                    {
                        // Callers that only send close at once; a restart has shut this one down.
                        return;
                    }
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            try
            {
                for (int read = 0, n; read < count; read += n)
                    if ((n = stream.Read(buffer, read, count - read)) == 0)
                        return null;
            }
            catch (IOException)
            {
                return null;
            }
            return buffer;
        }

        private class DisposeAction : IDisposable
        {
            private readonly Action _action;
            public DisposeAction(Action action) => _action = action;
            public void Dispose() => _action();
        }
    }
}
