/*
 * Feeds hand-built reply packets straight into the two discovery protocol parsers, without
 * sockets, and checks the instances they keep. Classic discovery needs a GetIP reply first to
 * create an instance, which a later GetInfo reply for the same serial fills in place. Malformed,
 * foreign and unmatched replies are dropped. The other protocol takes a 32-byte header followed by
 * a NUL-terminated JSON body.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GoPxLNETCommon.Model;
using Xunit;

namespace Tests.Common
{
    public class DiscoveryParsingTests
    {
        /// <summary>
        /// The local endpoint handed to the parsers as the receiving side; no socket is opened on
        /// it.
        /// </summary>
        private static readonly IPEndPoint Local = new IPEndPoint(IPAddress.Loopback, 3220);

        /// <summary>
        /// Serializes an 80-byte GetIP reply. The signature can be overridden to build a reply the
        /// parser must reject.
        /// </summary>
        private static byte[] GetIpReply(long serial, long signature = ClassicDiscoveryProtocol.ClassicBroadcastSignature) =>
            GoStructUtils.ToByteArray(new ClassicDiscoveryGetIPReply
            {
                Length = 80, MessageId = ClassicDiscoveryProtocol.ClassicDiscoveryReplyGetIP,
                Status = 1, Signature = signature, Serial = serial, IsDhcp = 0,
                Reserved0 = new byte[4], Address = new byte[] { 127, 0, 0, 9 }, Reserved1 = new byte[4],
                Mask = new byte[] { 255, 0, 0, 0 }, Reserved2 = new byte[4], Gateway = new byte[] { 127, 0, 0, 1 },
                Reserved3 = new byte[4], Reserved4 = new byte[4]
            });

        private static byte[] GetInfoReply(uint serial, params (string Name, string Value)[] properties)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Length placeholder, patched once the total size is known.
            w.Write(0L);
            w.Write(ClassicDiscoveryProtocol.ClassicDiscoveryReplyGetInfo);
            w.Write(1L);
            w.Write(ClassicDiscoveryProtocol.ClassicBroadcastSignature);
            w.Write((ushort)0);
            w.Write(serial);
            w.Write(0x06020A01u);
            w.Write(0UL);
            w.Write((byte)1);
            w.Write((byte)4);
            w.Write(new byte[] { 127, 0, 0, 7 }.Concat(new byte[12]).ToArray());
            w.Write(0u);
            w.Write((byte)4);
            w.Write(new byte[16]);
            foreach (var port in new ushort[] { 3190, 0, 0, 3196, 8080 })
                w.Write(port);
            // The count and each length are single bytes, so each is limited to 255.
            w.Write((byte)properties.Length);
            foreach (var (name, value) in properties)
            {
                w.Write((byte)name.Length);
                w.Write(Encoding.ASCII.GetBytes(name));
                w.Write((byte)value.Length);
                w.Write(Encoding.ASCII.GetBytes(value));
            }
            var bytes = stream.ToArray();
            // Writes the total byte count over the placeholder at offset 0.
            System.BitConverter.GetBytes((long)bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// GetIP creates an instance with AppId "classic-" plus the serial and the reply's address,
        /// mask and gateway. GetInfo then updates that same object, OpMode 3 marks it remote, and
        /// the classic instance reports HMIStatus -1.
        /// </summary>
        [Fact]
        public void ClassicGetIpThenGetInfoBuildTheInstance()
        {
            var protocol = new ClassicDiscoveryProtocol();
            protocol.ParseGetIPReply(GetIpReply(91001), Local);
            var found = protocol.Instances().Single();
            Assert.Equal(("91001", "classic-91001", "127.0.0.9", "255.0.0.0", "127.0.0.1", false),
                (found.SerialNumber, found.AppId, found.Address, found.Mask, found.Gateway, found.Dhcp));
            Assert.True(found.IsClassic);

            protocol.ParseGetInfoReply(GetInfoReply(91001, ("Model", "2520"), ("OpMode", "3")));
            var info = protocol.Instances().Single();
            Assert.Same(found, info);
            Assert.Equal(("127.0.0.7", true, 3190, 3196, 8080, "6.2.10.1", "2520", true, -1),
                (info.Address, info.Dhcp, info.ControlPort, info.GdpPort, info.WebPort, info.AppVersion,
                 info.DeviceModel, info.IsRemote, info.HMIStatus));
        }

        [Fact]
        public void ClassicRepliesThatDoNotMatchAreDropped()
        {
            var protocol = new ClassicDiscoveryProtocol();
            // A wrong signature and a reply one byte short of 80 are both dropped.
            protocol.ParseGetIPReply(GetIpReply(91002, signature: 42), Local);
            protocol.ParseGetIPReply(GetIpReply(91002).Take(79).ToArray(), Local);
            Assert.Empty(protocol.Instances());

            // Two identical GetIP replies still yield one instance.
            protocol.ParseGetIPReply(GetIpReply(91002), Local);
            protocol.ParseGetIPReply(GetIpReply(91002), Local);
            // A GetInfo reply for a serial that gave no GetIP reply throws; the listener catches it.
            Assert.ThrowsAny<System.Exception>(() => protocol.ParseGetInfoReply(GetInfoReply(12345)));
            // OpMode 1 is not remote, and with no Model property DeviceModel stays null.
            protocol.ParseGetInfoReply(GetInfoReply(91002, ("OpMode", "1")));
            var instance = protocol.Instances().Single();
            Assert.False(instance.IsRemote);
            Assert.Null(instance.DeviceModel);
        }

        /// <summary>
        /// Builds the header from four 64-bit values in machine byte order: the total length (32 +
        /// body), the message id, the signature and the status. The UTF-8 body follows with a
        /// trailing NUL.
        /// </summary>
        private static byte[] Announce(ulong signature, ulong status, string json)
        {
            var body = Encoding.UTF8.GetBytes(json + "\0");
            return new[] { (ulong)(32 + body.Length), GoPxLDiscoveryProtocol.GoPxLDiscoveryMessageAnnounce, signature, status }
                .SelectMany(System.BitConverter.GetBytes).Concat(body).ToArray();
        }

        [Fact]
        public void GoPxLAnnounceIsParsedAndForeignRepliesIgnored()
        {
            var protocol = new GoPxLDiscoveryProtocol();
            var remote = new IPEndPoint(IPAddress.Loopback, 3320);
            const string json = "{\"AppName\":\"Line A\",\"AppId\":\"emu-1234\",\"AppVersion\":\"1.4.2\",\"Address\":\"127.0.0.1\"," +
                                "\"WebPort\":8100,\"ControlPort\":3600,\"GdpPort\":3601,\"SerialNumber\":\"4711\",\"HMIStatus\":0}";
            protocol.ParseReply(Announce(GoPxLDiscoveryProtocol.GoPxLBroadcastSignature, 1, json), Local, remote);
            protocol.ParseReply(Announce(7, 1, json), Local, remote);
            protocol.ParseReply(new byte[33], Local, remote);
            protocol.ParseReply(Announce(GoPxLDiscoveryProtocol.GoPxLBroadcastSignature, 0, json), Local, remote);

            Assert.Equal(2, protocol.Instances().Count);
            var ok = protocol.Instances()[0];
            Assert.Equal(("Line A", "emu-1234", 8100, 3600, 3601, "4711", 1, true, "localhost"),
                (ok.AppName, ok.AppId, ok.WebPort, ok.ControlPort, ok.GdpPort, ok.SerialNumber, ok.MsgStatus, ok.IsEmulated, ok.DisplayAddress));
            Assert.True(protocol.Instances()[1].HasError());
            Assert.Same(ok, protocol.Instance("127.0.0.1", 8100));
        }
    }
}
