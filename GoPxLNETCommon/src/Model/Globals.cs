/*
 * One process-wide switch, UseStackTrace, which any code may read or change; it is off by default.
 */
namespace GoPxLNETCommon.Model;
public static class Globals
{
  public static bool UseStackTrace = false;
}
