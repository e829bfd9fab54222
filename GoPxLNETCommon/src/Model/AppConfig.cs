/*
 * Holds a title, two ports, a new GUID identifier per object and an address defaulting to
 * IPAddress.Any.
 */
using System.Net;

namespace GoPxLNETCommon.Model;

public class AppConfig
{
    public string Title { get; set; }

    public int WebPort { get; set; }

    public int ControlPort { get; set; }

    public AppConfig()
    {
    }

    public string ApplicationId { get; set; } = System.Guid.NewGuid().ToString();

    public string IpAddress { get; set; } = IPAddress.Any.ToString();
}
