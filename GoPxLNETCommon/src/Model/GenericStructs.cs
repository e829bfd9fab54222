/*
 * Packed, sequential layouts for four broadcast messages (get info reply, get IP command, set IP
 * command and reply), each address held in a fixed four-byte array, plus a support manifest that
 * XmlSerializer writes to the file path given at construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using NLog;

namespace GoPxLNETCommon.Model
{
	// swap on little endian
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ClassicBroadcastGetInfoReply
	{
		/// <summary>
		/// Pack = 1 keeps fields back to back with no padding, so the two-byte Attr_size sits
		/// directly before Serial; changing any field's type or order shifts every later offset.
		/// </summary>
		public long Length;
		public long MessageId;
		public long Status;
		public long Signature;
		public ushort Attr_size;
		public long Serial;
		public uint Version;
		public long Uptime;
		public byte IsDhcp;
		public byte AddressVersion;
		/// <summary>
		/// SizeConst = 4 marshals the array inline as exactly four bytes, the size of one IPv4
		/// address.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public Byte[] Address;
		public uint Prefix;
		public byte GatewayVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public Byte[] Gateway;
		public uint ControlPort;
		public uint UpgradePort;
		public uint HealthPort;
		public uint DataPort;
		public uint WebPort;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ClassicDiscoveryGetIPCommand
	{
		public long Length;
		public long MessageId;
		public long Signature;
		public long Serial;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ClassicBroadcastSetIpCommand
	{
		public long length;
		public long messageId;
		public long signature;
		public long serial;
		/// <summary>
		/// isDhcp is a long here, while the get info reply carries it as a single byte.
		/// </summary>
		public long isDhcp;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] reserved0;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] address;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] reserved1;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] mask;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] reserved2;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] gateway;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] reserved3;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] reserved4;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ClassicBroadcastSetIpReply
	{
		public long Length;
		public long MessageId;
		public long Status;
		public long Signature;
		public long Serial;
	}

	/// <summary>
	/// Support manifest serialized with XmlSerializer. The parameterless constructor is needed for
	/// deserialization, and only the public properties are written. _manifestFile is private, so it
	/// is not part of the XML.
	/// </summary>
	public class SupportFile
	{
		/// <summary>
		/// Set only by the two-argument constructor; after parameterless construction it is null,
		/// and the StreamWriter call in SaveToXml throws inside the try and is logged.
		/// </summary>
		private readonly string _manifestFile;
		public int SupportFileVersion { get; set; }

		public string Contents { get; set; }

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public SupportFile()
		{
		}

		public SupportFile(string manifestFile, string contents)
		{
			// Version is fixed at 1 only here; deserialization takes it from the XML instead.
			SupportFileVersion = 1;
			_manifestFile = manifestFile;
			Contents = contents;
		}

		/// <summary>
		/// Write failures are logged and not rethrown, so callers get no sign that saving failed.
		/// </summary>
		public void SaveToXml()
		{
			try
			{
				Logger.Debug($"Saving support manifest file {_manifestFile}.");
				using (var tw = new StreamWriter(_manifestFile))
				{
					// GetType() uses the runtime type, so a subclass's public properties are
					// written too.
					var serializer = new XmlSerializer(GetType());
					serializer.Serialize(tw, this);
					tw.Flush();
				}
			}
			catch (UnauthorizedAccessException uae)
			{
				Logger.Error(uae, $"Access violation when writing support manifest file {_manifestFile}.");
			}
			catch (Exception e)
			{
				Logger.Error(e, $"Failed to write support manifest file {_manifestFile}.");
			}
		}
	}
}
