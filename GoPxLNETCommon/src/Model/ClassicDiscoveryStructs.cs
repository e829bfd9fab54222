/*
 * Fixed, padding-free layouts for classic discovery messages, meant for the interop marshaller.
 * Fields sit in declaration order with no gaps, so the get-IP reply spans 80 bytes (six 8-byte
 * longs, then eight 4-byte arrays) and the info header spans 32 bytes (four 8-byte longs).
 */
using System.Runtime.InteropServices;

namespace GoPxLNETCommon.Model;
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ClassicDiscoveryGetIPReply {
  public long Length;
  public long MessageId;
  public long Status;
  public long Signature;
  public long Serial;
  public long IsDhcp;
  /// <summary>
  /// The marshaller reads or writes exactly four inline bytes for each ByValArray field.
  /// </summary>
  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Reserved0;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Address;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Reserved1;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Mask;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Reserved2;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Gateway;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Reserved3;

  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
  public byte[] Reserved4;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ClassicDiscoveryGetInfoHeader {
  public long Length;
  public long MessageId;
  public long Signature;
  public long Serial;
}
