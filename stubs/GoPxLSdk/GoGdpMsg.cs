// Stand-in for the device SDK's data messages: stamp, uniform surface/profile and point clouds,
// built from a data set's JSON message objects (see GoGdpClient for the framing).
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GoPxLSdk
{
    public enum MessageType { Stamp, SurfaceRasterUniform, SurfacePointCloud, ProfileRasterUniform, ProfilePointCloud }

    public struct GoPoint3d64f { public double X, Y, Z; }

    public struct GoPoint3d16s { public short X, Y, Z; }

    public struct GoPoint16s { public short X, Y; }
}

namespace GoPxLSdk.GoGdpMsg
{
    public abstract class GoGdpMsg
    {
        public MessageType Type { get; protected set; }

        /// <summary>{"type": name, ...fields}: offset/resolution as {x,y,z}, ranges and intensities as nested arrays.</summary>
        internal static GoGdpMsg Parse(JObject m)
        {
            var type = m.Value<string>("type");
            var ranges = m["ranges"];
            var intensities = m["intensities"];
            switch (type)
            {
                case nameof(MessageType.Stamp):
                    return new GoGdpStamp { Timestamp = m.Value<ulong>("timestamp"), Encoder = m.Value<long>("encoder") };
                case nameof(MessageType.SurfaceRasterUniform):
                    var surface = ranges.ToObject<short[,]>();
                    return new GoGdpSurfaceUniform { Offset = Point(m["offset"]), Resolution = Point(m["resolution"]), Ranges = surface,
                        Length = (uint)surface.GetLength(0), Width = (uint)surface.GetLength(1), Intensities = intensities?.ToObject<byte[,]>() };
                case nameof(MessageType.ProfileRasterUniform):
                    var profile = ranges.ToObject<short[]>();
                    return new GoGdpProfileUniform { Offset = Point(m["offset"]), Resolution = Point(m["resolution"]), Ranges = profile,
                        Width = (uint)profile.Length, Intensities = intensities?.Select(i => (byte)i).ToArray() };
                case nameof(MessageType.SurfacePointCloud):
                    var xyz = ranges.ToObject<short[,,]>();
                    var points = new GoPoint3d16s[xyz.GetLength(0), xyz.GetLength(1)];
                    for (int l = 0; l < xyz.GetLength(0); l++)
                        for (int w = 0; w < xyz.GetLength(1); w++)
                            points[l, w] = new GoPoint3d16s { X = xyz[l, w, 0], Y = xyz[l, w, 1], Z = xyz[l, w, 2] };
                    return new GoGdpSurfacePointCloud { Offset = Point(m["offset"]), Resolution = Point(m["resolution"]), Ranges = points,
                        Length = (uint)points.GetLength(0), Width = (uint)points.GetLength(1), Intensities = intensities?.ToObject<byte[,]>() };
                case nameof(MessageType.ProfilePointCloud):
                    var xz = ranges.Select(p => new GoPoint16s { X = (short)p[0], Y = (short)p[1] }).ToArray();
                    return new GoGdpProfilePointCloud { Offset = Point(m["offset"]), Resolution = Point(m["resolution"]), Ranges = xz,
                        Width = (uint)xz.Length, Intensities = intensities?.Select(i => (byte)i).ToArray() };
                default:
                    throw new System.FormatException("Unknown data message type " + type);
            }
        }

        private static GoPoint3d64f Point(JToken p) => new GoPoint3d64f { X = p.Value<double?>("x") ?? 0, Y = p.Value<double?>("y") ?? 0, Z = p.Value<double?>("z") ?? 0 };
    }

    public class GoGdpStamp : GoGdpMsg
    {
        public GoGdpStamp() => Type = MessageType.Stamp;
        public ulong Timestamp { get; set; }
        public long Encoder { get; set; }
    }

    public abstract class GoGdpSurfaceBase : GoGdpMsg
    {
        public GoPoint3d64f Offset { get; set; }
        public GoPoint3d64f Resolution { get; set; }
        public uint Width { get; set; }
        public uint Length { get; set; }
    }

    public abstract class GoGdpProfileBase : GoGdpMsg
    {
        public GoPoint3d64f Offset { get; set; }
        public GoPoint3d64f Resolution { get; set; }
        public uint Width { get; set; }
    }

    public class GoGdpSurfaceUniform : GoGdpSurfaceBase
    {
        public GoGdpSurfaceUniform() => Type = MessageType.SurfaceRasterUniform;
        public short[,] Ranges { get; set; }
        public byte[,] Intensities { get; set; }
    }

    public class GoGdpSurfacePointCloud : GoGdpSurfaceBase
    {
        public GoGdpSurfacePointCloud() => Type = MessageType.SurfacePointCloud;
        public GoPoint3d16s[,] Ranges { get; set; }
        public byte[,] Intensities { get; set; }
    }

    public class GoGdpProfileUniform : GoGdpProfileBase
    {
        public GoGdpProfileUniform() => Type = MessageType.ProfileRasterUniform;
        public short[] Ranges { get; set; }
        public byte[] Intensities { get; set; }
    }

    public class GoGdpProfilePointCloud : GoGdpProfileBase
    {
        public GoGdpProfilePointCloud() => Type = MessageType.ProfilePointCloud;
        public GoPoint16s[] Ranges { get; set; }
        public byte[] Intensities { get; set; }
    }
}
