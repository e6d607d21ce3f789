using System.ServiceModel; // for MessageContract and MessageHeader

namespace DataStorageDataContract
{
  /// <summary>
  /// Service Request Message that requires only a session token, for models (meaning
  /// the caller must supply the path of the model).
  /// </summary>
  [MessageContract]
  public class ModelSessionTokenRequestMessage
  {
    /// <summary>
    /// Session token containing user name (for permissions), model path, and other diagnostic info.
    /// </summary>
    [MessageHeader]
    public ServiceModelSessionToken SessionToken { get; set; }
  }
}
