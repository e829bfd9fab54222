namespace GoPxLNETCommon.Model;

/// <summary>
/// A value type, so copies never share changes.
/// </summary>
public struct IpMessage
{
    public string AppId { get; set; }
    public bool Dhcp { get; set; }
    public string Address { get; set; }
    public string Mask { get; set; }
    public string Gateway { get; set; }
}
