/*
 * Converts a struct to the bytes the marshaller lays out for it, and back, by copying through a
 * block of unmanaged memory sized by Marshal.SizeOf. Field order and padding therefore follow T's
 * marshalling layout.
 */
using System;
using System.Runtime.InteropServices;

namespace GoPxLNETCommon.Model
{
    /// <summary>
    /// Converts the packed message structs to and from their exact wire bytes.
    /// </summary>
    internal static class GoStructUtils
    {
        public static byte[] ToByteArray<T>(T value) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the newly allocated block holds no earlier structure
                // to release.
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                // Runs even when marshalling throws, so the unmanaged block is always freed.
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        public static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            // Only the first size bytes are read and any extra bytes are ignored. For example, a
            // 20-byte array given for a 16-byte struct uses bytes 0 to 15.
            if (bytes.Length < size)
                throw new ArgumentException($"{bytes.Length} bytes are too few for {typeof(T).Name} ({size} bytes).");
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
