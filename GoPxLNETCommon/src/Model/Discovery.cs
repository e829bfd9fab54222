/*
 * Runs one discovery round for GoPxL sensors and, if asked, Gocator Classic sensors, and merges
 * what both protocols found. StartDiscovery starts a time-limited UDP listener for each protocol
 * and then sends the broadcasts. Each received datagram is parsed on its own thread, and
 * StatusChangedEvent fires after GoPxL replies and after classic GetInfo replies, so callers can
 * read GetInstances again. Each listener closes itself after one or three seconds, which ends its
 * receive loop, so StopDiscovery has nothing to do. The classic flag stored by StartDiscovery also
 * decides whether GetInstances and SetIp use the classic protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using NLog;
using Timer = System.Timers.Timer;

namespace GoPxLNETCommon.Model
{
    public class Discovery : IDiscovery
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly GoPxLDiscoveryProtocol _goPxlDiscovery = new GoPxLDiscoveryProtocol();
        private readonly ClassicDiscoveryProtocol _classicDiscovery = new ClassicDiscoveryProtocol();
        /// <summary>
        /// Only StartDiscovery sets this, so GetInstances and SetIp follow the value from the most
        /// recent round.
        /// </summary>
        private bool _isClassicDiscovery;

        public event OnStatusChanged StatusChangedEvent;

        public struct BroadcastHeader
        {
            public ulong Length;
            public ulong MessageId;
            public ulong Signature;

            public BroadcastHeader(ulong length, ulong messageId, ulong signature)
            {
                Length = length;
                MessageId = messageId;
                Signature = signature;
            }

            public byte[] ToByteArray() => GoStructUtils.ToByteArray(this);
        };

        public struct BroadcastReplyHeader
        {
            public ulong Length;
            public ulong MessageId;
            public ulong Signature;
            public ulong Status;
        };
        #region DiscoveryInterface

        public void StartDiscovery(bool discoverClassic)
        {
            _isClassicDiscovery = discoverClassic;
            Broadcast();
        }

        /// <summary>
        /// This class's broadcasting is a fire and forget process. Because of this, this method is currently a no-op.
        /// </summary>
        public void StopDiscovery()
        {
        }

        /// <summary>
        /// GoPxL instances are listed first. When the grouping by (AppId, SerialNumber) finds
        /// duplicates, the first in list order is kept, so a GoPxL entry wins over a classic one
        /// with the same pair. Anonymous types compare by value, so instances with equal strings
        /// fall into one group.
        /// </summary>
        public List<DiscoveryInstance> GetInstances()
        {
            var instances = new List<DiscoveryInstance>(_goPxlDiscovery.Instances());
            if (_isClassicDiscovery)
                instances.AddRange(_classicDiscovery.Instances());

            if (instances.Count > 0)
            {
                instances.RemoveAll(item => item == null);
                instances = (from instance in instances
                             select new { id = new { appid = instance?.AppId, serial = instance?.SerialNumber }, instance }
                        into p
                             group p by p.id
                        into g
                             select g.FirstOrDefault()?.instance)
                    .ToList();

                if (Logger.IsDebugEnabled || Logger.IsTraceEnabled)
                {
                    foreach (var instance in instances)
                    {
                        Logger.Debug("Found instance " + instance);
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// A classic instance goes to the GoPxL path whenever the last round ran without classic
        /// discovery. Each GoPxL SetIP takes a new dynamic port.
        /// </summary>
        public void SetIp(DiscoveryInstance instance)
        {
            if (_isClassicDiscovery && instance.AppName == "Gocator Classic")
            {
                Logger.Debug("Sending a SetIP message to a classic sensor.");
                _classicDiscovery.SetIP(instance);
            }
            else
            {
                Logger.Debug("Sending a SetIP message to a GoPxL sensor.");
                _goPxlDiscovery.SetIP(instance, GetDynamicPort());
            }
        }

        #endregion

        /// <summary>
        /// Listeners start before any broadcast is sent, so early replies are not lost. If GoPxL
        /// setup fails, nothing is sent. If classic setup fails, neither broadcast is sent. The
        /// same dynamic port is given to the GoPxL listener endpoint and to the GoPxL broadcast.
        /// </summary>
        private void Broadcast()
        {
            int goPxLPort;
            try
            {
                goPxLPort = GetDynamicPort();
                var receiver = _goPxlDiscovery.ConstructReceiver();
                if (receiver == null)
                {
                    return;
                }
                UdpListener(receiver, new IPEndPoint(IPAddress.Any, goPxLPort));
            }
            catch
            {
                Logger.Debug("Failed to setup GoPxL discovery.");
                return;
            }

            if (_isClassicDiscovery)
            {
                try
                {
                    var classicReceiver = _classicDiscovery.ConstructReceiver();
                    if (classicReceiver == null)
                        return;
                    ClassicUdpListener(classicReceiver, new IPEndPoint(IPAddress.Any, ClassicReservedPort));
                }
                catch
                {
                    Logger.Debug("Failed to setup Classic discovery.");
                    return;
                }
            }

            try
            {
                _goPxlDiscovery.Broadcast(goPxLPort);
            }
            catch
            {
                Logger.Debug("Failed to start GoPxL discovery.");
            }

            try
            {
                if (_isClassicDiscovery) _classicDiscovery.Broadcast();
            }
            catch
            {
                Logger.Debug("Failed to start Classic discovery.");
            }
        }

        /// <summary>
        /// When the timer closes the client, the pending ReceiveAsync fails with
        /// ObjectDisposedException or NullReferenceException, and either one ends the loop. Any
        /// other exception is logged and receiving continues.
        /// </summary>
        private void UdpListener(UdpClient client, IPEndPoint localEndPoint)
        {
            // close the UDP client after 1000 ms
            var timer = new Timer { Interval = TimerInterval };
            timer.Elapsed += (sender, e) => OnTimerElapsed(sender, e, timer, client);
            timer.Start();

            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var receivedResult = await client.ReceiveAsync();
                        Logger.Debug($"Broadcast reply from {receivedResult.RemoteEndPoint}.");
                        // Parsing on a separate thread keeps the receive loop free.
                        // StatusChangedEvent is raised on that worker thread, not the thread that
                        // started discovery.
                        new Thread(() =>
                        {
                            _goPxlDiscovery.ParseReply(receivedResult.Buffer, localEndPoint, receivedResult.RemoteEndPoint);
                            StatusChangedEvent?.Invoke(this, null);
                        }).Start();
                    }
                    catch (ObjectDisposedException)
                    {
                        Logger.Debug("ObjectDisposedException thrown - known .NET behavior.");
                        break;
                    }
                    catch (NullReferenceException)
                    {
                        Logger.Debug("NullReferenceException thrown - known .NET behavior.");
                        break;
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex, "Unknown exception thrown.");
                    }
                }
            });
        }

        /// <summary>
        /// GetInfo replies are requested only after a GetIP reply has been parsed, so they must
        /// arrive within this longer three-second window.
        /// </summary>
        private void ClassicUdpListener(UdpClient client, IPEndPoint localEndPoint)
        {
            // close the UDP client after 3 seconds for classic sensors
            var timer = new Timer { Interval = ClassicTimerInterval };
            timer.Elapsed += (sender, e) => OnTimerElapsed(sender, e, timer, client);
            timer.Start();

            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var receivedResult = await client.ReceiveAsync();
                        Logger.Debug($"Broadcast reply from {receivedResult.RemoteEndPoint}.");
                        new Thread(() =>
                        {
                            ClassicSortReply(receivedResult.Buffer, localEndPoint, receivedResult.RemoteEndPoint);
                        }).Start();
                    }
                    catch (ObjectDisposedException)
                    {
                        Logger.Debug("ObjectDisposedException thrown - known .NET behavior.");
                        break;
                    }
                    catch (NullReferenceException)
                    {
                        Logger.Debug("NullReferenceException thrown - known .NET behavior.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unknown exception thrown.");
                    }
                }
            });
        }

        /// <summary>
        /// Chooses the parser by length alone. A packet of exactly the GetIP reply struct size goes
        /// to ParseGetIPReply, a packet at least the GetInfo reply struct size goes to
        /// ParseGetInfoReply, and any other length is dropped without a log entry. Oversized
        /// packets are only warned about and are still parsed. Parse exceptions, such as a GetInfo
        /// reply for a serial with no stored entry, are caught and logged.
        /// </summary>
        private void ClassicSortReply(byte[] bytes, IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
        {
            if (bytes.Length == 0)
            {
                Logger.Warn($"Empty reply from {remoteEndPoint}");
                return;
            }

            if (bytes.Length > MaxMessageSize)
            {
                Logger.Warn("Received a packet that exceeded max message size.");
            }

            try
            {
                if (bytes.Length == Marshal.SizeOf(typeof(ClassicDiscoveryGetIPReply)))
                {
                    Logger.Trace("Parsing GetIP reply.");
                    _classicDiscovery.ParseGetIPReply(bytes, localEndPoint);
                }
                else if (bytes.Length >= Marshal.SizeOf(typeof(ClassicBroadcastGetInfoReply)))
                {
                    Logger.Trace("Parsing GetInfo reply.");
                    _classicDiscovery.ParseGetInfoReply(bytes);
                    // A GetIP reply alone doesn't raise the event. It fires only after the GetInfo
                    // data has been merged.
                    StatusChangedEvent?.Invoke(this, null);
                }
            }
            catch
            {
                Logger.Warn("Failed to parse message.");
            }
        }

        /// <summary>
        /// Closing the client first makes the pending receive fail, which ends its loop. The timer
        /// is stopped and disposed on its first tick, so each listener is closed once.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e, Timer timer, UdpClient client)
        {
            client.Close();
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Binds a UDP socket to loopback port 0 so the OS assigns a free port, reads that port and
        /// then releases the socket. The port is only known to be free at that moment, and another
        /// socket may take it before it is used.
        /// </summary>
        private static int GetDynamicPort()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Used only for a warning. Larger classic packets are still parsed.
        /// </summary>
        private const long MaxMessageSize = 1536;
        /// <summary>
        /// The classic listener endpoint uses the fixed discovery port, the same port
        /// ConstructReceiver binds.
        /// </summary>
        private const ushort ClassicReservedPort = ClassicDiscoveryProtocol.ClassicDiscoveryPort;
        private const int TimerInterval = 1000;
        private const int ClassicTimerInterval = 3000;
    }
}
