// Stands in for one networked measurement device (a device can't be had here): it answers the
// GoPxL discovery on UDP 3320 and, as a classic device, the classic discovery on UDP 3220, with the
// wire formats that GoPxLNETCommon's discovery writes and reads. Control over TCP is in
// DeviceStandIn.Control.cs. Replies "by broadcast" go to ReplyAddress (127.255.255.255 here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using GoPxLNETCommon.Model;

namespace GoPxLDevice
{
    /// <summary>
    /// What the device keeps and what an archive holds.
    /// </summary>
    public class DeviceState
    {
        public List<string> Jobs { get; set; } = new List<string>();
        public string LoadedJob { get; set; } = "";
    }

    public partial class DeviceStandIn : IDisposable
    {
        public const ulong GoPxLSignature = 5501235246261685580UL;
        public const long ClassicSignature = 88254418865484L;
        public const int GoPxLPort = 3320;
        public const int ClassicPort = 3220;

        /// <summary>
        /// What the device announces (name, app id, version, model, serial, address, mask, gateway,
        /// DHCP, ports, HMI status, remote); MsgStatus is the announce reply's status.
        /// </summary>
        public DiscoveryInstance Info { get; } = new DiscoveryInstance();
        public bool Classic { get; set; }
        public IPAddress ReplyAddress { get; set; } = IPAddress.Parse("127.255.255.255");
        public List<string> InitialJobs { get; set; } = new List<string>();
        public DeviceState State { get; set; } = new DeviceState();
        public bool LoadedJobDirty { get; set; }
        public Action<string> Log { get; set; } = Console.WriteLine;

        private readonly List<IDisposable> _sockets = new List<IDisposable>();
        private volatile bool _disposed;

        /// <summary>
        /// Starts with the initial jobs; a control port of 0 takes a free one (Info.ControlPort).
        /// </summary>
        public void Start()
        {
            FactoryRestore();
            StartControl();
            StartData();
            if (Classic)
                StartUdp(ClassicPort, HandleClassic);
            else
                StartUdp(GoPxLPort, HandleGoPxL);
        }

        public void FactoryRestore()
        {
            State = new DeviceState { Jobs = new List<string>(InitialJobs), LoadedJob = InitialJobs.FirstOrDefault() ?? "" };
            LoadedJobDirty = false;
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_sockets)
                _sockets.ForEach(s => s.Dispose());
        }

        private void StartUdp(int port, Action<UdpClient, byte[]> handle)
        {
            var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            udp.Client.ExclusiveAddressUse = false;
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            lock (_sockets)
                _sockets.Add(udp);
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (!_disposed)
                {
                    try
                    {
                        handle(udp, udp.Receive(ref from));
                    }
                    catch (Exception e)
                    {
                        if (!_disposed)
                            Log("error: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void Send(UdpClient udp, byte[] data, int port) => udp.Send(data, data.Length, new IPEndPoint(ReplyAddress, port));

        /// <summary>
        /// Header of 8-byte fields: Length, MessageId, Signature (the announce reply adds Status).
        /// </summary>
        private void HandleGoPxL(UdpClient udp, byte[] data)
        {
            if (data.Length < 24 || BitConverter.ToUInt64(data, 16) != GoPxLSignature)
                return;
            ulong id = BitConverter.ToUInt64(data, 8);
            if (id == 1)
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Info));
                var reply = new List<byte>();
                foreach (ulong field in new[] { (ulong)(32 + json.Length + 1), 4097UL, GoPxLSignature, (ulong)Info.MsgStatus })
                    reply.AddRange(BitConverter.GetBytes(field));
                reply.AddRange(json);
                reply.Add(0);
                Send(udp, reply.ToArray(), GoPxLPort);
                Log($"GoPxL discover: announced {Info.AppId} at {Info.Address}");
            }
            else if (id == 3)
            {
                var ip = JsonSerializer.Deserialize<IpMessage>(Encoding.ASCII.GetString(data, 24, data.Length - 24));
                if (ip.AppId != Info.AppId)
                    return;
                Info.Dhcp = ip.Dhcp;
                Info.Address = ip.Address;
                Info.Mask = ip.Mask;
                Info.Gateway = ip.Gateway;
                Log($"GoPxL set IP: {Info.AppId} now {Info.Address} mask {Info.Mask} gateway {Info.Gateway} dhcp {Info.Dhcp}");
            }
        }

        /// <summary>
        /// Commands: Length, MessageId, Signature, Serial (8 bytes each); replies carry Status before
        /// Signature, so the device never takes a reply for a command.
        /// </summary>
        private void HandleClassic(UdpClient udp, byte[] data)
        {
            if (data.Length < 32 || BitConverter.ToInt64(data, 16) != ClassicSignature)
                return;
            long id = BitConverter.ToInt64(data, 8), serial = BitConverter.ToInt64(data, 24), own = long.Parse(Info.SerialNumber);
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            if (id == 1)
            {
                foreach (long field in new[] { 80L, 4097L, 1L, ClassicSignature, own, Info.Dhcp ? 1L : 0L })
                    w.Write(field);
                foreach (string address in new[] { null, Info.Address, null, Info.Mask, null, Info.Gateway, null, null })
                    w.Write(address == null ? new byte[4] : IPAddress.Parse(address).GetAddressBytes());
                Send(udp, stream.ToArray(), ClassicPort);
                Log($"classic GetIP: {own} at {Info.Address}");
            }
            else if (id == 5 && serial == own)
            {
                var v = Version.Parse(Info.AppVersion);
                foreach (long field in new[] { 0L, 4101L, 1L, ClassicSignature })
                    w.Write(field);
                w.Write((ushort)0);
                w.Write((uint)own);
                w.Write((uint)(v.Major << 24 | v.Minor << 16 | Math.Max(v.Build, 0) << 8 | Math.Max(v.Revision, 0)));
                w.Write(0UL); // capabilities
                w.Write((byte)(Info.Dhcp ? 1 : 0));
                w.Write((byte)4);
                w.Write(IPAddress.Parse(Info.Address).GetAddressBytes().Concat(new byte[12]).ToArray());
                w.Write((uint)IPAddress.Parse(Info.Mask).GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')));
                w.Write((byte)4);
                w.Write(IPAddress.Parse(Info.Gateway).GetAddressBytes().Concat(new byte[12]).ToArray());
                foreach (int port in new[] { Info.ControlPort, 0, 0, Info.GdpPort, Info.WebPort }) // control, startup mode, reserved, GDP, web
                    w.Write((ushort)port);
                var properties = new Dictionary<string, string> { ["Model"] = Info.DeviceModel ?? "", ["OpMode"] = Info.IsRemote ? "3" : "0" };
                w.Write((byte)properties.Count);
                foreach (var p in properties)
                {
                    // A string under 128 bytes is written as one length byte and its bytes.
                    w.Write(p.Key);
                    w.Write(p.Value);
                }
                w.Seek(0, SeekOrigin.Begin);
                w.Write(stream.Length);
                w.Seek(32, SeekOrigin.Begin);
                w.Write((ushort)(stream.Length - 34)); // attribute size: what follows this field
                Send(udp, stream.ToArray(), ClassicPort);
                Log($"classic GetInfo: {own} version {v} ports {Info.ControlPort}/{Info.GdpPort}/{Info.WebPort}");
            }
            else if (id == 2 && serial == own && data.Length >= 72)
            {
                Info.Dhcp = BitConverter.ToInt64(data, 32) != 0;
                if (!Info.Dhcp)
                {
                    Info.Address = new IPAddress(data.Skip(44).Take(4).ToArray()).ToString();
                    Info.Mask = new IPAddress(data.Skip(52).Take(4).ToArray()).ToString();
                    Info.Gateway = new IPAddress(data.Skip(60).Take(4).ToArray()).ToString();
                }
                Log($"classic SetIP: {own} now {Info.Address} mask {Info.Mask} gateway {Info.Gateway} dhcp {Info.Dhcp}");
            }
        }
    }
}
