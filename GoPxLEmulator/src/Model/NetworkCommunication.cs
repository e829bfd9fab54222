using System;

namespace GoPxLEmulator.Model
{
  internal static class NetworkCommunication
  {
    /// <summary>
    /// An absolute http or https URL whose host is an IPv4 or IPv6 address, not a name.
    /// </summary>
    public static bool IsValidAddress(string address)
    {
      return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
             (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
             (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6);
    }
  }
}
