/*
 * Defines the messages exchanged over the control connection: a raw request header of total
 * length, message type and body length, and MessagePack objects marked MessagePackObject(true),
 * which use member names as map keys. Request and RestoreRequest share method, path and args and
 * differ only in payload; RequestId and MsgPackMethod carry IgnoreMember and stay out of
 * MessagePack output.
 */
using MessagePack;

namespace GoPxLNETCommon.Model;

public class ControlProtocolRequestHeader
{
    /// <summary>
    /// Counts the 10 header bytes plus DataLength; for example, a 60-byte body gives 70.
    /// </summary>
    public uint Length;
    public ushort MessageType;
    public uint DataLength;
}

[MessagePackObject(true)]
public class Payload
{
    public string[] contents { get; set; }
}

[MessagePackObject(true)]
public class RestorePayload
{
    public string[] contents { get; set; }
    public byte[] data { get; set; }
}

[MessagePackObject(true)]
public class Args
{
}

[MessagePackObject(true)]
public class Request
{
    public Args args { get; set; }

    public string method { get; set; }

   public string path { get; set; }

   public Payload payload { get; set; }
    [IgnoreMember] public int RequestId { get; set; }
    [IgnoreMember] public string MsgPackMethod { get; set; }
}

[MessagePackObject(true)]
public class ReplyPayload
{
    public byte[] data { get; set; }
}

[MessagePackObject(true)]
public class Reply
{
    public ReplyPayload payload { get; set; }
}

[MessagePackObject(true)]
public class RestoreRequest 
{
    public Args args { get; set; }

    public string method { get; set; }

   public string path { get; set; }
   public RestorePayload payload { get; set; }
    [IgnoreMember] public int RequestId { get; set; }
    [IgnoreMember] public string MsgPackMethod { get; set; }
}
