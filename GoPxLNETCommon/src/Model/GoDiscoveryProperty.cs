/*
 * Pairs a name with a value, both held as character arrays.
 */
namespace GoPxLNETCommon.Model;
internal struct GoDiscoveryProperty {
  public char[] name;

  public char[] value;
}
