/*
 * Finds GoPxL applications on the local IPv4 networks and sends them IP settings over UDP.
 * Broadcast clears the list and sends a header-only discover message out of every IPv4 address of
 * every up interface, each send bound to the caller's dynamic port. Announce replies passed to
 * ParseReply hold a binary header followed by JSON, which is deserialized into an instance and
 * stored. SetIP sends the same header followed by a JSON body. ConstructReceiver gives the caller
 * the socket that listens on the discovery port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NLog;

namespace GoPxLNETCommon.Model;

internal class GoPxLDiscoveryProtocol
{
    
	/// <summary>
	/// Every outgoing header carries this value, and any reply without it is ignored before its
	/// message ID is read.
	/// </summary>
	public const ulong GoPxLBroadcastSignature = 5501235246261685580UL;
    
	/// <summary>
	/// The receiver binds this port, while senders bind the dynamic port given by the caller and
	/// send to this port.
	/// </summary>
	private const ushort GoPxLDiscoveryPort = 3320;
    
	private readonly List<DiscoveryInstance> _gopxlInstances = new List<DiscoveryInstance>();
	
	private const ulong GoPxLDiscoveryMessageDiscover = 1UL;

	public const ulong GoPxLDiscoveryMessageAnnounce = 4097UL;

	public const ulong GoPxLDiscoveryMessageSetIP = 3UL;
    
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
    public List<DiscoveryInstance> Instances() => _gopxlInstances;
    
	/// <summary>
	/// Matches on the address string and the web port together, so one host can list several
	/// instances that differ only in web port.
	/// </summary>
	public DiscoveryInstance? Instance(string ipAddress, uint webPort)
	{
		return _gopxlInstances.FirstOrDefault((DiscoveryInstance inst) => inst.Address?.ToString() == ipAddress && inst.WebPort == webPort);
	}
    
	public void Broadcast(int dynamicPort)
	{
		_gopxlInstances.Clear();
		// The discover message is only the header: its length field is the header size, and it has
		// no body.
		byte[] data = new Discovery.BroadcastHeader((ulong)Marshal.SizeOf(typeof(Discovery.BroadcastHeader)), GoPxLDiscoveryMessageDiscover, GoPxLBroadcastSignature).ToByteArray();
		try
		{
			SendMessage(data, dynamicPort);
		}
		catch
		{
			Logger.Error("Failed to send GoPxL discovery broadcast");
		}
	}
    
	public void SetIP(DiscoveryInstance instance, int dynamicPort)
	{
		IpMessage ipMessage = new IpMessage
		{
			AppId = instance.AppId,
			Dhcp = instance.Dhcp,
			Address = instance.Address,
			Mask = instance.Mask,
			Gateway = instance.Gateway
		};
		string json = JsonSerializer.Serialize(ipMessage);
		Discovery.BroadcastHeader broadcastHeader = new Discovery.BroadcastHeader
		{
			Length = (ulong)(Marshal.SizeOf(typeof(Discovery.BroadcastHeader)) + json.Length),
			MessageId = GoPxLDiscoveryMessageSetIP,
			Signature = GoPxLBroadcastSignature
		};
		List<byte> message = new List<byte>();
		// The three header fields are written as 8-byte values in host byte order, the same order
		// ParseReply reads them in.
		message.AddRange(BitConverter.GetBytes(broadcastHeader.Length));
		message.AddRange(BitConverter.GetBytes(broadcastHeader.MessageId));
		message.AddRange(BitConverter.GetBytes(broadcastHeader.Signature));
		message.AddRange(Encoding.ASCII.GetBytes(json));
		try
		{
			SendMessage(message.ToArray(), dynamicPort);
		}
		catch
		{
			Logger.Error("Failed to send GoPxL SetIP message.");
		}
	}

	private void SendMessage(byte[] data, int dynamicPort)
	{
		UdpClient udpClient = null;
		IPEndPoint remoteEP = new IPEndPoint(Defines.DiscoveryBroadcastAddress, GoPxLDiscoveryPort);
		try
		{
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
					// A bind failure on one address only skips that address; the rest still get
					// the message.
					udpClient = ConstructSender(item.Address, dynamicPort);
				}
				catch
				{
					Logger.Debug($"Failed to construct sender. IP address: {item.Address}, Port: {dynamicPort}");
					continue;
				}
				Logger.Debug($"Sending data of length {data.Length} to {item.Address}.");
				try
				{
					udpClient?.Send(data, data.Length, remoteEP);
				}
				catch
				{
					Logger.Debug($"Failed to send. IP address: {item.Address}, Port: {dynamicPort}");
				}
				udpClient?.Dispose();
				udpClient = null;
			}
		}
		catch (Exception ex)
		{
			throw new Exception("Failed to broadcast GoPxL message.", ex);
		}
	}
    
	/// <summary>
	/// Decodes the header as three 8-byte fields (length, message ID, signature). Only announce
	/// replies go further: an 8-byte status at offset 24, then JSON from offset 32. Every announce
	/// that deserializes is appended without a lookup against existing entries.
	/// </summary>
	public void ParseReply(byte[] bytes, IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
	{
		if (bytes.Length < 34)
		{
			return;
		}
		Discovery.BroadcastReplyHeader broadcastReplyHeader = default(Discovery.BroadcastReplyHeader);
		int start = 0;
		broadcastReplyHeader.Length = BitConverter.ToUInt64(bytes, start);
		start += 8;
		broadcastReplyHeader.MessageId = BitConverter.ToUInt64(bytes, start);
		start += 8;
		broadcastReplyHeader.Signature = BitConverter.ToUInt64(bytes, start);
		if (broadcastReplyHeader.Signature != GoPxLBroadcastSignature)
		{
			// Replies with another signature return before the message ID is used.
			return;
		}
		start += 8;
		if (broadcastReplyHeader.MessageId == GoPxLDiscoveryMessageAnnounce)
		{
			try
			{
				broadcastReplyHeader.Status = BitConverter.ToUInt64(bytes, start);
				start += 8;
				// The JSON runs from offset 32 up to the first zero byte or the end of the buffer.
				string json = BytesToString(bytes, start);
				Logger.Trace("Message content: " + json);
				DiscoveryInstance discoveryInstance = JsonSerializer.Deserialize<DiscoveryInstance>(json);
				if (discoveryInstance == null)
				{
					Logger.Debug("newInstance is null. Returning early.");
					return;
				}
				discoveryInstance.LocalEndPoint = localEndPoint;
				discoveryInstance.RemoteEndPoint = remoteEndPoint;
				// The header status is copied onto the instance so that HasError and
				// GetDisplayStatus can use it.
				discoveryInstance.MsgStatus = (int)broadcastReplyHeader.Status;
				if (discoveryInstance.HasError())
				{
					Logger.Warn("Instance " + discoveryInstance.AppName + " status is " + discoveryInstance.GetDisplayStatus() + ".");
				}
				_gopxlInstances.Add(discoveryInstance);
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "GoPxl Discovery reply parsing failed.");
			}
		}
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
			udpClient.Client.ExclusiveAddressUse = false;
			udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
			udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, GoPxLDiscoveryPort));
			return udpClient;
		}
		catch (Exception ex)
		{
			udpClient?.Dispose();
			throw new Exception("Failed to construct GoPxL receiver.", ex);
		}
	}

	private UdpClient ConstructSender(IPAddress address, int dynamicPort)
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
			// Binding to the caller's dynamic port on the interface address, rather than to the
			// discovery port, keeps the senders off the port the receiver listens on.
			udpClient.Client.Bind(new IPEndPoint(address, dynamicPort));
			return udpClient;
		}
		catch (Exception ex)
		{
			udpClient?.Dispose();
			throw new Exception("Failed to construct sender.", ex);
		}
	}

	/// <summary>
	/// Scans from start to the first zero byte or the end; for example, "{}" then a zero byte
	/// yields "{}", and with no zero byte it reads to the end.
	/// </summary>
	private static string BytesToString(byte[] bytes, int start)
	{
		int i;
		for (i = start; i < bytes.Length && bytes[i] != 0; i++)
		{
		}
		int count = i - start;
		return Encoding.UTF8.GetString(bytes, start, count);
	}
}
