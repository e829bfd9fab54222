/*
 * Finds classic sensors on the local IPv4 networks and sets their IP settings, using fixed-layout
 * UDP broadcast messages. Broadcast clears the found list and sends a GetIP command out of every
 * IPv4 address of every up interface. Each GetIP reply passed to ParseGetIPReply adds one instance
 * and sends a GetInfo command for that serial. GetInfo replies passed to ParseGetInfoReply fill in
 * version, ports, model and remote mode on that instance. ConstructReceiver gives the caller the
 * socket that gets these replies, and SetIP broadcasts a SetIP command built from an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;

namespace GoPxLNETCommon.Model;

internal class ClassicDiscoveryProto
{
    /// <summary>
    /// Used both as the local bind port of the receiver and of each sender and as the broadcast
    /// destination port; ReuseAddress on all of these sockets lets them share it.
    /// </summary>
    public const ushort ClassicDiscoveryPort = 3220;
    
    /// <summary>
    /// Written into every outgoing header and required unchanged in both reply types before any
    /// other field is used.
    /// </summary>
    public const long ClassicBroadcastSignature = 88254418865484L;
    
	public const long ClassicDiscoveryOkStatus = 1L;
    
	public const long ClassicDiscoveryCommandGetIP = 1L;

	/// <summary>
	/// Each reply ID is its command ID plus 4096: GetIP 1 gives 4097, and GetInfo 5 gives 4101.
	/// </summary>
	public const long ClassicDiscoveryReplyGetIP = 4097L;

	public const long ClassicDiscoveryCommandGetInfo = 5L;

	public const long ClassicDiscoveryReplyGetInfo = 4101L;

	public const long ClassicDiscoveryCommandGetSetIP = 2L;
    
	/// <summary>
	/// An OpMode property equal to this value sets IsRemote to true, and any other integer sets it
	/// to false.
	/// </summary>
	public const int ACCELERATOR = 3;
    
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
	/// <summary>
	/// Filled by ParseGetIPReply, updated in place by ParseGetInfoReply and emptied at the start of
	/// every Broadcast.
	/// </summary>
	private readonly List<DiscoveryInstance> _classicInstances = new List<DiscoveryInstance>();
    
	/// <summary>
	/// Returns the field itself rather than a copy, so the next Broadcast also empties the list a
	/// caller is holding.
	/// </summary>
	public List<DiscoveryInstance> ClassicInstanceList() => _classicInstances;
    
	public DiscoveryInstance? Instance(string serialNumber)
	{
		return _classicInstances.FirstOrDefault((DiscoveryInstance inst) => inst.SerialNumber == serialNumber);
	}
    
	public UdpClient ConstructReceiver()
	{
		UdpClient udpClient = null;
		try
		{
			udpClient = new UdpClient(AddressFamily.InterNetwork)
			{
				EnableBroadcast = true
			};
			// ExclusiveAddressUse off and ReuseAddress on let this socket share the discovery port
			// with the senders, which bind the same port on specific addresses.
			udpClient.Client.ExclusiveAddressUse = false;
			udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
			udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, ClassicDiscoveryPort));
			return udpClient;
		}
		catch (Exception ex)
		{
			udpClient?.Dispose();
			throw new Exception("Failed to construct Classic receiver.", ex);
		}
	}

	/// <summary>
	/// Binds to one local address on the discovery port, so the datagram leaves with that address
	/// and port as its source.
	/// </summary>
	private UdpClient ConstructSender(IPAddress address)
	{
		UdpClient udpClient = null;
		try
		{
			udpClient = new UdpClient(AddressFamily.InterNetwork)
			{
				EnableBroadcast = true,
				ExclusiveAddressUse = false
			};
			udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
			udpClient.Client.Bind(new IPEndPoint(address, ClassicDiscoveryPort));
			return udpClient;
		}
		catch (Exception ex)
		{
			udpClient?.Dispose();
			throw new Exception("Failed to construct sender.", ex);
		}
	}

	private void SendMessage(byte[] data)
	{
		UdpClient udpClient = null;
		IPEndPoint remoteEP = new IPEndPoint(IPAddress.Broadcast, ClassicDiscoveryPort);
		try
		{
			// Walks every IPv4 unicast address of every interface that is up; an interface with
			// several IPv4 addresses gets one send per address.
			foreach (UnicastIPAddressInformation item in from a in NetworkInterface.GetAllNetworkInterfaces()
				where a.OperationalStatus == OperationalStatus.Up
				select a into a
				select a.GetIPProperties().UnicastAddresses into b
				from a in b
				where a.Address.AddressFamily == AddressFamily.InterNetwork
				select a)
			{
				try
				{
					udpClient = ConstructSender(item.Address);
				}
				catch
				{
					Logger.Debug($"Failed to construct sender. IP address: {item.Address}");
					// A failed bind only skips that address, so one bad interface does not stop
					// the broadcast on the others.
					continue;
				}
				Logger.Debug($"Sending data of length {data.Length} to {item.Address}.");
				try
				{
					udpClient?.Send(data, data.Length, remoteEP);
				}
				catch
				{
					Logger.Debug($"Failed to send. IP address: {item.Address}");
				}
				// The sender is disposed after each send, so the next address can bind the
				// discovery port anew.
				udpClient?.Dispose();
				udpClient = null;
			}
		}
		catch (Exception ex)
		{
			// Only errors outside the per-address handling reach here, such as a failure while
			// enumerating interfaces.
			throw new Exception("Failed to broadcast Classic message.", ex);
		}
	}

	public void Broadcast()
	{
		// Clearing before sending means the list holds only replies to the latest broadcast.
		_classicInstances.Clear();
		byte[] data = CreateGetIpMessage();
		try
		{
			SendMessage(data);
		}
		catch
		{
			Logger.Error("Failed to broadcast Classic discovery message.");
		}
	}
    
	private byte[] CreateGetIpMessage()
	{
		return GoStructUtils.ToByteArray(new ClassicDiscoveryGetIPCommand
		{
			Length = Marshal.SizeOf(typeof(ClassicDiscoveryGetIPCommand)),
			MessageId = ClassicDiscoveryCommandGetIP,
			Signature = ClassicBroadcastSignature,
			Serial = 0L
		});
	}

	private byte[] CreateGetInfoMessage(long serialNumber)
	{
		return GoStructUtils.ToByteArray(new ClassicDiscoveryGetInfoHeader
		{
			Length = Marshal.SizeOf(typeof(ClassicDiscoveryGetInfoHeader)),
			MessageId = ClassicDiscoveryCommandGetInfo,
			Signature = ClassicBroadcastSignature,
			Serial = serialNumber
		});
	}
    
	/// <summary>
	/// Validates a GetIP reply, skips serials already listed, builds an instance from the reply's
	/// address fields, asks that device for its info, and then stores the instance.
	/// </summary>
	public void ParseGetIPReply(byte[] bytes, IPEndPoint localEndPoint)
	{
		if (bytes.Length < Marshal.SizeOf(typeof(ClassicDiscoveryGetIPReply)))
		{
			Logger.Debug("Parsing Classic GetIP reply failed due to incorrect message size.");
			return;
		}
		ClassicDiscoveryGetIPReply classicDiscoveryGetIPReply = GoStructUtils.FromByteArray<ClassicDiscoveryGetIPReply>(bytes);
		// The size must match exactly, not just reach the minimum, and the signature, reply ID and
		// status must all match before the reply is used.
		if (classicDiscoveryGetIPReply.Length != Marshal.SizeOf(typeof(ClassicDiscoveryGetIPReply)) || classicDiscoveryGetIPReply.Signature != ClassicBroadcastSignature || classicDiscoveryGetIPReply.MessageId != ClassicDiscoveryReplyGetIP || classicDiscoveryGetIPReply.Status != ClassicDiscoveryOkStatus)
		{
			Logger.Debug("Parsing Classic GetIP reply failed due to invalid header params.");
			return;
		}
		string serial = classicDiscoveryGetIPReply.Serial.ToString();
		if (Instance(serial) != null)
		{
			Logger.Debug("Instance already discovered. Parsing stopped.");
			return;
		}
		string address = new IPAddress(BitConverter.ToUInt32(classicDiscoveryGetIPReply.Address, 0)).ToString();
		uint mask = BitConverter.ToUInt32(classicDiscoveryGetIPReply.Mask, 0);
		uint gateway = BitConverter.ToUInt32(classicDiscoveryGetIPReply.Gateway, 0);
		DiscoveryInstance discoveredInstance = new DiscoveryInstance
		{
			SerialNumber = serial,
			Dhcp = (classicDiscoveryGetIPReply.IsDhcp != 0),
			Address = address,
			Mask = new IPAddress(mask).ToString(),
			Gateway = new IPAddress(gateway).ToString(),
			AppId = "classic-" + serial,
			AppName = "Gocator Classic",
			LocalEndPoint = localEndPoint
		};
		byte[] getInfoMessage = CreateGetInfoMessage(classicDiscoveryGetIPReply.Serial);
		try
		{
			SendMessage(getInfoMessage);
		}
		catch
		{
			Logger.Error("Failed to send Classic GetInfo message.");
		}
		// The instance is added only after GetInfo is sent; ParseGetInfoReply looks it up by
		// serial, so a GetInfo reply parsed before this Add is dropped as unknown.
		_classicInstances.Add(discoveredInstance);
	}

	/// <summary>
	/// Reads a GetInfo reply field by field in a fixed order, with skipped reads that keep the
	/// offsets aligned; a buffer too short for any read throws EndOfStreamException to the caller.
	/// </summary>
	public void ParseGetInfoReply(byte[] bytes)
	{
		List<GoDiscoveryProperty> properties = new List<GoDiscoveryProperty>();
		using MemoryStream input = new MemoryStream(bytes);
		using BinaryReader binaryReader = new BinaryReader(input);
		long messageLength = binaryReader.ReadInt64();
		// The first field must be a positive length no larger than the bytes received.
		if (messageLength > bytes.Length || messageLength <= 0)
		{
			Logger.Debug("Parsing Classic GetInfo reply failed due to incorrect message size.");
			return;
		}
		long messageId = binaryReader.ReadInt64();
		long infoStatus = binaryReader.ReadInt64();
		long signature = binaryReader.ReadInt64();
		if (messageId != ClassicDiscoveryReplyGetInfo || signature != ClassicBroadcastSignature || infoStatus != ClassicDiscoveryOkStatus)
		{
			Logger.Debug("Parsing Classic GetInfo reply failed due to invalid header params.");
			return;
		}
		binaryReader.ReadUInt16();
		// The serial is read as a uint and matched as a decimal string against the serials stored
		// from GetIP replies.
		uint serialNumber = binaryReader.ReadUInt32();
		DiscoveryInstance discoveryInstance = Instance(serialNumber.ToString());
		if (discoveryInstance == null)
		{
			Logger.Debug("Parsing Classic GetInfo reply. Unknown instance.");
			return;
		}
		uint packedVersion = binaryReader.ReadUInt32();
		// The version is packed one byte per part, high byte first; for example 0x05020A03 gives
		// 5.2.10.3.
		Version version = new Version((int)(packedVersion >> 24), (int)((packedVersion >> 16) & 0xFF), (int)((packedVersion >> 8) & 0xFF), (int)(packedVersion & 0xFF));
		binaryReader.ReadUInt64();
		discoveryInstance.Dhcp = binaryReader.ReadByte() != 0;
		byte familyType = binaryReader.ReadByte();
		byte[] address = binaryReader.ReadBytes(16);
		// Only family type 4 replaces the address, taking the first 4 of the 16 bytes; any other
		// type leaves the GetIP address in place.
		if (familyType == 4)
		{
			discoveryInstance.Address = new IPAddress(address.Take(4).ToArray()).ToString();
		}
		binaryReader.ReadUInt32();
		binaryReader.ReadByte();
		binaryReader.ReadBytes(16);
		discoveryInstance.ControlPort = binaryReader.ReadUInt16();
		binaryReader.ReadUInt16();
		binaryReader.ReadUInt16();
		discoveryInstance.GdpPort = binaryReader.ReadUInt16();
		discoveryInstance.WebPort = binaryReader.ReadUInt16();
		discoveryInstance.AppVersion = version.ToString();
		// Minus one marks that this reply carries no HMI status.
		discoveryInstance.HMIStatus = -1;
		// Each property is a length byte followed by that many chars for the name, then the same
		// for the value.
		byte propertiesCount = binaryReader.ReadByte();
		for (int i = 0; i < propertiesCount; i++)
		{
			GoDiscoveryProperty property = default(GoDiscoveryProperty);
			byte nameLength = binaryReader.ReadByte();
			property.name = binaryReader.ReadChars(nameLength);
			byte valueLength = binaryReader.ReadByte();
			property.value = binaryReader.ReadChars(valueLength);
			properties.Add(property);
		}
		GoDiscoveryProperty model = properties.FirstOrDefault((GoDiscoveryProperty p) => new string(p.name) == "Model");
		// FirstOrDefault on this struct list gives a default entry with a null name when no Model
		// property exists, which this check detects.
		if (model.name != null)
		{
			discoveryInstance.DeviceModel = new string(model.value);
		}
		// A missing OpMode gives a default entry whose null value becomes an empty string, so
		// TryParse fails and IsRemote keeps its earlier value.
		if (!int.TryParse(new string(properties.FirstOrDefault((GoDiscoveryProperty p) => new string(p.name) == "OpMode").value), out var opMode))
		{
			return;
		}
		if (opMode == ACCELERATOR)
		{
			discoveryInstance.IsRemote = true;
		}
		else
		{
			discoveryInstance.IsRemote = false;
		}
	}
    
	/// <summary>
	/// Builds and broadcasts a fixed-layout SetIP command. SerialNumber must parse as a long,
	/// otherwise long.Parse throws before anything is sent.
	/// </summary>
	public void SetIP(DiscoveryInstance instance)
	{
		ClassicBroadcastSetIpCommand classicBroadcastSetIpCommand = new ClassicBroadcastSetIpCommand
		{
			length = Marshal.SizeOf(typeof(ClassicBroadcastSetIpCommand)),
			messageId = ClassicDiscoveryCommandGetSetIP,
			signature = ClassicBroadcastSignature,
			serial = long.Parse(instance.SerialNumber),
			isDhcp = (instance.Dhcp ? 1 : 0),
			reserved0 = new byte[4],
			address = new byte[4],
			reserved1 = new byte[4],
			mask = new byte[4],
			reserved2 = new byte[4],
			gateway = new byte[4],
			reserved3 = new byte[4],
			reserved4 = new byte[4]
		};
		// With DHCP on, the address, mask and gateway stay all zero bytes; otherwise each string
		// must parse as an IP address, and its first 4 bytes are copied.
		if (!instance.Dhcp)
		{
			Array.Copy(IPAddress.Parse(instance.Address).GetAddressBytes(), classicBroadcastSetIpCommand.address, 4);
			Array.Copy(IPAddress.Parse(instance.Mask).GetAddressBytes(), classicBroadcastSetIpCommand.mask, 4);
			Array.Copy(IPAddress.Parse(instance.Gateway).GetAddressBytes(), classicBroadcastSetIpCommand.gateway, 4);
		}
		byte[] data = GoStructUtils.ToByteArray(classicBroadcastSetIpCommand);
		try
		{
			SendMessage(data);
		}
		catch
		{
			Logger.Error("Failed to send Classic SetIP message.");
		}
	}
}
