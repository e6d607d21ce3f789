using DataStorage.Data;   // for VersionNumber
using System.ServiceModel; // for MessageContract and MessageHeader

namespace DataStorageDataContract
{
  /// <summary>
  /// Service Save Request Message.
  /// </summary>
  [MessageContract]
  public class SaveRequestMessage : ModelSessionTokenRequestMessage
  {
    /// <summary>
    /// The expected version number for the request.
    /// </summary>
    [MessageHeader]
    public VersionNumber Version { get; set; }

    /// <summary>
    /// Indicates that this is the first pass when creating a new central model.
    /// </summary>
    [MessageHeader]
    public bool FirstPassForCreateNewCentral { get; set; }
  }
}
