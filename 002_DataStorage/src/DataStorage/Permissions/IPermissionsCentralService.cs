/*
 * Declares the WCF operations of the permissions service: creating, locking, unlocking and
 * committing permissions, and reading and writing element and workset checkout records, editing
 * requests and the user table. Most reads and writes come in pairs: one with typed records and one
 * suffixed _Data whose inputs and outputs are byte arrays. Element checkout records can also move
 * as a Stream or by a named temporary file. Every operation declares PermissionFault,
 * PermissionSourceFault and DataStorageModelMissingFault. Operations such as lockPermissions and
 * checkoutElements add the admin lock database and permissions lock faults. Record readers and
 * writers add PermissionSourceCorruptionFault or PermissionSourceNotFoundFault.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using DataStorageDataContract;

namespace DataStorage.Permissions.ServiceContracts
{
    /// <summary>
    /// The permissions service's contract: the operations of PermissionsCentralService, each with
    /// the faults that the implementation's exception mappings can answer with.
    /// </summary>
    [ServiceContract]
    public interface IPermissionsCentralService
    {
        /// <summary>
        /// Besides the three common faults, creating permissions declares only the five admin lock
        /// database faults. It declares no PermissionLock fault, so none of those reaches a client
        /// of this operation as a typed fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool createPermissions(ServiceModelSessionToken sessionToken);

        /// <summary>
        /// bReadOnly goes in with the request. The out lockTally comes back in the reply message
        /// next to the LockStatus result, as WCF does for out parameters. This operation declares
        /// twelve faults. It does not declare PermissionLockBusyFault, which CommitPermissions and
        /// the checkout pair do.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        LockStatus lockPermissions(ServiceModelSessionToken sessionToken, bool bReadOnly, out uint lockTally);

        /// <summary>
        /// Takes nothing but the session token and returns a LockStatus. It declares neither
        /// AdminLockBusyOnModelFault nor PermissionLockBusyFault, so its lock faults are the
        /// missing, corrupted, contention and general ones of both lock kinds.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        LockStatus unlockPermissions(ServiceModelSessionToken sessionToken);

        /// <summary>
        /// Void, so a caller sees either plain completion or one of the listed faults. Apart from
        /// the checkout pair, it is the only operation that lists PermissionLockBusyFault. Unlike
        /// lockPermissions, it omits AdminLockBusyOnModelFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        void CommitPermissions(ServiceModelSessionToken sessionToken);

        /// <summary>
        /// The user table arrives as an out parameter in the reply, separate from the Boolean
        /// result. Like the other record readers, it adds PermissionSourceCorruptionFault to the
        /// three common faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllUsernames(ServiceModelSessionToken sessionToken, out UserTable userTable);

        /// <summary>
        /// Byte-array counterpart of readAllUsernames with the same four faults. The user table
        /// comes back as bytes whose encoding this contract does not fix, so the client decodes
        /// them itself.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllUsernames_Data(ServiceModelSessionToken sessionToken, out byte[] userTableData);

        /// <summary>
        /// Every element checkout record comes back in one List inside a single reply message. The
        /// stream and temp-file operations further down move the same kind of records by other
        /// means.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllElementCheckoutRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> elementCheckoutRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllElementCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] elementCheckoutRecordsData);

        /// <summary>
        /// The caller names the elements to read. The reply carries two separate out lists: the
        /// records that were read and the ids that were not. The int result comes alongside them.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        int readElementPermissionRecords(ServiceModelSessionToken sessionToken, List<InvariantElementId> toReadElemIds, out List<PermissionRecord> readPermRecords, out List<InvariantElementId> unreadIds);

        /// <summary>
        /// Byte-array form of readElementPermissionRecords. The requested ids go in as bytes, and
        /// both the read records and the unread ids come back as bytes, under the same four faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        int readElementPermissionRecords_Data(ServiceModelSessionToken sessionToken, byte[] toReadElemIdsData, out byte[] readPermRecordsData, out byte[] unreadIdsData);

        /// <summary>
        /// Returning a bare Stream lets WCF stream the reply body when the binding uses streamed
        /// transfer. Nothing in the returned type says whether it is compressed. The caller's own
        /// bCompressStream argument is the only hint about how to read it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        Stream readAllElementCheckoutRecordsFromStream(ServiceModelSessionToken token, bool bCompressStream);

        /// <summary>
        /// Only a file name and a compression flag cross the wire, so the records themselves are
        /// not in the message. writeElementCheckoutRecordsFromTempFile is the matching write
        /// operation.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllElementCheckoutRecordsIntoTempFile(ServiceModelSessionToken token, string strFileName, bool bCompressFile);

        /// <summary>
        /// Takes one message contract rather than separate parameters. WCF requires a Stream body
        /// to be the only body member, so the session token and isCompressedStream travel as
        /// headers of PermissionsStreamMessageContract. It is void but still request-reply, so the
        /// listed faults can reach the sender.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        void writeAllElementCheckoutRecordsToStream(PermissionsStreamMessageContract fromClient);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> worksetCheckoutRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] worksetCheckoutRecordsData);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllEditingRequestRecords(ServiceModelSessionToken sessionToken, out List<ElementPermissionRequest> editingRequestRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllEditingRequestRecords_Data(ServiceModelSessionToken sessionToken, out byte[] editingRequestRecordsData);

        /// <summary>
        /// permType picks the kind of data. getPermissionPath maps its User, Element, Workset and
        /// Request values to store files. This read declares PermissionSourceNotFoundFault where
        /// the record readers declare the corruption fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, out byte[] rawData);

        /// <summary>
        /// Write-side partner of readAllElementCheckoutRecordsIntoTempFile. Again, only a file name
        /// and the isCompressedFile flag are sent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeElementCheckoutRecordsFromTempFile(ServiceModelSessionToken sessionToken, string strFileName, bool isCompressedFile);

        /// <summary>
        /// Typed write of element checkout records. The byte-array form below declares the same
        /// four faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeElementCheckoutRecords(ServiceModelSessionToken sessionToken, List<PermissionRecord> elementCheckoutRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeElementCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] elementCheckoutRecordsData);

        /// <summary>
        /// The typed writers take different collection types: List for element records, ICollection
        /// here and IList for editing requests.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, ICollection<PermissionRecord> worksetCheckoutRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] worksetCheckoutRecordsData);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeEditingRequestRecords(ServiceModelSessionToken sessionToken, IList<ElementPermissionRequest> editingRequestRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeEditingRequestRecords_Data(ServiceModelSessionToken sessionToken, byte[] editingRequestRecordsData);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeUserTable(ServiceModelSessionToken sessionToken, UserTable userTable);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeUserTable_Data(ServiceModelSessionToken sessionToken, byte[] userTableData);

        /// <summary>
        /// Raw-bytes partner of readAllBytes. It declares the same PermissionSourceNotFoundFault
        /// instead of the corruption fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, byte[] rawData);

        /// <summary>
        /// Together with checkoutElements_Data, this lists the widest fault set in the contract:
        /// fifteen types. They cover the admin lock database, the permissions lock including
        /// PermissionLockBusyFault, and both the not-found and corruption faults of the permission
        /// source. permissionsUpdates and request come back as out parameters in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool checkoutElements(ServiceModelSessionToken sessionToken, ICollection<KingElementSnapshot> toCheckoutElements, bool bPreCheckout, out PermissionsUpdates permissionsUpdates, bool bPlaceRequest, out ElementPermissionRequest request);

        /// <summary>
        /// Same fifteen faults as checkoutElements, listed in another order, which makes no
        /// difference to WCF. The elements to check out and the placed request travel as byte
        /// arrays, and the updates come back as CompressedPermissionsUpdates.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [FaultContract(typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [FaultContract(typeof(DataStorage.Locks.PermissionLockFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool checkoutElements_Data(ServiceModelSessionToken sessionToken, byte[] toCheckoutElementsData, bool bPreCheckout, out CompressedPermissionsUpdates compressedPermsUpdates, bool bPlaceRequest, out byte[] requestData);

        /// <summary>
        /// Takes lastCommonEpisodeId and answers with three separate out lists. Borrowed and
        /// updated elements come back as full records, but deleted elements only as
        /// InvariantElementId values.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readLatestElementPermissionsUpdates(ServiceModelSessionToken sessionToken, EpisodeId lastCommonEpisodeId, out List<PermissionRecord> borrowedElements, out List<PermissionRecord> updatedElements, out List<InvariantElementId> deletedElements);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readLatestElementPermissionsUpdates_Data(ServiceModelSessionToken sessionToken, EpisodeId lastCommonEpisodeId, out byte[] borrowedElementsData, out byte[] updatedElementsData, out byte[] deletedElementsData);

        /// <summary>
        /// Declares only the three common faults, with no corruption, not-found or lock fault.
        /// Deleted entries are sent as full PermissionRecord values, while the read above reports
        /// deletions only as ids.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeUpdatedElementPermissionsRecords(ServiceModelSessionToken sessionToken, List<PermissionRecord> updatedPermissionRecList, List<PermissionRecord> deletedPermissionRecList);

        [OperationContract]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool writeUpdatedElementPermissionsRecords_Data(ServiceModelSessionToken sessionToken, byte[] updatedPermissionRecListData, byte[] deletedPermissionRecListData);

        /// <summary>
        /// The only operation whose token is a ServiceSessionToken rather than a
        /// ServiceModelSessionToken. It declares just the three common faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool IsServiceAlive(ServiceSessionToken sessionToken);

        /// <summary>
        /// Returns in one reply what readAllUsernames and readAllWorksetCheckoutRecords return in
        /// two calls, with the same four faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, out UserTable userTable, out List<PermissionRecord> worksetCheckoutRecords);

        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        bool readAllUsernamesAndAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] userTableData, out byte[] worksetCheckoutRecordsData);

        /// <summary>
        /// Sends the user table and the workset records in one request. Unlike writeUserTable and
        /// writeWorksetCheckoutRecords, it is void, so it reports no Boolean.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        void writeAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, UserTable userTable, List<PermissionRecord> worksetCheckoutRecords);

        /// <summary>
        /// Byte-array form of the combined write, with both parts sent as bytes and the same four
        /// faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [FaultContract(typeof(PermissionFault))]
        [FaultContract(typeof(DataStorage.Permissions.PermissionSourceFault))]
        [FaultContract(typeof(DataStorage.Locks.DataStorageModelMissingFault))]
        void writeAllUsernamesAndAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] userTableData, byte[] worksetCheckoutRecordsData);
    }
}
