using System.ServiceModel; // for MessageContract and MessageHeader

namespace DataStorageDataContract
{
  /// <summary>
  /// Service Request Message that requires only a session token.
  /// </summary>
  [MessageContract]
  public class SessionTokenRequestMessage
  {
    /// <summary>
    /// Session token containing user name and other diagnostic info.
    /// </summary>
    [MessageHeader]
    public ServiceSessionToken SessionToken { get; set; }
  }
}
