// Stand-in for the device SDK's data client: receives data sets on the device's data port
// (control port + 1). Framing of this stand-in: on accept the device sends one byte (ready), then
// each data set as a 4-byte little-endian length and UTF-8 JSON {"messages": [...]}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GoPxLSdk
{
    public class GoDataSet
    {
        private readonly List<GoGdpMsg.GoGdpMsg> _messages;

        internal GoDataSet(List<GoGdpMsg.GoGdpMsg> messages) => _messages = messages;

        public int Count => _messages.Count;

        public GoGdpMsg.GoGdpMsg GdpMsgAt(int index) => _messages[index];
    }

    public class GoGdpClient : IDisposable
    {
        private readonly BlockingCollection<GoDataSet> _pending = new BlockingCollection<GoDataSet>();
        private readonly CancellationTokenSource _closed = new CancellationTokenSource();
        private TcpClient _tcp;

        public bool IsConnected => _tcp != null && _tcp.Connected;

        /// <summary>Returns once the device has taken the connection, so later data sets reach it.</summary>
        public void Connect(IPAddress address, int port)
        {
            _tcp = new TcpClient(address.AddressFamily);
            _tcp.Connect(address, port);
            GoRestClient.ReadExactly(_tcp.GetStream(), 1);
            new Thread(ReceiveLoop) { IsBackground = true }.Start(_tcp);
        }

        /// <summary>Hands each received data set to the callback, one at a time, on a thread of its own.</summary>
        public void ReceiveDataAsync(Action<GoDataSet> onData)
        {
            new Thread(() =>
            {
                try
                {
                    foreach (var data in _pending.GetConsumingEnumerable(_closed.Token))
                    {
                        try { onData(data); }
                        catch (Exception e) { Trace.TraceError("Data callback failed: " + e.Message); }
                    }
                }
                catch (OperationCanceledException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Drops the data sets received but not yet handed on.</summary>
        public void ClearData()
        {
            while (_pending.TryTake(out _)) { }
        }

        public void Close()
        {
            _closed.Cancel();
            _tcp?.Close();
            _tcp = null;
        }

        public void Dispose() => Close();

        private void ReceiveLoop(object state)
        {
            var stream = ((TcpClient)state).GetStream();
            try
            {
                while (!_closed.IsCancellationRequested)
                {
                    var length = BitConverter.ToInt32(GoRestClient.ReadExactly(stream, 4), 0);
                    var json = JObject.Parse(Encoding.UTF8.GetString(GoRestClient.ReadExactly(stream, length)));
                    _pending.Add(new GoDataSet(json["messages"].Select(m => GoGdpMsg.GoGdpMsg.Parse((JObject)m)).ToList()));
                }
            }
            catch (Exception e)
            {
                if (!_closed.IsCancellationRequested) Trace.TraceError("Data reception ended: " + e.Message);
            }
        }
    }
}
