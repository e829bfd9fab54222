// Stand-in for the vision host's imaging library: buffers are ids whose data is kept as put
// (MbufPut, MbufPut2d), containers with range/intensity components, 3D calibration and chunk data.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Matrox.DesignAssistant.Core;
using Matrox.DesignAssistant.Core.CommonTypes.Image;
using Matrox.DesignAssistant.Core.CommonTypes.Utilities;
using Matrox.MatroxImagingLibrary;

namespace Matrox.DesignAssistant.Core.CommonTypes.Image
{
    public enum ImageTypeConstants { Monochrome, Grayscale }
}

namespace Matrox.DesignAssistant.Core.CommonTypes.Utilities
{
    /// <summary>An image buffer; a 3-band image has one child buffer per band.</summary>
    public class MILImage
    {
        public MILImage(int sizeBand, int sizeX, int sizeY)
        {
            ID = MIL.NewId();
            SizeBand = sizeBand;
            SizeX = sizeX;
            SizeY = sizeY;
            if (sizeBand == 3) Bands = new MILBands { Red = new MILImage(1, sizeX, sizeY), Green = new MILImage(1, sizeX, sizeY), Blue = new MILImage(1, sizeX, sizeY) };
        }

        public long ID { get; }
        public int SizeBand { get; }
        public int SizeX { get; }
        public int SizeY { get; }
        public MILBands Bands { get; }
        /// <summary>Offset X, Y, Z and scale X, Y, Z, as last set.</summary>
        public double[] Calibration { get; internal set; }

        /// <summary>Fills the (16-bit) buffer with a value.</summary>
        public void Clear(double value)
        {
            var data = new short[SizeY * SizeX];
            for (int i = 0; i < data.Length; i++) data[i] = (short)value;
            MIL.MbufPut(ID, data);
        }

        internal void Free()
        {
            MIL.MbufFree(ID);
            if (Bands != null) { Bands.Red.Free(); Bands.Green.Free(); Bands.Blue.Free(); }
        }
    }

    public class MILBands
    {
        public MILImage Red { get; set; }
        public MILImage Green { get; set; }
        public MILImage Blue { get; set; }
    }
}

namespace Matrox.DesignAssistant.Core.CommonTypes
{
    /// <summary>A 3D container holding a range and an intensity component.</summary>
    public class MILContainer : IDisposable
    {
        public const long DefaultAttributes = 0;

        public long ID { get; private set; }
        public bool IsAllocated => ID != 0;
        public MILImage Range { get; private set; }
        public MILImage Intensity { get; private set; }

        public void Allocate(IMILSystem system, long attributes) => ID = MIL.NewId();

        /// <summary>
        /// The component is the info's type; without info a grayscale image is the intensity and
        /// any other the range. An existing component of that type is replaced.
        /// </summary>
        public void AllocComponent(ComponentInfo info, int sizeBand, int sizeX, int sizeY, ImageTypeConstants type, long attributes, bool replace)
        {
            var component = info?.ComponentType ?? (type == ImageTypeConstants.Grayscale ? ComponentTypeConstants.IntensityImage : ComponentTypeConstants.Range);
            FreeComponent(component);
            var image = new MILImage(sizeBand, sizeX, sizeY);
            if (component == ComponentTypeConstants.Range) Range = image; else Intensity = image;
        }

        public void FreeComponent(ComponentTypeConstants component)
        {
            if (component == ComponentTypeConstants.Range) { Range?.Free(); Range = null; }
            else { Intensity?.Free(); Intensity = null; }
        }

        public void Set3DCalibration(long imageId, double offsetX, double offsetY, double offsetZ, double scaleX, double scaleY, double scaleZ)
        {
            var image = Range?.ID == imageId ? Range : Intensity?.ID == imageId ? Intensity : throw new ArgumentException("Not a component of this container.");
            image.Calibration = new[] { offsetX, offsetY, offsetZ, scaleX, scaleY, scaleZ };
        }

        public void Dispose()
        {
            FreeComponent(ComponentTypeConstants.Range);
            FreeComponent(ComponentTypeConstants.IntensityImage);
            MIL.MbufFree(ID);
            ID = 0;
        }
    }
}

namespace Matrox.MatroxImagingLibrary
{
    public static class MIL
    {
        // Chunk control as the GoPxL data handler writes it in numbers: control type 2147483648
        // (chunk data, 64-bit values being the default type), item 6772 (the time stamp).
        public const long M_GC_CHUNKDATA_ID = 2147483648L;
        public const long M_TYPE_INT64 = 0L;
        public const long M_TIMESTAMP = 6772L;

        private static readonly ConcurrentDictionary<long, Array> Data = new ConcurrentDictionary<long, Array>();
        private static readonly ConcurrentDictionary<Tuple<long, long, long>, long> Chunks = new ConcurrentDictionary<Tuple<long, long, long>, long>();
        private static long _lastId;

        internal static long NewId() => Interlocked.Increment(ref _lastId);

        public static void MbufPut(long bufferId, Array data) => Data[bufferId] = (Array)data.Clone();

        /// <summary>Whole-buffer puts only (offset 0, 0), as the callers make.</summary>
        public static void MbufPut2d(long bufferId, long offsetX, long offsetY, long sizeX, long sizeY, Array data) => Data[bufferId] = (Array)data.Clone();

        /// <summary>Copies the buffer's data into an array of the same element type and size.</summary>
        public static void MbufGet(long bufferId, Array destination) => Buffer.BlockCopy(Data[bufferId], 0, destination, 0, Buffer.ByteLength(destination));

        public static void MbufControlContainer(long containerId, long controlType, long item, long value) => Chunks[Tuple.Create(containerId, controlType, item)] = value;

        public static void MbufInquireContainer(long containerId, long inquireType, long item, ref long value)
        {
            if (Chunks.TryGetValue(Tuple.Create(containerId, inquireType, item), out var stored)) value = stored;
        }

        internal static void MbufFree(long bufferId)
        {
            Data.TryRemove(bufferId, out _);
            foreach (var key in Chunks.Keys) if (key.Item1 == bufferId) Chunks.TryRemove(key, out _);
        }
    }
}
