/*
 * Describes one discovered instance: serialized fields such as name, id, version, address, ports,
 * serial number and network settings, plus JsonIgnore state kept only locally, such as the status
 * code, endpoints and error text. The display properties turn these into readable strings. Ports
 * of zero or less show as empty, and the local or loopback address shows as localhost.
 * GetDisplayStatus gives a remote connection first priority, then an address conflict, then the
 * status code; HasError compares that text with the plain status name. GetShortAppId measures the
 * id in pixels with the system default font to shorten it to a width.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text.Json.Serialization;

namespace GoPxLNETCommon.Model;

public class DiscoveryInstance
{
    public string AppName { get; set; }
    public string AppId { get; set; }
    public string AppVersion { get; set; }
    public string Address { get; set; }
    public int WebPort { get; set; }
    public int ControlPort { get; set; }
    public int GdpPort { get; set; }
    public string SerialNumber { get; set; }
    public string DeviceModel { get; set; }
    public bool IsRemote { get; set; }
    public bool Dhcp { get; set; }
    public string Mask { get; set; }
    public string Gateway { get; set; }
    public bool AddressConflict { get; set; }
    public int HMIStatus { get; set; }

    #region JSON ignored
    /// <summary>
    /// Numeric code cast to InstanceStatus for display; a new instance starts at 1.
    /// </summary>
    [JsonIgnore] public int MsgStatus { get; set; } = 1;

    [JsonIgnore] public IPEndPoint LocalEndPoint { get; set; }

    [JsonIgnore] public IPEndPoint RemoteEndPoint { get; set; }

    [JsonIgnore] public string ErrorDescription { get; set; }

    /// <summary>
    /// A null AppId gives false, and the bare prefix "emu-" alone does not count because the length
    /// must exceed 4.
    /// </summary>
    [JsonIgnore]
    public bool IsEmulated => AppId?.Length > 4 && AppId.Substring(0, 4) == "emu-";

    /// <summary>
    /// Same rule with the "classic-" prefix and a length above 8.
    /// </summary>
    [JsonIgnore]
    public bool IsClassic => AppId?.Length > 8 && AppId.Substring(0, 8) == "classic-";

    [JsonIgnore]
    public DiscoveryInstance OriginalInstance { get; set; }

    [JsonIgnore]
    public string DisplayAddress => Address == LocalEndPoint?.Address.ToString() || Address == IPAddress.Loopback.ToString() ? "localhost" : Address;

    /// <summary>
    /// Falls back to SerialNumber when AppName is empty; the default constructor sets AppName to
    /// empty, while Copy takes the source's value as it is.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => (AppName.Length > 0 ? AppName : SerialNumber);

    [JsonIgnore]
    public string DisplayStatus => GetDisplayStatus();

    /// <summary>
    /// The same zero-or-less rule holds for the web and GDP ports below.
    /// </summary>
    [JsonIgnore]
    public string DisplayControlPort => ControlPort > 0 ? ControlPort.ToString() : "";

    [JsonIgnore]
    public string DisplayWebPort => WebPort > 0 ? WebPort.ToString() : "";

    [JsonIgnore]
    public string DisplayGdpPort => GdpPort > 0 ? GdpPort.ToString() : "";

    #endregion

    public DiscoveryInstance()
    {
        AppName = "";
    }

    public DiscoveryInstance(DiscoveryInstance other)
    {
        Copy(other);
    }

    /// <summary>
    /// Copies the serialized fields and MsgStatus; LocalEndPoint, RemoteEndPoint, ErrorDescription
    /// and OriginalInstance keep their current values, so the copy constructor leaves them unset.
    /// </summary>
    public void Copy(DiscoveryInstance other)
    {
        AppName = other.AppName;
        AppId = other.AppId;
        AppVersion = other.AppVersion;
        Address = other.Address;
        WebPort = other.WebPort;
        ControlPort = other.ControlPort;
        GdpPort = other.GdpPort;
        SerialNumber = other.SerialNumber;
        DeviceModel = other.DeviceModel;
        MsgStatus = other.MsgStatus;
        IsRemote = other.IsRemote;
        Dhcp = other.Dhcp;
        Mask = other.Mask;
        Gateway = other.Gateway;
        AddressConflict = other.AddressConflict;
        HMIStatus = other.HMIStatus;
    }

    public override string ToString()
    {
        // Empty port strings appear as two adjacent spaces in the result.
        string text = DisplayName + " " + AppId + " " + DisplayAddress + " " + DisplayWebPort;
        text = text + " " + DisplayControlPort;
        text = text + " " + DisplayGdpPort;
        text = text + " " + DisplayStatus;
        text = text + " " + SerialNumber;
        text = text + " " + DeviceModel;
        text = text + " " + AppVersion;
        text = text + " " + IsRemote;
        text = text + " " + Dhcp;
        text = text + " " + Mask;
        text = text + " " + Gateway;
        text = text + " " + AddressConflict;
        return text + " " + HMIStatus;
    }

    /// <summary>
    /// A Graphics for window handle zero is made and disposed on each call; the typographic format
    /// measures without the extra padding the default format adds.
    /// </summary>
    private static SizeF MeasureString(string text, Font font)
    {
        using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            return graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic);
        }
    }

    /// <summary>
    /// Keeps keptCharacters characters from each end around "..." when the AppId is wider than
    /// width.
    /// </summary>
    public string GetShortAppId(double width)
    {
        // A null or empty AppId returns early, so nothing is measured.
        string text = AppId ?? "";
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        SizeF textSize = MeasureString(text, SystemFonts.DefaultFont);
        float ellipsizedWidth = MeasureString(text + "...", SystemFonts.DefaultFont).Width;
        double fullFitRatio = width / textSize.Width;
        double ellipsizedFitRatio = width / ellipsizedWidth;
        // Scales the length of text plus "..." by the fit ratio, halves it for the two ends and
        // subtracts 2. Example: a 36-character id whose ellipsized form is 200 px wide, shown at
        // width 100: 39 × 0.5 / 2 = 9.75, truncated to 9, minus 2 gives 7, so the result is 7
        // characters, "..." and the last 7 characters.
        int keptCharacters = ((width > 0.0) ? ((int)((text.Length + 3.0) * ellipsizedFitRatio / 2.0) - 2) : text.Length);
        // A very narrow width clamps to 0, which yields just "...".
        keptCharacters = Math.Max(0, keptCharacters);
        // Also truncates when width equals the full text width exactly. A width of 0 or less
        // keeps the whole text.
        if (!(fullFitRatio > 1.0) && keptCharacters < text.Length)
        {
            return text.Substring(0, keptCharacters) + "..." + text.Substring(text.Length - keptCharacters, keptCharacters);
        }
        return text;
    }

    public string GetDisplayStatus()
    {
        string result;
        // A remote connection hides every other state; an address conflict returns a three-line
        // message next, before the status code is looked at.
        if (IsRemote)
        {
            result = "Device is remotely connected.";
        }
        else
        {
            if (AddressConflict)
            {
                return "Error: This IP address may have been automatically assigned" + Environment.NewLine + "due to an address conflict." + Environment.NewLine + "Reset the device to restore the original address.";
            }
            if (MsgStatus == (int)InstanceStatus.OK)
            {
                // The plain enum name, which HasError treats as the no-error text.
                result = Status;
            }
            else
            {
                // Incomplete (-992) gets its own wording for truncated discovery fields; other codes
                // add the status name and any error description.
                result = ((MsgStatus != (int)InstanceStatus.Incomplete) ? ("Error " + MsgStatus + " (" + Status + ")" + ((ErrorDescription?.Length > 0) ? (": " + ErrorDescription) : "")) : string.Format("Error {0} (Discovery reply contains truncated field(s))", MsgStatus));
            }
        }
        return result;
    }

    /// <summary>
    /// A code with no matching InstanceStatus member prints as its number.
    /// </summary>
    private string Status => ((InstanceStatus)MsgStatus).ToString();

    public bool HasError()
    {
        string text = GetDisplayStatus();
        // An address conflict always counts as an error. Otherwise the display text must differ
        // from the plain status name; remote text differs too but is excluded by the IsRemote
        // test.
        if (!AddressConflict)
        {
            return text != Status && !IsRemote;
        }
        return true;
    }
}
