// Stand-in for the device SDK's control client: read/update/call requests as JSON over the
// device's control port, framed as the shared library's ServerConnection frames them (10-byte
// request header; 14-byte reply header with the status, 1 meaning OK).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GoPxLSdk
{
    public enum GoResultCode
    {
        Ok = 1,
        Failed = -1,
        NotFound = -2,
        Timeout = -3,
        NotificationInterrupted = -1000
    }

    public class GoRestResponse
    {
        public GoResultCode Status { get; set; }
        public JObject Payload { get; set; }
    }

    public class GoRequestException : Exception
    {
        public GoRequestException(string path, GoRestResponse response) : base($"Request {path} failed with status {response.Status}.") => Response = response;
        public GoRestResponse Response { get; }
    }

    /// <summary>A sent request; its reply is awaited by GetResponse or CheckResponse.</summary>
    public class GoRestRequest
    {
        private readonly string _path;
        private readonly Task<GoRestResponse> _reply;

        internal GoRestRequest(string path, Task<GoRestResponse> reply)
        {
            _path = path;
            _reply = reply;
        }

        /// <summary>Waits for the reply; throws GoRequestException on a timeout or a status other than OK.</summary>
        public GoRestResponse GetResponse(int timeoutMsec)
        {
            if (!((IAsyncResult)_reply).AsyncWaitHandle.WaitOne(timeoutMsec))
            {
                throw new GoRequestException(_path, new GoRestResponse { Status = GoResultCode.Timeout });
            }
            var response = _reply.GetAwaiter().GetResult();
            if (response.Status != GoResultCode.Ok) throw new GoRequestException(_path, response);
            return response;
        }

        public void CheckResponse(int timeoutMsec) => GetResponse(timeoutMsec);
    }

    public class GoRestClient : IDisposable
    {
        private const ushort JsonMessageType = 0xb001;
        private readonly object _exchangeLock = new object();
        private TcpClient _tcp;

        public bool IsConnected => _tcp != null && _tcp.Connected;

        public void Connect(IPAddress address, ushort port)
        {
            Disconnect();
            _tcp = new TcpClient(address.AddressFamily);
            _tcp.Connect(address, port);
        }

        public void Disconnect()
        {
            _tcp?.Close();
            _tcp = null;
        }

        public void Dispose() => Disconnect();

        public GoRestRequest Read(string path, JObject payload = null, JObject args = null) => Send("read", path, payload, args);

        public GoRestRequest Update(string path, JObject payload, JObject args = null) => Send("update", path, payload, args);

        public GoRestRequest Call(string path, JObject payload = null, JObject args = null) => Send("call", path, payload, args);

        private GoRestRequest Send(string method, string path, JObject payload, JObject args)
        {
            var tcp = _tcp ?? throw new InvalidOperationException("Not connected.");
            var body = Encoding.ASCII.GetBytes(new JObject { ["method"] = method, ["path"] = path, ["args"] = args, ["payload"] = payload }.ToString(Newtonsoft.Json.Formatting.None));
            return new GoRestRequest(path, Task.Run(() => Exchange(tcp, body)));
        }

        private GoRestResponse Exchange(TcpClient tcp, byte[] body)
        {
            lock (_exchangeLock)
            {
                var stream = tcp.GetStream();
                var request = new MemoryStream();
                request.Write(BitConverter.GetBytes((uint)(10 + body.Length)), 0, 4);
                request.Write(BitConverter.GetBytes(JsonMessageType), 0, 2);
                request.Write(BitConverter.GetBytes((uint)body.Length), 0, 4);
                request.Write(body, 0, body.Length);
                stream.Write(request.ToArray(), 0, (int)request.Length);

                var header = ReadExactly(stream, 14);
                var status = BitConverter.ToInt32(header, 6);
                var data = ReadExactly(stream, (int)BitConverter.ToUInt32(header, 10));
                var reply = data.Length == 0 ? new JObject() : JObject.Parse(Encoding.ASCII.GetString(data));
                return new GoRestResponse { Status = (GoResultCode)status, Payload = reply["payload"] as JObject };
            }
        }

        internal static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("Connection closed by the device.");
            }
            return buffer;
        }
    }
}
