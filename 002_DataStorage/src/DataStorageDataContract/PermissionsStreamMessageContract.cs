using System.IO;
using System.ServiceModel;

namespace DataStorageDataContract
{
    /// <summary>
    /// A stream of element permission records sent by a client, with the session it belongs to
    /// and whether the stream is gzip-compressed.
    /// </summary>
    [MessageContract]
    public class PermissionsStreamMessageContract
    {
        [MessageHeader]
        public ServiceModelSessionToken sessionToken;

        [MessageHeader]
        public bool isCompressedStream;

        [MessageBodyMember]
        public Stream stream;
    }
}
