/*
 * Service reply to a begin-save call, carrying one boolean result as a message header.
 */
using System.ServiceModel;

namespace DataStorageDataContract
{
  [MessageContract]
  public class BeginSaveResponseMessage
  {
    [MessageHeader]
    public bool Result { get; set; }
  }
}
