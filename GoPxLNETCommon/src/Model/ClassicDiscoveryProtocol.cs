/*
 * Discovers Gocator Classic sensors by UDP broadcast on port 3220 and keeps what it learns in a
 * concurrent dictionary keyed by serial number. Broadcast clears the dictionary and sends a GetIP
 * command from every active IPv4 interface. Each valid GetIP reply given to ParseGetIPReply adds
 * an entry and sends a GetInfo command for that serial, and ParseGetInfoReply merges the GetInfo
 * reply into the same entry. The caller owns the socket from ConstructReceiver and passes each
 * datagram to the right parse method, possibly from several threads at once. SetIP broadcasts an
 * address change for one instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;

namespace GoPxLNETCommon.Model
{
    internal class ClassicDiscoveryProtocol
    {
        #region Constants

        /// <summary>
        /// Both the receiver and each per-interface sender bind to this port, and it is also the
        /// destination port of every broadcast.
        /// </summary>
        public const ushort ClassicDiscoveryPort = 3220;
        /// <summary>
        /// Every outgoing command carries this value, and both parse methods drop any reply that
        /// doesn't echo it.
        /// </summary>
        public const long ClassicBroadcastSignature = 88254418865484L;
        public const long ClassicDiscoveryOkStatus = 1L;
        public const long ClassicDiscoveryCommandGetIP = 1L;
        public const long ClassicDiscoveryReplyGetIP = 4097L;
        public const long ClassicDiscoveryCommandGetInfo = 5L;
        public const long ClassicDiscoveryReplyGetInfo = 4101L;
        public const long ClassicDiscoveryCommandGetSetIP = 2L;
        /// <summary>
        /// OpMode property value that ParseGetInfoReply treats as remote.
        /// </summary>
        public const int Accelerator = 3;

        #endregion

        #region Public methods

        /// <summary>
        /// Returns a new list, so entries added after the call don't appear in it, but the
        /// DiscoveryInstance objects are the ones stored in the dictionary.
        /// </summary>
        public List<DiscoveryInstance> Instances()
        {
            return _instances.Values.ToList();
        }

        /// <summary>
        /// Binds to any local IPv4 address on the discovery port with address reuse, so it can
        /// share the port with the senders that ConstructSender binds to single interface
        /// addresses. On failure it logs and returns null instead of throwing, and the caller must
        /// check for null.
        /// </summary>
        public UdpClient ConstructReceiver()
        {
            UdpClient client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                client.Client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, ClassicDiscoveryPort));
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to construct UdpClient receiver");
                client?.Dispose();
                client = null;
            }
            return client;
        }

        public void Broadcast()
        {
            // Because the dictionary is cleared first, Instances() reports only sensors that
            // answer this round, and the duplicate check in ParseGetIPReply starts empty.
            _instances.Clear();
            var getIP = CreateGetIpMessage();

            try
            {
                // SendMessage throws only if the interfaces can't be listed. A failure on a single
                // interface is logged there and skipped.
                SendMessage(getIP);
            }
            catch
            {
                Logger.Error("Failed to send broadcast discovery message.");
            }
        }

        public void ParseGetIPReply(byte[] bytes, IPEndPoint localEndPoint)
        {
            // This check runs before marshalling so FromByteArray never reads a buffer shorter
            // than the struct.
            if (bytes.Length < Marshal.SizeOf(typeof(ClassicDiscoveryGetIPReply)))
            {
                Logger.Debug("Parsing GetIP reply failed due to incorrect message size.");
                return;
            }

            var message = GoStructUtils.FromByteArray<ClassicDiscoveryGetIPReply>(bytes);
            // The Length field inside the message must equal the struct size exactly. Fitting in
            // the buffer is not enough.
            if (message.Length != Marshal.SizeOf(typeof(ClassicDiscoveryGetIPReply))
                || message.Signature != ClassicBroadcastSignature
                || message.MessageId != ClassicDiscoveryReplyGetIP || message.Status != ClassicDiscoveryOkStatus)
            {
                Logger.Debug("Parsing GetIP reply failed due to invalid header params.");
                return;
            }

            var serialNumber = message.Serial.ToString();
            // The same sensor can answer through more than one interface. A reply for a serial
            // that is already stored is ignored, so no second GetInfo is sent for it.
            if (_instances.Keys.Contains(serialNumber))
            {
                Logger.Debug("Instance already discovered. Parsing stopped.");
                return;
            }
            // On a little-endian host, BitConverter and IPAddress(long) together keep the bytes in
            // wire order. For example, the bytes {192,168,1,10} read as 0x0A01A8C0, which
            // IPAddress prints as 192.168.1.10.
            var addr = BitConverter.ToUInt32(message.Address, 0);
            var mask = BitConverter.ToUInt32(message.Mask, 0);
            var gw = BitConverter.ToUInt32(message.Gateway, 0);

            // Discovery.SetIp checks the fixed AppName to send SetIP through this class.
            // LocalEndPoint records the listener endpoint that received the reply.
            var discoveredInstance = new DiscoveryInstance
            {
                SerialNumber = serialNumber,
                Dhcp = message.IsDhcp != 0,
                Address = (new IPAddress(addr)).ToString(),
                Mask = (new IPAddress(mask)).ToString(),
                Gateway = (new IPAddress(gw)).ToString(),
                AppId = "classic-" + serialNumber,
                AppName = "Gocator Classic",
                LocalEndPoint = localEndPoint
            };

            Logger.Debug("GetIP message for instance " + discoveredInstance);
            // TryAdd returns false if another thread stored the same serial after the check above.
            // In that case the earlier entry stays.
            _instances.TryAdd(serialNumber, discoveredInstance);

            // GetInfo is sent once the instance is added, so a fast GetInfo reply finds the entry.
            var getInfo = CreateGetInfoMessage(message.Serial);

            try
            {
                SendMessage(getInfo);
            }
            catch
            {
                Logger.Error("Failed to send GetIP message.");
            }
        }

        /// <summary>
        /// Reads the reply field by field with a little-endian BinaryReader and skips the fields it
        /// doesn't use. A read past the end throws EndOfStreamException to the caller. The serial
        /// must already have an entry from a GetIP reply, because the _instances indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        public void ParseGetInfoReply(byte[] bytes)
        {
            var properties = new List<GoDiscoveryProperty>();
            using (var stream = new MemoryStream(bytes))
                using (var reader = new BinaryReader(stream))
                {
                    var messageLength = reader.ReadInt64();
                    // This only checks the declared length against the buffer. The reads
                    // themselves are limited by the real buffer, not by this value.
                    if (messageLength > bytes.Length || messageLength <= 0)
                    {
                        Logger.Warn("Parsing GetInfo reply failed due to incorrect message size.");
                        return;
                    }

                    var messageId = reader.ReadInt64();
                    var infoStatus = reader.ReadInt64();
                    var signature = reader.ReadInt64();

                    if (messageId != ClassicDiscoveryReplyGetInfo || signature != ClassicBroadcastSignature
                                                                  || infoStatus != ClassicDiscoveryOkStatus)
                    {
                        Logger.Warn("Parsing GetInfo reply failed due to invalid header params.");
                        return;
                    }

                    // version
                    reader.ReadUInt16();

                    var serialNumber = reader.ReadUInt32();
                    // Fields are written into a copy, so other threads never see the stored entry
                    // half-updated while the reply is read.
                    var instanceCopy = new DiscoveryInstance(_instances[serialNumber.ToString()]);

                    var version = reader.ReadUInt32();
                    // The top byte is the major number and the low byte the last part. For
                    // example, 0x05030210 becomes 5.3.2.16.
                    var instanceVersion = new Version((int)(version >> 24), (int)((version >> 16) & (0xFF)), (int)((version >> 8) & (0xFF)), (int)(version & (0xFF)));

                    // capabilities
                    reader.ReadUInt64();

                    instanceCopy.Dhcp = reader.ReadByte() != 0;
                    var familyType = reader.ReadByte();
                    var address = reader.ReadBytes(16);
                    // Only family 4 replaces the address, using the first 4 of the 16 bytes. For
                    // any other family the address from the GetIP reply stays.
                    if (familyType == 4)
                    {
                        instanceCopy.Address = new IPAddress(address.Take(4).ToArray()).ToString();
                    }

                    // mask
                    reader.ReadUInt32();
                    // gateway family and address
                    reader.ReadByte();
                    reader.ReadBytes(16);

                    instanceCopy.ControlPort = reader.ReadUInt16();
                    // startup mode
                    reader.ReadUInt16();
                    // reserved
                    reader.ReadUInt16();
                    instanceCopy.GdpPort = reader.ReadUInt16();
                    instanceCopy.WebPort = reader.ReadUInt16();

                    instanceCopy.AppVersion = instanceVersion.ToString();
                    instanceCopy.HMIStatus = -1;

                    // Each property is stored as a name length byte, the name characters, a value
                    // length byte and the value characters. ReadChars counts characters in the
                    // reader's default UTF-8 encoding.
                    var propertiesCount = reader.ReadByte();
                    for (var i = 0; i < propertiesCount; ++i)
                    {
                        var property = new GoDiscoveryProperty();
                        var nameLength = reader.ReadByte();
                        property.name = reader.ReadChars(nameLength);
                        var valueLength = reader.ReadByte();
                        property.value = reader.ReadChars(valueLength);
                        properties.Add(property);
                    }

                    var model = properties.FirstOrDefault(p => new string(p.name) == "Model");
                    if (model.name != null)
                    {
                        instanceCopy.DeviceModel = new string(model.value);
                    }

                    // IsRemote changes only when OpMode parses as an integer. A value of 3
                    // (Accelerator) sets it to true, and any other number sets it to false.
                    if (int.TryParse(new string(properties.FirstOrDefault(p => new string(p.name) == "OpMode").value),
                                     out var opMode))
                    {
                        instanceCopy.IsRemote = (opMode == Accelerator);
                    }

                    Logger.Debug("GetInfo message for instance " + instanceCopy);

                    // On update, the stored object is kept and Copy is called on it with the
                    // parsed copy, so objects already returned by Instances() remain the
                    // dictionary's entries. The add path runs only if the entry was removed in the
                    // meantime, for example by Broadcast clearing the dictionary.
                    _instances.AddOrUpdate(
                        serialNumber.ToString(),
                        instanceCopy,
                        (key, existing) =>
                        {
                            existing.Copy(instanceCopy);
                            return existing;
                        });
                }
        }

        /// <summary>
        /// Builds a fixed-size SetIP command from the instance and broadcasts it on every
        /// interface. The command names its target only by serial. If SerialNumber is not numeric,
        /// long.Parse throws before anything is sent.
        /// </summary>
        public void SetIP(DiscoveryInstance instance)
        {
            var setIp = new ClassicBroadcastSetIpCommand
            {
                length = Marshal.SizeOf(typeof(ClassicBroadcastSetIpCommand)),
                messageId = ClassicDiscoveryCommandGetSetIP,
                signature = ClassicBroadcastSignature,
                serial = long.Parse(instance.SerialNumber),
                isDhcp = instance.Dhcp ? 1 : 0,
                reserved0 = new byte[4],
                address = new byte[4],
                reserved1 = new byte[4],
                mask = new byte[4],
                reserved2 = new byte[4],
                gateway = new byte[4],
                reserved3 = new byte[4],
                reserved4 = new byte[4]
            };

            // With DHCP on, the address, mask and gateway stay all zero. Otherwise each is parsed
            // as an IPv4 string and copied in network byte order, and a string that can't be
            // parsed throws out of SetIP.
            if (!instance.Dhcp)
            {
                Array.Copy(IPAddress.Parse(instance.Address).GetAddressBytes(), setIp.address, 4);
                Array.Copy(IPAddress.Parse(instance.Mask).GetAddressBytes(), setIp.mask, 4);
                Array.Copy(IPAddress.Parse(instance.Gateway).GetAddressBytes(), setIp.gateway, 4);
            }

            var setIpData = GoStructUtils.ToByteArray(setIp);
            try
            {
                SendMessage(setIpData);
            }
            catch
            {
                Logger.Error("Failed to send SetIP message.");
            }
        }

        #endregion

        #region Private

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ConcurrentDictionary<string, DiscoveryInstance> _instances = new ConcurrentDictionary<string, DiscoveryInstance>();

        #region Private methods

        /// <summary>
        /// Sends the same datagram once for each IPv4 unicast address on every interface that is
        /// Up. Each send uses a sender bound to that address, so the broadcast leaves through every
        /// attached network. The destination is read from Defines.DiscoveryBroadcastAddress on each
        /// call.
        /// </summary>
        private void SendMessage(byte[] data)
        {
            var endPoint = new IPEndPoint(Defines.DiscoveryBroadcastAddress, ClassicDiscoveryPort);

            try
            {
                var interfaces = from a in NetworkInterface.GetAllNetworkInterfaces()
                    where a.OperationalStatus == OperationalStatus.Up
                    from b in a.GetIPProperties().UnicastAddresses
                    where b.Address.AddressFamily == AddressFamily.InterNetwork
                    select b;

                foreach (var unicastIpAddressInformation in interfaces)
                {
                    try
                    {
                        // Open a sender - this can fail if there is no network adapter on the network interface, which results in an exception
                        using (var sender =
                            ConstructSender(unicastIpAddressInformation.Address))
                        {
                            Logger.Debug($"Sending data of length {data.Length} to {unicastIpAddressInformation.Address}.");
                            sender?.Send(data, data.Length, endPoint);
                        }
                    }
                    catch
                    {
                        // A failure to bind or send on one address is logged at debug level, and
                        // the loop continues with the next address.
                        Logger.Debug($"Failed to construct sender. IP address: {unicastIpAddressInformation.Address}");
                    }
                }
            }
            catch (Exception e)
            {
                // Only failures while listing the interfaces reach this point, and callers catch
                // the wrapped exception and log it.
                throw new Exception("Failed to send broadcast message.", e);
            }
        }

        /// <summary>
        /// Binding to the interface address and the discovery port fixes both the outgoing
        /// interface and the source port. ReuseAddress lets these sockets share port 3220 with the
        /// receiver. The caller disposes the client.
        /// </summary>
        private UdpClient ConstructSender(IPAddress address)
        {
            UdpClient client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true, ExclusiveAddressUse = false };
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(address, ClassicDiscoveryPort));
                return client;
            }
            catch (Exception exception)
            {
                // bind failed
                client?.Dispose();
                throw new Exception("Failed to construct sender.", exception);
            }
        }

        /// <summary>
        /// The Length field is the marshalled size of the command struct, and Serial 0 leaves the
        /// command without a target serial.
        /// </summary>
        private byte[] CreateGetIpMessage()
        {
            var getIp = new ClassicDiscoveryGetIPCommand
            {
                Length = Marshal.SizeOf(typeof(ClassicDiscoveryGetIPCommand)),
                MessageId = ClassicDiscoveryCommandGetIP,
                Signature = ClassicBroadcastSignature,
                Serial = 0
            };

            return GoStructUtils.ToByteArray(getIp);
        }

        /// <summary>
        /// The GetInfo command carries the serial of the sensor being asked, but it is still
        /// broadcast on every interface.
        /// </summary>
        private byte[] CreateGetInfoMessage(long serialNumber)
        {
            var getInfo = new ClassicDiscoveryGetInfoHeader
            {
                Length = Marshal.SizeOf(typeof(ClassicDiscoveryGetInfoHeader)),
                MessageId = ClassicDiscoveryCommandGetInfo,
                Signature = ClassicBroadcastSignature,
                Serial = serialNumber
            };

            return GoStructUtils.ToByteArray(getInfo);
        }

        #endregion

        #endregion
    }
}
