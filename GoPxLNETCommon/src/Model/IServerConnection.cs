/*
 * Contract for actions on a server reached by address and port, including a byte-array backup and
 * restore, plus the two protocol mode codes.
 */
namespace GoPxLNETCommon.Model;
public interface IServerConnection
{
  void RestartDevice(string address, int port);
  void RestoreFactory(string address, int port);
  byte[] Backup(string address, int port);
  void Restore(string address, int port, byte[] backupData);
  bool HasUnsavedData(string address, int port);
}

public enum ProtocolMode {
  MessagePack = 0xb000,
  Json = 0xb001,
}
