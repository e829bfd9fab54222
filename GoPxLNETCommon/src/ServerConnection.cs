/*
 * Sends control commands to a device over TCP, opening one connection per call. GetRequestData
 * frames each request with a 10-byte header of total length, message type and body length,
 * followed by a JSON text or MessagePack body. Restart, factory restore and restore write the
 * frame and close without reading anything. Backup and HasUnsavedData go through ReadMessage,
 * which reads until the length in the first four reply bytes is reached; VerifyResponse then
 * checks the 14-byte reply header before the body is decoded. Socket errors are logged and turn
 * into a null reply or a silently dropped send.
 */
using GoPxLNETCommon.Model;
using MessagePack;
using MessagePack.Resolvers;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace GoPxLNETCommon;

public class ServerConnection : IServerConnection
{
    private static Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Feeds RequestId, which is marked IgnoreMember, so the value never reaches the wire.
    /// </summary>
    private int _nextId = 0;

    private const string RestartPath = "/system/commands/restart";
    private const string FactoryRestorePath = "/system/commands/factoryRestore";
    private const string BackupPath = "/system/commands/archive";
    private const string RestorePath = "/system/commands/restore";
    private const string JobsPath = "/jobs";

    /// <summary>
    /// Types are resolved by the generated MessagePack resolver first, then by the standard
    /// resolver.
    /// </summary>
    private static readonly MessagePackSerializerOptions PackOptions = MessagePackSerializerOptions.Standard
        .WithResolver(CompositeResolver.Create(GeneratedMessagePackResolver.Instance, StandardResolver.Instance));

    public void RestartDevice(string address, int port)
    {
        // System.Text.Json ignores IgnoreMember, so the JSON also carries RequestId, MsgPackMethod
        // and the null args and payload. Its default escaping keeps the output ASCII, so the
        // string length equals the byte count GetRequestData writes.
        string payload = JsonSerializer.Serialize(new Request() { method = "call", path = RestartPath });
        List<byte> requestDataJson = GetRequestData(ProtocolMode.Json, payload, payload.Length);
        // No reply is read; a failed send is only logged.
        SendMessage(requestDataJson, address, port);
    }
    public void RestoreFactory(string address, int port)
    {
        string payload = JsonSerializer.Serialize(new Request() { method = "call", path = FactoryRestorePath });
        List<byte> requestDataJson = GetRequestData(ProtocolMode.Json, payload, payload.Length);
        SendMessage(requestDataJson, address, port);
    }

    /// <summary>
    /// Returns the archive bytes from the reply, or null when the connection fails, the header
    /// check fails or the reply cannot be deserialized.
    /// </summary>
    public byte[] Backup(string address, int port)
    {
        int requestId = _nextId++;
        Payload contents = new Payload
        {
            contents = new[]
            {
                "global", "allWorkspaces", "allJobs", "replay", "liveJob"
            }
        };
        // An empty Args serializes as an empty map; RequestId and MsgPackMethod are left out of
        // the MessagePack body.
        Request archiveRequest = new Request() { RequestId = requestId, method = "call", args = new Args(), MsgPackMethod = "call", path = BackupPath, payload = contents };
        var archiveRequestData = MessagePackSerializer.Serialize(archiveRequest, PackOptions);
        List<byte> requestDataPack = GetRequestData(ProtocolMode.MessagePack, archiveRequestData, archiveRequestData.Length);
        Logger.Info("Sending archive REST API command.");
        byte[] responseData = ReadMessage(requestDataPack, address, port);
        if (responseData!=null)
        {
            try
            {
                Logger.Info("Verifying response.");
                // After a valid header, verifiedStart is 14, and only the body bytes are
                // deserialized.
                if (VerifyResponse(responseData, ProtocolMode.MessagePack, out int verifiedStart, out int dataLength))
                {
                    Logger.Info("Copying data.");
                    var verifiedData = new byte[dataLength];
                    Array.Copy(responseData, verifiedStart, verifiedData, 0, dataLength);
                    // A reply without a payload throws here and is logged by the catch below,
                    // which gives null.
                    return MessagePackSerializer.Deserialize<Reply>(verifiedData, PackOptions).payload.data; 
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to deserialize backup request reply.");
            }
        }
        return null;
    }

    /// <summary>
    /// Sends the archive bytes back with the same content list as Backup; the device's reply is
    /// neither read nor checked.
    /// </summary>
    public void Restore(string address, int port, byte[] restoreData)
    {
        int requestId = _nextId++;
        RestorePayload contents = new RestorePayload
        {
            contents = new [] { "global", "allWorkspaces", "allJobs", "replay", "liveJob"},
            data = restoreData
        };
        RestoreRequest restoreRequest = new RestoreRequest() { RequestId = requestId, method = "call", args = new Args(), MsgPackMethod = "call", path = RestorePath, payload = contents };
        var restoreRequestData = MessagePackSerializer.Serialize(restoreRequest, PackOptions);
        List<byte> requestDataPack = GetRequestData(ProtocolMode.MessagePack, restoreRequestData, restoreRequestData.Length);
        Logger.Info("Sending restore REST API command.");
        SendMessage(requestDataPack, address, port);
    }

    public bool HasUnsavedData(string address, int port)
    {
        string payload = JsonSerializer.Serialize(new Request() { method = "read", path = JobsPath });
        List<byte> requestDataJson = GetRequestData(ProtocolMode.Json, payload, payload.Length);
        // A JSON read of /jobs; the result is null when the connection fails or the reply header
        // fails verification.
        var result = ReadTextMessage(requestDataJson, address, port);
        if (result == null) return false;
        var resultPayload = result["payload"];
        if (resultPayload != null)
        {
            // A missing payload or missing loadedJobDirty key counts as no unsaved data.
            bool isJobDirty = resultPayload["loadedJobDirty"]?.GetValue<bool>() ?? false;
            if (isJobDirty)
            {
                Logger.Info($"Instance running at {address}:{port} has unsaved job (and maybe recording) data.");
                return true;
            }
        }

        Logger.Info($"Instance running at {address}:{port} does not have unsaved jobs.");
        return false;
    }

    private List<byte> GetRequestData(ProtocolMode mode, object data, int length) 
    {
        // Request headers are 10 bytes; replies are 14 because they add a 4-byte status.
        const int SIZE = 10;
        ControlProtocolRequestHeader header = new ControlProtocolRequestHeader
        {
                Length = SIZE + (uint)length,
                MessageType = (ushort)mode,
                DataLength = (uint)length
        };
        List<byte> requestData = new List<byte>();
        // BitConverter writes in the machine's byte order, little-endian on common platforms.
        requestData.AddRange(BitConverter.GetBytes(header.Length));
        requestData.AddRange(BitConverter.GetBytes(header.MessageType));
        requestData.AddRange(BitConverter.GetBytes(header.DataLength));
        // data must be a byte[] for MessagePack and a string for Json; any other mode writes only
        // the header.
        switch (mode)
        {
            case ProtocolMode.MessagePack:
                requestData.AddRange((byte[])data);
                break;
            case ProtocolMode.Json:
                requestData.AddRange(Encoding.ASCII.GetBytes((string)data));
                break;
        }
        return requestData;
    }
    /// <summary>
    /// Connects, writes the whole frame and disposes the stream and client; errors are logged and
    /// not passed on, so callers cannot tell that a send failed.
    /// </summary>
    private void SendMessage(List<byte> requestData, string address, int port)
    {
        using TcpClient client = new TcpClient();
        try
        {
            client.Connect(address, port);
            using NetworkStream stream = client.GetStream();
            stream.Write(requestData.ToArray(), 0, requestData.Count);
        }
        catch (Exception e)
        {
            Logger.Error(e, $"Failed to send TCP message to {address} at port {port}.");
        }
    }

    private JsonNode ReadTextMessage(List<byte> requestData, string address, int port)
    {
        string response = string.Empty;
        // A null reply or a failed header check leaves response empty and gives null.
        byte[] reply = ReadMessage(requestData, address, port);
        try
        {
            if (reply != null)
            {
                response = GetResponseJson(reply);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to read JSON message from byte array response.");
        }

        if (response != string.Empty)
        {
            // Parsing runs outside the try block, so a JsonException from a malformed body reaches
            // the caller.
            return JsonNode.Parse(response);
        }
        return null;
    }
    
    private byte[] ReadMessage(List<byte> requestData, string address, int port)
    {
        byte[] response = null;
        using TcpClient client = new TcpClient();
        try
        {
            client.Connect(address, port);
            using NetworkStream stream = client.GetStream();
            stream.Write(requestData.ToArray(), 0, requestData.Count);
            // Read the response into a buffer.
            using MemoryStream memoryStream = new MemoryStream();
            // Each read takes up to 256 bytes, or what the socket reports as available if that is
            // more. Reading goes on until the total length in the first 4 bytes has arrived or the
            // device closes the connection.
            byte[] buffer = new byte[256];
            int count;
            // Example: if the first four bytes give 5000, the loop keeps going after the first 256
            // bytes until 5000 bytes are stored, a read returns 0, or no more data is waiting.
            // GetBuffer reads those four bytes without copying the stream.
            do
            {
                // Blocks until data arrives; 0 means the device closed the connection.
                count = stream.Read(buffer, 0, buffer.Length);
                memoryStream.Write(buffer, 0, count);
                Thread.Sleep(1);
                // The next buffer grows to whatever is already waiting, so a large reply takes
                // fewer reads.
                buffer = new byte[Math.Max(client.Available, 256)];
            } while(stream.DataAvailable || count > 0 && (memoryStream.Length < 4 || memoryStream.Length < BitConverter.ToUInt32(memoryStream.GetBuffer(), 0)));

            // Any exception leaves response null, even if part of the reply had already arrived.
            response = memoryStream.ToArray();
        }
        catch (Exception e)
        {
            Logger.Error(e, $"Failed to read TCP message from {address} at port {port}.");
        }

        return response;
    }

    private string GetResponseJson(byte[] byteArray)
    {
        // Yields only the body after the 14-byte header, decoded as ASCII, or empty on a failed
        // check.
        if (!VerifyResponse(byteArray, ProtocolMode.Json, out int start, out int dataLength))
        {
            return string.Empty;
        }

        return Encoding.ASCII.GetString(byteArray.Skip(start).Take(dataLength).ToArray());
    }

    /// <summary>
    /// Validate the header of a TCP reply.
    /// </summary>
    /// <param name="byteArray">Reply data.</param>
    /// <param name="mode">TCP reply protocol mode (Json, MessagePack, etc).</param>
    /// <param name="start">Start of reply after header.</param>
    /// <param name="dataLength">Reply data length.</param>
    /// <returns>true if valid, false if not.</returns>
    private bool VerifyResponse(byte[] byteArray, ProtocolMode mode, out int start, out int dataLength)
    {
        // Reply header: 4-byte total length, 2-byte message type, 4-byte status and 4-byte data
        // length. A reply of exactly 14 bytes, with no body, is rejected as well.
        const int expectedHeaderLength = 14;
        start = dataLength = 0;
        if (byteArray.Length <= expectedHeaderLength)
        {
            Logger.Error("Malformed TCP message reply.");
            return false;
        }

        // 4 bytes
        uint totalLength = BitConverter.ToUInt32(byteArray.Take(4).ToArray(), 0);
        // Example: a 114-byte reply must carry 114 here and 100 as data length below.
        if (byteArray.Length != totalLength)
        {
            Logger.Error("Wrong data length in TCP message reply.");
            return false;
        }

        start += 4;
        // 2 bytes
        ushort messageType = BitConverter.ToUInt16(byteArray.Skip(start).Take(2).ToArray(), 0);
        if (messageType != (ushort)mode)
        {
            Logger.Error("Wrong message type in TCP message reply.");
            return false;
        }

        start += 2;
        // 4 bytes
        int status = BitConverter.ToInt32(byteArray.Skip(start).Take(4).ToArray(), 0);
        // Read as a signed value; only 1 passes.
        if (status != 1)
        {
            Logger.Error("Status of TCP message reply not OK.");
            return false;
        }

        start += 4;
        // 4 bytes
        dataLength = (int)BitConverter.ToUInt32(byteArray.Skip(start).Take(4).ToArray(), 0);
        // The unsigned subtraction cannot wrap, because the checks above already prove totalLength
        // exceeds 14.
        if (dataLength != (totalLength - expectedHeaderLength))
        {
            Logger.Error("Wrong message data length in TCP message reply.");
            return false;
        }

        // start ends at 14, the first body byte, for the caller to copy from.
        start += 4;
        return true;
    }
}
