/*
 * Serves permission operations for a model: taking and releasing the permissions lock, reading and
 * writing the user table, element and workset checkout records and editing requests, and element
 * checkout. Every call first goes through getPermissionLocks, which keeps one PermissionLocks per
 * service instance for the current session token and hands out the permission source objects.
 * Readers open the model's shared permission files read-locked and always close them in finally.
 * Writers send the path through TransactionalSafety.PermissionFilePathInUsersTransactionalStore,
 * so their changes land in the user's store until CommitPermissions runs. Most record operations
 * have a "_Data" twin that decompresses byte arrays with CompressionUtil, calls the typed method
 * and compresses what it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DataStorageUtility;
using DataStorageUtility.Logging;
using DataStorage.Permissions;
using DataStorage.Permissions.ServiceContracts;
using DataStorage.Permissions.Utility;
using DataStorageDataContract;
using Autodesk.Social.Core.ExceptionHandling;

namespace DataStorage.Permissions.Service
{
    /// <summary>
    /// Exceptions that leave the service are mapped to faults by type. PermissionSourceException
    /// and the missing-model exception get named faults here, PermissionFault is declared as
    /// DefaultFault, and individual methods add their own lock-related mappings on top.
    /// </summary>
    [SoapFaultExceptionHandling(DefaultFault = typeof(PermissionFault))]
    [SoapFaultExceptionHandling(Exception = typeof(PermissionSourceException),
    Fault = typeof(DataStorage.Permissions.PermissionSourceFault))]
    [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelMissingException),
    Fault = typeof(DataStorage.Locks.DataStorageModelMissingFault))]

    [Castle.Core.Interceptor(typeof(ExceptionInterceptor))]
    public class PermissionsCentralServiceImplementation : IPermissionsCentralService, IDisposable
    {
        /// <summary>
        /// Lock kind shared by lock-file creation and by the lock exceptions that
        /// acquirePermissionsLock throws, so they all name the same kind.
        /// </summary>
        private ModelLockKind m_permissionsLockKind = ModelLockKind.Permissions;
        /// <summary>
        /// The cached lock holder for the last session token seen. It stays null until the first
        /// call and is released by Dispose.
        /// </summary>
        private PermissionLocks m_permLocks = null;
        /// <summary>
        /// Runs CreateLockFileIfMissing on every call, cache hit or not, and then returns the
        /// cached or a newly built PermissionLocks. Every public operation reaches the lock state
        /// and the permission sources through here.
        /// </summary>
        private PermissionLocks getPermissionLocks(DataStorageDataContract.ServiceModelSessionToken sessionToken)
        {
            // The lock file is ensured before any PermissionLocks is built for the token, so the
            // constructor and later lock calls find it present.
            DataStorageLocks.LockUtilities.CreateLockFileIfMissing(sessionToken,
                m_permissionsLockKind);
            // A single PermissionLocks is cached per service instance. A call with a different
            // session token replaces it, and the previous instance is disposed.
            if ((m_permLocks == null) ||
                (!m_permLocks.hasSameSessionToken(sessionToken)))
            {
                // The old instance is disposed before the field is overwritten. Nothing else holds
                // a reference that would release it.
                if (m_permLocks != null)
                    m_permLocks.Dispose();
                m_permLocks = new DataStorage.Permissions.Service.PermissionLocks(sessionToken);
            }
            return m_permLocks;
        }

        /// <summary>
        /// Delegates to the cached PermissionLocks, so like every helper here it may replace the
        /// cache when the token differs.
        /// </summary>
        private DataStorageLocks.ModelLockOption getLockOption(DataStorageDataContract.ServiceModelSessionToken sessionToken)
        {
            return getPermissionLocks(sessionToken).getLockOption();
        }

        /// <summary>
        /// Builds a fresh DataStoragePermissionsUtils from the model path and the configured source
        /// media on each call. It returns the shared model-side file for the given type, not the
        /// user's transactional copy. Write paths convert it afterwards.
        /// </summary>
        private string getPermissionPath(DataStorageDataContract.ServiceModelSessionToken sessionToken,
            PermissionType permType)
        {
            DataStoragePermissionsUtils dspu =
                new DataStoragePermissionsUtils(sessionToken.ModelPath,
                PermissionSourceUtility.PermSourceMedia);
            return dspu.getPermissionPath(permType);
        }

        /// <summary>
        /// Joins a folder and a client-supplied file name and returns the joined path only if it
        /// resolves strictly inside the folder; otherwise it returns null. Example: folder
        /// "C:\perm" with "a.dat" gives "C:\perm\a.dat". With "..\x" it resolves to "C:\x" and
        /// gives null. A rooted name such as "D:\y" replaces the folder in Path.Combine and gives
        /// null. An empty name resolves to "C:\perm" itself, lacks the trailing separator and gives
        /// null.
        /// </summary>
        private static String combineInsideFolder(String folder, String fileName)
        {
            // This unnormalised combination is what gets returned. The normalised form is used
            // only for the containment test.
            String combined = Path.Combine(folder, fileName);
            // An empty folder is taken as the current directory. Trailing separators are trimmed
            // so "C:\perm\" and "C:\perm" produce the same prefix. One separator is appended again
            // in the test below, which rejects siblings like "C:\permX\a".
            String fullFolder = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFullPath resolves "." and ".." segments, so names that climb out through them are
            // caught. The case-insensitive comparison matches paths that differ only in letter
            // case.
            String fullPath = Path.GetFullPath(combined);
            if (!fullPath.StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            return combined;
        }

        /// <summary>
        /// The source object comes from the session's PermissionLocks. Callers cast it to the
        /// type-specific interface and throw PermissionSourceException when the cast yields null.
        /// </summary>
        private IPermissionSource getPermissionSource(DataStorageDataContract.ServiceModelSessionToken sessionToken,
            PermissionType permType)
        {
            return getPermissionLocks(sessionToken).getPermissionSource(permType);
        }

        /// <summary>
        /// Takes the permissions lock and returns the lock holder on success; it never returns on
        /// failure. checkoutElements calls it with bReadOnly false and bAllowBecomeNonExclusive
        /// false.
        /// </summary>
        private PermissionLocks acquirePermissionsLock(DataStorageDataContract.ServiceModelSessionToken sessionToken,
            bool bReadOnly, bool bAllowBecomeNonExclusive)
        {
            PermissionLocks permLocks = getPermissionLocks(sessionToken);
            DataStorageDataContract.LockStatus lockStatus = DataStorageDataContract.LockStatus.Unknown;
            // The initial Unknown is overwritten here. Whatever lockPermissions reports decides
            // between the three outcomes below.
            lockStatus = permLocks.lockPermissions(bReadOnly, bAllowBecomeNonExclusive);
            // Locked, exclusive or read-only, counts as success. Busy gets its own
            // exception so that it maps to a busy fault; every other status maps to a generic lock
            // failure.
            if (lockStatus == DataStorageDataContract.LockStatus.Locked)
                return permLocks;
            // The busy case throws before the generic exception, so the method-level mapping can
            // give the client the busy fault rather than the plain lock fault.
            if (lockStatus == DataStorageDataContract.LockStatus.Busy)
                throw new DataStorageLocks.Exceptions.DataStorageModelLockBusyException(sessionToken.ModelPath,
                    m_permissionsLockKind, "Permissions have been locked by others.");
            // Any status other than Locked or Busy ends here, Unknown included.
            throw new DataStorageLocks.Exceptions.DataStorageModelLockException(sessionToken.ModelPath,
                m_permissionsLockKind, "Failed to lock permissions.");
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockBusyException), Fault = typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        public Boolean createPermissions(ServiceModelSessionToken sessionToken)
        {
            // The permissions folder is created under the model path before the lock databases, so
            // they have a place to live. The call below has already run CreateLockFileIfMissing
            // through getPermissionLocks.
            String permissionsPath =
                    DataStorageUtils.getModelPermissionsPathUsingModelPath(sessionToken.ModelPath);
            if (!Directory.Exists(permissionsPath))
                Directory.CreateDirectory(permissionsPath);

            // The boolean comes straight from CreateLockDatabases. Failures inside it surface as
            // the admin-lock exceptions mapped above.
            return getPermissionLocks(sessionToken).CreateLockDatabases();
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockBusyException), Fault = typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBMissingException), Fault = typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBCorruptedException), Fault = typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException), Fault = typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        public LockStatus lockPermissions(ServiceModelSessionToken sessionToken, bool bReadOnly, out uint lockTally)
        {
            // The tally stays 0 unless the lock succeeds and the tally is read.
            lockTally = 0;
            LockStatus lockStatus = LockStatus.Unknown;
            PermissionLocks permLocks = getPermissionLocks(sessionToken);
            // Passing true lets the lock become non-exclusive. Unlike acquirePermissionsLock, a
            // non-Locked status is returned to the client here, not thrown.
            lockStatus = permLocks.lockPermissions(bReadOnly, true);
            if (lockStatus == LockStatus.Locked)
            {
                try
                {
                    // Runs only after a successful lock. An exception here propagates while the
                    // lock taken just above is still held.
                    permLocks.tallyPermissionSourceLocks(out lockTally);
                }
                catch (Exception)
                {
                    throw;
                }

                // Only a write lock copies the shared permission files into the user's permission
                // folder. All later writes go to that folder via
                // PermissionFilePathInUsersTransactionalStore.
                // writeUpdatedElementPermissionsRecords opens that copy with Open, so it relies on
                // this copy being present.
                if (!bReadOnly)
                {
                    // Copy all of the Permissions files to the user's permission folder
                    TransactionalSafety.CreatePermissionsFolder(sessionToken);

                    DataStoragePermissionsUtils dspu =
                        new DataStoragePermissionsUtils(sessionToken.ModelPath,
                        PermissionSourceUtility.PermSourceMedia);

                    TransactionalSafety.CopyPermissionFilesToUserPermissionFolder(
                        sessionToken, dspu);
                }
            }
            // Busy, Unknown or any other status reaches the client as a value with lockTally 0.
            return lockStatus;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBMissingException), Fault = typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException), Fault = typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBCorruptedException), Fault = typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        public LockStatus unlockPermissions(ServiceModelSessionToken sessionToken)
        {
            // The unlock goes through the PermissionLocks cached for this token. A different token
            // than the one that locked gets a freshly built instance.
            uint wasLockedFor = 0;
            // wasLockedFor from the unlock is discarded. Only the status is returned to the client.
            return getPermissionLocks(sessionToken).unlockPermissions(out wasLockedFor);
        }

        /// <summary>
        /// Commit all outstanding changes to permissions related files
        /// </summary>
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBMissingException), Fault = typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBCorruptedException), Fault = typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException), Fault = typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockBusyException), Fault = typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        public void CommitPermissions(ServiceModelSessionToken sessionToken)
        {
            // The lock is upgraded to exclusive only when both the read-while-write and
            // transactional-safety debug modes are on. Otherwise the commit runs under whatever
            // lock the client already holds.
            if (ServerDebugMode.IsAllowReadWhileWrite() && ServerDebugMode.IsTransactionalSafetyEnabled())
            {
                PermissionLocks locks = getPermissionLocks(sessionToken);
                locks.upgradeLockToExclusive();
            }

            // Moves what the write methods placed in the user's transactional store into the
            // shared permissions. Until this runs, readers still see the shared files.
            TransactionalSafety.CommitPermissions(sessionToken);

        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readAllUsernames(ServiceModelSessionToken sessionToken, out UserTable userTable)
        {
            // A thrown exception leaves the out value null. A normal return always gives a table.
            userTable = null;
            // Never set to false. Every failure in this method is reported by an exception.
            Boolean bSuccess = true;
            String permissionPath = getPermissionPath(sessionToken, PermissionType.User);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading =  true;

            IUserPermissionSource userSource =
                getPermissionSource(sessionToken, PermissionType.User) as IUserPermissionSource;
            // A source of the wrong type, or none, is reported with the path it would have opened.
            if (userSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize user permission source");
            
            // The open sits outside the try, so closePermissionSource runs only for a source that
            // actually opened.
            userSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {

                // An empty source yields an empty UserTable instead of a read attempt, so clients
                // never get null for a model without users.
                if (userSource.IsEmpty)
                {
                    userTable = new UserTable();
                }
                else
                {
                    userSource.readUserTable(out userTable);
                }
            }
            finally
            {
                userSource.closePermissionSource();
            }
            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllUsernames_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                  out byte[] userTableData){

            userTableData = null;
            DataStorage.Permissions.UserTable userTable = null;
            bool retVal = readAllUsernames( sessionToken, out userTable);
            // The table is compressed for transport even when it came from an empty source.
            userTableData = CompressionUtil.compressUserTable( userTable);
            return retVal;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readAllElementCheckoutRecords(ServiceModelSessionToken sessionToken,
            out List<PermissionRecord> elementCheckoutRecords)
        {
            // Always true. Errors surface only as exceptions.
            Boolean bSuccess = true;
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;

            IElementPermissionSource elementSource =
                getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");
            
            elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {

                // The list is created after a successful open, so an empty source still returns an
                // empty list rather than null.
                elementCheckoutRecords = new List<PermissionRecord>();
                if (!elementSource.IsEmpty)
                    elementSource.readAll(elementCheckoutRecords);
            }
            finally
            {
                elementSource.closePermissionSource();
            }
            
            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllElementCheckoutRecords_Data(ServiceModelSessionToken sessionToken,
                    out byte[] elementCheckoutRecordsData){

            elementCheckoutRecordsData = null;
            List<PermissionRecord> elementCheckoutRecords = null;
            // The boolean result passes through unchanged. Only the record list is compressed.
            bool bSuccess = readAllElementCheckoutRecords( sessionToken, out elementCheckoutRecords);
            elementCheckoutRecordsData =
                CompressionUtil.compressElementPermissionRecordCollection( elementCheckoutRecords);

            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public int readElementPermissionRecords(ServiceModelSessionToken sessionToken, List<InvariantElementId> toReadElemIds,
            out List<PermissionRecord> readPermRecords, out List<InvariantElementId> unreadIds)
        {

            // Stays 0 for an empty source. In that case unreadIds is also left empty, not filled
            // with the requested ids.
            int numReadRecords = 0;

            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;

            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");
            
            elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // Both out lists are allocated only after the open succeeds. readRecords fills
                // them: records found go to readPermRecords, ids it could not read go to
                // unreadIds.
                readPermRecords = new List<PermissionRecord>();
                unreadIds = new List<InvariantElementId>();
                if (!elementSource.IsEmpty)
                    numReadRecords = elementSource.readRecords(toReadElemIds, readPermRecords, unreadIds);
            }
            finally
            {
                elementSource.closePermissionSource();
            }

            return numReadRecords;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public int readElementPermissionRecords_Data(DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                          byte[] toReadElemIdsData,
                                                          out byte[] readPermRecordsData,
                                                          out byte[] unreadIdsData){

            readPermRecordsData = null;
            unreadIdsData = null;

            List<InvariantElementId> toReadElemIds = new List<InvariantElementId>();
            // When decompression fails, null goes down as the id list. For an empty source it is
            // never touched, since readRecords is skipped.
            if( !CompressionUtil.decompressInvariantElementIdCollection( toReadElemIdsData, toReadElemIds))
                toReadElemIds = null;

            List<PermissionRecord> readPermRecords = null;
            List<InvariantElementId> unreadIds = null;
            int numReadRecords =
                readElementPermissionRecords( sessionToken, toReadElemIds, out readPermRecords, out unreadIds);

            // Both outputs are compressed even when the lists are empty.
            readPermRecordsData = CompressionUtil.compressElementPermissionRecordCollection( readPermRecords);
            unreadIdsData = CompressionUtil.compressInvariantElementIdCollection( unreadIds);

            return numReadRecords;
        }


        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Stream readAllElementCheckoutRecordsFromStream(ServiceModelSessionToken sessionToken, bool bCompressStream)
        {
            // Unlike the list readers, this method reads without checking IsEmpty and returns an
            // in-memory stream of back-to-back serialized records. Nothing in the stream records a
            // count. The reader in writeAllElementCheckoutRecordsToStream consumes records until
            // the stream ends.
            Stream permissionRecordsStream = null;

            // Get the permissions library
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;
            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");

            elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // Create a memory stream, into which everything will be written.

                ICollection<PermissionRecord> elementCheckoutRecords = new List<PermissionRecord>();
                // All records are loaded into memory before serialization starts, and the whole
                // result lives in one MemoryStream.
                elementSource.readAll(elementCheckoutRecords);

                permissionRecordsStream = new MemoryStream();

                GZipStream gzStream = null;
                BinaryWriter writer = null;
                if (bCompressStream)
                {
                    // leaveOpen is true, so closing the gzip stream writes its final block but
                    // leaves the MemoryStream usable for the seek and return below.
                    gzStream = new GZipStream(permissionRecordsStream, CompressionMode.Compress, true);
                    // Both branches use UTF-16 for the writer's string encoding. The reader on the
                    // write side must use the same encoding.
                    writer = new BinaryWriter(gzStream, UnicodeEncoding.Unicode);
                }
                else
                {
                    writer = new BinaryWriter(permissionRecordsStream, UnicodeEncoding.Unicode);
                }

                foreach (PermissionRecord rec in elementCheckoutRecords)
                    rec.serialize(writer);

                // The writer is flushed first so its buffered bytes reach the gzip or memory
                // stream.
                writer.Flush();
                if (gzStream != null)
                {
                    // The gzip stream must close before the memory stream is rewound; until then
                    // its compressed output is incomplete. The writer is closed after it, which
                    // closes the already closed gzip stream again. Because of leaveOpen this does
                    // not touch the MemoryStream.
                    gzStream.Close();
                    writer.Close();
                }

                // Seek back to the beginning of the stream
                permissionRecordsStream.Seek(0, SeekOrigin.Begin);

            }
            catch (Exception)
            {
                throw;
            }
            finally // Close the permission source always
            {
                // The source is closed whether serialization succeeded or not. The stream itself
                // is owned by the caller once returned.
                elementSource.closePermissionSource();
            }

            return permissionRecordsStream;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readAllElementCheckoutRecordsIntoTempFile(ServiceModelSessionToken sessionToken, 
            String strFileName, Boolean bCompressFile)
        {
            // Check arguments
            if (String.IsNullOrEmpty(strFileName))
                return false;

            // Construct path for destination file
            String strDestFilePath = null;
            // Records are always read from the shared element file. Only the folder that receives
            // the output depends on the mode below.
            String strSourcePath = getPermissionPath(sessionToken, PermissionType.Element);

            Boolean bSuccess = true;

            string permissionDirectory;
            try
            {
                permissionDirectory = null;
                // In transactional-safety mode the output goes to the permissions folder under the
                // model storage path. Otherwise it goes next to the element file.
                if (DataStorageUtility.ServerDebugMode.IsTransactionalSafetyEnabled())
                {
                    // We want the source directory, as we will copy the destination directory to the source directory later
                    permissionDirectory =
                        Path.Combine(
                        DataStorageUtility.DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath),
                        DataStorageUtility.DataStorageUtils.modelPermissionsFolderName());
                }
                else
                {
                    permissionDirectory = Path.GetDirectoryName(strSourcePath);
                }

                // The client name must stay inside the chosen folder. A name that escapes it, or
                // an empty resolved name, leaves the path null and the method returns false below.
                strDestFilePath = combineInsideFolder(permissionDirectory, strFileName);

            }
            catch (Exception)
            {
                throw;
            }

            if (strDestFilePath == null)
                return false;

            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            // This check happens after path validation, so a bad file name returns false without
            // touching the permission source.
            if (elementSource == null)
                throw new PermissionSourceException(strSourcePath, "Failed to initialize element permission source");

            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;
            elementSource.openPermissionSource(strSourcePath, sourceOption, bLockForReading);
            try
            {
                try
                {
                    // When compressing, raw records go to the destination name plus ".dat" and are
                    // then compressed into the destination itself. Example: "perm.tmp" writes
                    // "perm.tmp.dat", compresses it into "perm.tmp" and deletes "perm.tmp.dat".
                    String strTmpFilePath = strDestFilePath;
                    if (bCompressFile)
                        strTmpFilePath += ".dat";

                    // A false result here skips compression and leaves bSuccess false for the
                    // caller.
                    bSuccess = elementSource.writeAllRecordsToFile(strTmpFilePath);
                    if (bSuccess)
                    {
                        if (bCompressFile)
                        {
                            bSuccess = CompressionUtil.compressFile(strTmpFilePath, strDestFilePath);
                            // The uncompressed temp file is deleted whether compressFile succeeded
                            // or not.
                            File.Delete(strTmpFilePath);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            finally // Close the permission source always
            {
                // The source is closed even if writing or compressing threw.
                elementSource.closePermissionSource();
            }

            if (bSuccess)
            {
                // Fill in the file name in strFileName
                try
                {
                    strFileName = Path.GetFileName(strDestFilePath);
                }
                catch (Exception)
                {
                    bSuccess = false;
                }
            }

            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public void writeAllElementCheckoutRecordsToStream( DataStorageDataContract.PermissionsStreamMessageContract fromClient)
        {
            // Open the permission source for writing
            // Get the permissions library

            Stream permissionRecordsStream = fromClient.stream;

            // This starts as the shared element file path; the redirect below moves it to the
            // user's store.
            String permissionPath = getPermissionPath( fromClient.sessionToken, DataStorage.Permissions.PermissionType.Element);

            SourceOption sourceOption = SourceOption.CreateNew;
            bool bLockForReading = false;
            // The incoming records replace the element permissions in the user's transactional
            // store. They reach the shared file only on CommitPermissions.
            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( fromClient.sessionToken, permissionPath);
            IElementPermissionSource elementSource =
                    getPermissionSource(fromClient.sessionToken, DataStorage.Permissions.PermissionType.Element)
                    as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");

            // Read from the memorystream into the list
            ICollection<PermissionRecord> recordList = new List<PermissionRecord>();
            GZipStream gzStream = null;
            BinaryReader reader = null;
            try
            {
                // The flag from the client decides whether the bytes are gzip-decoded. It must
                // match how the stream was produced, as in
                // readAllElementCheckoutRecordsFromStream.
                if (fromClient.isCompressedStream)
                {
                    gzStream = new GZipStream(permissionRecordsStream, CompressionMode.Decompress);
                    reader = new BinaryReader(gzStream, UnicodeEncoding.Unicode);
                }
                else
                {
                    reader = new BinaryReader(permissionRecordsStream, UnicodeEncoding.Unicode);
                }

                // The stream carries no record count. The loop ends only when deserialize hits the
                // end of data and throws EndOfStreamException, which is caught below as normal
                // termination. A record cut off mid-way is not added, because Add runs only after
                // deserialize returns.
                while (true)
                {
                    PermissionRecord readRecord =
                        new PermissionRecord(new InvariantElementId(), new ElementPermissionInfo());

                    readRecord.deserialize(reader);
                    recordList.Add(readRecord);
                }
            }
            catch (EndOfStreamException /*ignore*/)
            {
                // do nothing
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The gzip stream does not use leaveOpen here, so closing it also closes the
                // client's stream. The reader close that follows closes it once more.
                if (gzStream != null)
                {
                    gzStream.Close();
                    gzStream = null;
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            //	Write from the list into the permissions library
            sourceOption = SourceOption.OpenOrCreate;
            bLockForReading = false;
            // OpenOrCreate lets the transactional copy be created when it does not exist yet.
            elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // The full decoded list is written through the element source in one call.
                elementSource.writeAllRecords(recordList);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                elementSource.closePermissionSource();
            }

        }


        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken,
            out List<PermissionRecord> worksetCheckoutRecords)
        {
            Boolean bSuccess = true;
            // Same open, empty check and finally close as the element reader, against the workset
            // file.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Workset);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;

            IWorksetPermissionSource worksetSource =
                    getPermissionSource(sessionToken, PermissionType.Workset) as IWorksetPermissionSource;
            if (worksetSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize workset permission source");
            
            worksetSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {

                // An empty workset source returns an empty list, not null.
                worksetCheckoutRecords = new List<PermissionRecord>();
                if (!worksetSource.IsEmpty)
                    worksetSource.readAll(worksetCheckoutRecords);
            }
            finally
            {
                worksetSource.closePermissionSource();
            }
            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllWorksetCheckoutRecords_Data(DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                           out byte[] worksetCheckoutRecordsData){

            worksetCheckoutRecordsData = null;
            List<PermissionRecord> worksetCheckoutRecords = null;
            // The result passes through unchanged. The records are compressed with the
            // workset-specific routine, not the element one.
            bool bSuccess = readAllWorksetCheckoutRecords( sessionToken, out worksetCheckoutRecords);
            worksetCheckoutRecordsData =
                CompressionUtil.compressWorksetPermissionRecordCollection( worksetCheckoutRecords);

            return bSuccess;
        }


        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllEditingRequestRecords(ServiceModelSessionToken sessionToken,
            out List<ElementPermissionRequest> editingRequestRecords)
        {
            Boolean bSuccess = true;
            // The request file is read the same way as the other record types.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Request);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;

            IRequestPermissionSource requestSource =
                    getPermissionSource(sessionToken, PermissionType.Request) as IRequestPermissionSource;
            if (requestSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize request permission source");
            
            requestSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // Editing requests use their own record type. An empty source gives an empty list.
                editingRequestRecords = new List<ElementPermissionRequest>();
                if (!requestSource.IsEmpty)
                    requestSource.readAll(editingRequestRecords);
            }
            finally
            {
                requestSource.closePermissionSource();
            }
            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool readAllEditingRequestRecords_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                           out byte[] editingRequestRecordsData){

            editingRequestRecordsData = null;
            List<ElementPermissionRequest> editingRequestRecords = null;
            // Compressed with the request-list routine that matches
            // writeEditingRequestRecords_Data's decompression.
            bool bSuccess = readAllEditingRequestRecords( sessionToken, out editingRequestRecords);
            editingRequestRecordsData =
                CompressionUtil.compressElementPermissionRequestList( editingRequestRecords);

            return bSuccess;

        }
        [SoapFaultExceptionHandling(Exception = typeof(PermissionSourceNotFoundException), Fault = typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        public bool readAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, out byte[] rawData)
        {
            Boolean bSuccess = true;
            // Any permission type can be read raw. The path is the shared model file, and the
            // mapped fault covers a file that cannot be found.
            String permissionPath = getPermissionPath(sessionToken, permType);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;
            // A standalone BinaryPermissionFileSource is used, not the session's cached source.
            // using disposes it even if reading throws, though then the explicit close below is
            // skipped.
            using (BinaryPermissionFileSource binSource = new BinaryPermissionFileSource())
            {
                binSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
                // The bytes are returned as stored, with no decoding or decompression.
                rawData = binSource.readAllBytes();
                binSource.closePermissionSource();
            }
            return bSuccess;
        }


        /// <summary>
        /// Read all of the checkout records from a temporary file, which may be compressed,
        /// in the user's model data store, delete the temporary files and write the records
        /// to the element permissions in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="strFileName"></param>
        /// <param name="isCompressedFile"></param>
        /// <returns></returns>
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean writeElementCheckoutRecordsFromTempFile(ServiceModelSessionToken sessionToken,
            String strFileName, Boolean isCompressedFile)
        {
            // Client file names are resolved against the user's model data folder. Both branches
            // confine them to that folder with combineInsideFolder.
            String modelUserDataStorePath = TransactionalSafety.UserModelDataPath(sessionToken);
            String strSourcePath = null;
            String tempFileName = null;

            if (isCompressedFile)
            {
                // In the compressed branch, tempFileName is the client's compressed file and
                // strSourcePath is where its decompressed content goes.
                tempFileName = combineInsideFolder(modelUserDataStorePath, strFileName);
                if (tempFileName == null)
                    return false;

                // A name ending in the compressed extension decompresses to the same name with its
                // last extension removed. Otherwise ".dat" is appended. Only the file-name part is
                // kept in the first case, so the output lands directly in the store folder even if
                // the client name had subfolders.
                if (strFileName.EndsWith(DataStorageUtility.DataStorageUtils.CompressedFileExtension, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Strip off the .DataStorageUtils.CompressedFileExtension
                    strSourcePath = Path.Combine(modelUserDataStorePath, Path.GetFileNameWithoutExtension(strFileName));
                }
                else
                {
                    strSourcePath = tempFileName + ".dat";
                }

                // Uncompress the file into the source path
                if (!CompressionUtil.decompressFile(tempFileName, strSourcePath))
                    return false;
            }
            else
            {
                // Uncompressed input is read in place, and this very file is deleted after
                // reading.
                strSourcePath = combineInsideFolder(modelUserDataStorePath, strFileName);
                if (strSourcePath == null)
                    return false;
            }


            // Now read in all the PermissionRecords in the strSourcePath
            List<PermissionRecord> recordList = new List<PermissionRecord>();
            // A new ElementPermissionFileSource reads the temp file, independent of the source
            // cached in PermissionLocks.
            ElementPermissionFileSource elementSource = new ElementPermissionFileSource();
            try
            {
                // The temp file is opened read-locked. Its records are then written out as a full
                // replacement by writeElementCheckoutRecords.
                elementSource.openPermissionSource(strSourcePath, SourceOption.Open, true);
                elementSource.readAll(recordList);
            }
            finally
            {
                // Cleanup runs even if opening or reading fails, so the temp file and the
                // compressed original are removed either way.
                elementSource.closePermissionSource();

                // Delete the temp files
                File.Delete(strSourcePath);
                // tempFileName is set only in the compressed branch, so uncompressed input deletes
                // just one file.
                if (!String.IsNullOrEmpty(tempFileName))
                    File.Delete(tempFileName);
            }

            // Write all the information in one go to the element permissions
            return writeElementCheckoutRecords(sessionToken, recordList);
        }

        /// <summary>
        /// Write all of the checkout records to the module database, in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="elementCheckoutRecords"></param>
        /// <returns></returns>

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean writeElementCheckoutRecords(ServiceModelSessionToken sessionToken,
                                                                  List<PermissionRecord> elementCheckoutRecords)
        {
            // The shared element path is converted to the user's transactional store below before
            // the source opens.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            // CreateNew is used for full replacement: the whole record set is written in one go, not
            // merged.
            SourceOption sourceOption = SourceOption.CreateNew;
            Boolean bLockForReading = false;

            // Writes target the transactional copy. The shared file changes only when
            // CommitPermissions runs.
            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);

            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");

            // The open sits outside the try, so close is attempted only for an opened source.
            elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                elementSource.writeAllRecords(elementCheckoutRecords);
            }
            finally
            {
                elementSource.closePermissionSource();
            }
            // Returns true on every normal completion. Failures arrive only as exceptions.
            return true;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool writeElementCheckoutRecords_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                            byte[] elementCheckoutRecordsData){

            List<PermissionRecord> elementCheckoutRecords = new List<PermissionRecord>();
            // Bytes that fail to decompress send null to writeAllRecords rather than an empty
            // list.
            if( !CompressionUtil.decompressElementPermissionRecordCollection( elementCheckoutRecordsData, elementCheckoutRecords))
                elementCheckoutRecords = null;
            return writeElementCheckoutRecords( sessionToken, elementCheckoutRecords);
        }

        /// <summary>
        /// Write all of the checkout records to the module database, in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <returns></returns>
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean writeWorksetCheckoutRecords(ServiceModelSessionToken sessionToken,
                                                                 ICollection<PermissionRecord> worksetCheckoutRecords)
        {
            // Same replacement write as for elements, against the workset file in the user's
            // store.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Workset);
            SourceOption sourceOption = SourceOption.CreateNew;
            Boolean bLockForReading = false;

            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);

            IWorksetPermissionSource worksetSource =
                    getPermissionSource(sessionToken, PermissionType.Workset) as IWorksetPermissionSource;
            if (worksetSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize workset permission source");
            
            worksetSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                worksetSource.writeAllRecords(worksetCheckoutRecords);
            }
            finally
            {
                worksetSource.closePermissionSource();
            }
            // Always true on normal return.
            return true;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool writeWorksetCheckoutRecords_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                            byte[] worksetCheckoutRecordsData){

            List<PermissionRecord> worksetCheckoutRecords = new List<PermissionRecord>();
            // A decompression failure passes null down as the workset collection.
            if( !CompressionUtil.decompressWorksetPermissionRecordCollection( worksetCheckoutRecordsData, worksetCheckoutRecords))
                worksetCheckoutRecords = null;
            return writeWorksetCheckoutRecords( sessionToken, worksetCheckoutRecords);
        }


        /// <summary>
        /// Write all of the editing request records, in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="editingRequestRecords"></param>
        /// <returns></returns>
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean writeEditingRequestRecords(ServiceModelSessionToken sessionToken,
                                                                 IList<ElementPermissionRequest> editingRequestRecords)
        {
            // Editing requests are replaced as a whole in the user's transactional store.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Request);
            SourceOption sourceOption = SourceOption.CreateNew;
            Boolean bLockForReading = false;

            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);

            IRequestPermissionSource requestSource =
                    getPermissionSource(sessionToken, PermissionType.Request) as IRequestPermissionSource;
            if (requestSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize request permission source");
            
            requestSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // The request source's writeAll takes the whole list at once.
                requestSource.writeAll(editingRequestRecords);
            }
            finally
            {
                requestSource.closePermissionSource();
            }
            return true;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool writeEditingRequestRecords_Data(DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                            byte[] editingRequestRecordsData)
        {

            List<ElementPermissionRequest> editingRequestRecords = new List<ElementPermissionRequest>();
            // A decompression failure passes null down as the request list.
            if( !CompressionUtil.decompressElementPermissionRequestList( editingRequestRecordsData, editingRequestRecords))
                editingRequestRecords = null;
            return writeEditingRequestRecords( sessionToken, editingRequestRecords);
        }

        /// <summary>
        /// Write the user table, in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="userTable"></param>
        /// <returns></returns>
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean writeUserTable(ServiceModelSessionToken sessionToken, UserTable userTable)
        {

            // The user table is replaced as a whole in the user's transactional store.
            String permissionPath = getPermissionPath(sessionToken, PermissionType.User);
            SourceOption sourceOption = SourceOption.CreateNew;
            Boolean bLockForReading = false;

            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);

            IUserPermissionSource userSource =
                    getPermissionSource(sessionToken, PermissionType.User) as IUserPermissionSource;
            if (userSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize user permission source");
            
            userSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
            try
            {
                // The whole table is written in one call on the freshly created source.
                userSource.writeUserTable(userTable);
            }
            finally
            {
                userSource.closePermissionSource();
            }
            return true;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public bool writeUserTable_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                            byte[] userTableData){

            // The decompressed table is passed on directly, with no failure check at this level.
            DataStorage.Permissions.UserTable userTable = CompressionUtil.decompressUserTable( userTableData);
            return writeUserTable( sessionToken, userTable);
        }

        [SoapFaultExceptionHandling(Exception = typeof(PermissionSourceNotFoundException), Fault = typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        public bool writeAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, byte[] rawData)
        {
            // Raw bytes for any permission type go to the user's transactional store as a new
            // file, mirroring readAllBytes on the write side.
            String permissionPath = getPermissionPath(sessionToken, permType);
            SourceOption sourceOption = SourceOption.CreateNew;
            Boolean bLockForReading = false;
            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);
            // The return inside using still disposes the source before the value reaches the
            // caller.
            using (BinaryPermissionFileSource binSource = new BinaryPermissionFileSource())
            {
                binSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
                binSource.writeAllBytes(rawData);
                binSource.closePermissionSource();
                return true;
            }
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockBusyException), Fault = typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBMissingException), Fault = typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBCorruptedException), Fault = typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException), Fault = typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockBusyException), Fault = typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(PermissionSourceNotFoundException), Fault = typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        public Boolean checkoutElements(ServiceModelSessionToken sessionToken,
                                          ICollection<KingElementSnapshot> toCheckoutElements,
                                          bool bPreCheckout, out PermissionsUpdates permissionsUpdates,
                                          bool bPlaceRequest, out ElementPermissionRequest request)
        {
            // The out values are cleared first so they are defined even when the lock attempt
            // below throws.
            permissionsUpdates = null;
            request = null;

            // An exclusive write lock that may not turn non-exclusive. A busy or failed lock
            // throws here, before the try, so the unlock in finally runs only for a lock actually
            // taken.
            PermissionLocks permLocks = acquirePermissionsLock(sessionToken, false, false);

            Boolean bSuccess = false;
            try
            {
                // These paths are the shared model files, not the transactional copies. Checkout
                // works directly on the shared permissions while holding the exclusive lock.
                DataStoragePermissionsUtils dspu =
                    new DataStoragePermissionsUtils(sessionToken.ModelPath,
                    PermissionSourceUtility.PermSourceMedia);

                IUserPermissionSource userSource =
                    permLocks.getPermissionSource(PermissionType.User) as IUserPermissionSource;
                IElementPermissionSource elementSource =
                    permLocks.getPermissionSource(PermissionType.Element) as IElementPermissionSource;
                IWorksetPermissionSource worksetSource =
                    permLocks.getPermissionSource(PermissionType.Workset) as IWorksetPermissionSource;
                IRequestPermissionSource requestSource =
                    permLocks.getPermissionSource(PermissionType.Request) as IRequestPermissionSource;
                // All four sources must be present. If any is missing, the exception has an empty
                // path, and the finally below still releases the lock.
                if ((userSource == null) || (elementSource == null) || (worksetSource == null) || (requestSource == null))
                    throw new DataStorage.Permissions.PermissionSourceException("", "Failed to initialize permission sources");

                // Every source opens with bLockForReading false, since checkout may change them.
                // They are closed in the reverse order after the helper has finished.
                userSource.openPermissionSource(dspu.UserPermissionPath, SourceOption.Open, false);
                elementSource.openPermissionSource(dspu.ElementPermissionPath, SourceOption.Open, false);
                worksetSource.openPermissionSource(dspu.WorksetPermissionPath, SourceOption.Open, false);
                requestSource.openPermissionSource(dspu.RequestPermissionPath, SourceOption.Open, false);
                // The token must be a ServiceSessionToken. Its UserName is the owner the helper
                // checks out for, across the element, workset, request and user sources.
                ElementPermissionHelper helper =
                    new ElementPermissionHelper(toCheckoutElements, (sessionToken as ServiceSessionToken).UserName,
                    elementSource, worksetSource, requestSource, userSource);
                // The helper's result becomes the return value. The updates below are gathered
                // whether or not every element was granted.
                bSuccess = helper.checkout(bPreCheckout, bPlaceRequest);

                List<PermissionRecord> grantedElements = new List<PermissionRecord>();
                List<InvariantElementId> grantedUndefinedElements = new List<InvariantElementId>();
                List<PermissionRecord> borrowedElements = new List<PermissionRecord>();
                List<WorksetElementId> borrowedWorksets = new List<WorksetElementId>();
                UserTable userTable = null;  /* Make sure to READ before calling getPermissionRecords() */
                userSource.readUserTable(out userTable);
                // The helper fills four lists: granted records, granted ids without records,
                // borrowed records and borrowed worksets. Together with the user table they become
                // the client's update set.
                helper.getPermissionRecords(grantedElements, grantedUndefinedElements, borrowedElements, borrowedWorksets);
                permissionsUpdates =
                    new PermissionsUpdates(grantedElements, grantedUndefinedElements,
                    borrowedElements, borrowedWorksets, userTable);
                // This is the request the helper placed, if any. It is read after checkout so it
                // reflects bPlaceRequest.
                request = helper.PlacedRequest;

                requestSource.closePermissionSource();
                worksetSource.closePermissionSource();
                elementSource.closePermissionSource();
                userSource.closePermissionSource();
            }
            catch (Exception)
            {
                // On failure the outputs are cleared before the rethrow, so no half-built update
                // is left in them.
                permissionsUpdates = null;
                request = null;
                throw;
            }
            finally
            {
                /* Decrement the lock's ref. count instead of summarily unlocking.
                 * Retry up to 5 times. */
                int numTriesLeft = 5;
                // Pre-decrement from 5 gives at most five attempts (4 down to 0). Only
                // lock-database contention is retried, each time after logging and a 1-second
                // pause. After five contentions the loop ends without throwing. Any other
                // exception is logged and rethrown from finally, which replaces an exception
                // already propagating from the try block.
                while (--numTriesLeft >= 0)
                {
                    try
                    {
                        uint wasLockedFor;
                        // The time the lock was held is not used here.
                        permLocks.unlockPermissions(out wasLockedFor);
                        break;
                    }
                    catch (DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException e)
                    {
                        LogUtility.logException(e);
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.logException(ex);
                        throw;
                    }
                }
            }

            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockBusyException), Fault = typeof(DataStorage.Locks.PermissionLockBusyFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBException), Fault = typeof(DataStorage.Locks.AdminLockDBFault))]
        [SoapFaultExceptionHandling(Exception = typeof(PermissionSourceNotFoundException), Fault = typeof(DataStorage.Permissions.PermissionSourceNotFoundFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBCorruptedException), Fault = typeof(DataStorage.Locks.AdminLockDBCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBContentionException), Fault = typeof(DataStorage.Locks.AdminLockDBContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockBusyException), Fault = typeof(DataStorage.Locks.AdminLockBusyOnModelFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBMissingException), Fault = typeof(DataStorage.Locks.PermissionLockMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBCorruptedException), Fault = typeof(DataStorage.Locks.PermissionLockCorruptedFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBContentionException), Fault = typeof(DataStorage.Locks.PermissionLockContentionFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageAdminLockDBMissingException), Fault = typeof(DataStorage.Locks.AdminLockDBMissingFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockDBException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        [SoapFaultExceptionHandling(Exception = typeof(DataStorageLocks.Exceptions.DataStorageModelLockException), Fault = typeof(DataStorage.Locks.PermissionLockFault))]
        public bool checkoutElements_Data( ServiceModelSessionToken sessionToken,
                                                 byte[] toCheckoutElementsData,
                                                 bool bPreCheckout,
                                                 out CompressedPermissionsUpdates compressedPermsUpdates,
                                                 bool bPlaceRequest,
                                                 out byte[] requestData){

            compressedPermsUpdates = null;
            requestData = null;

            List<KingElementSnapshot> toCheckoutElements = new List<KingElementSnapshot>();
            // A decompression failure passes null down as the element collection.
            if( !CompressionUtil.decompressKingElementSnapshotCollection( toCheckoutElementsData, toCheckoutElements))
                toCheckoutElements = null;

            ElementPermissionRequest request = null;
            PermissionsUpdates permissionsUpdates = null;

            bool bSuccess = checkoutElements( sessionToken, toCheckoutElements, bPreCheckout,
                                              out permissionsUpdates, bPlaceRequest, out request);

            // Both outputs are compressed even when checkout reported false.
            compressedPermsUpdates = CompressionUtil.compressPermissionsUpdates( permissionsUpdates);
            requestData = CompressionUtil.compressElementPermissionRequest( request);

            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readLatestElementPermissionsUpdates(ServiceModelSessionToken sessionToken,
                        EpisodeId lastCommonEpisodeId,
                        out List<PermissionRecord> borrowedElements,
                        out List<PermissionRecord> updatedElements,
                        out List<InvariantElementId> deletedElements)
        {
            borrowedElements = null;
            updatedElements = null;
            deletedElements = null;

            // Stays false for an empty source, and all three out lists then stay null.
            Boolean bSuccess = false;
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = true;

            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");
            
            try
            {
                // Unlike most readers, the open is inside the try, so closePermissionSource also
                // runs when the open itself throws.
                elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
                if (!elementSource.IsEmpty)
                {
                    borrowedElements = new List<PermissionRecord>();
                    updatedElements = new List<PermissionRecord>();
                    deletedElements = new List<InvariantElementId>();
                    // The element source splits records changed since lastCommonEpisodeId into
                    // borrowed, updated and deleted sets. Those are the lists this method hands
                    // back.
                    elementSource.readUpdatedRecords(lastCommonEpisodeId, borrowedElements,
                                                     updatedElements, deletedElements);
                    bSuccess = true;
                }
            }
            catch (Exception)
            {
                // The lists are reset to null so a failure never leaves partly filled outputs.
                borrowedElements = null;
                updatedElements = null;
                deletedElements = null;
                throw;
            }
            finally
            {
                elementSource.closePermissionSource();
            }

            return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readLatestElementPermissionsUpdates_Data(DataStorageDataContract.ServiceModelSessionToken sessionToken,
                                                                    EpisodeId lastCommonEpisodeId,
                                                                    out byte[] borrowedElementsData,
                                                                    out byte[] updatedElementsData,
                                                                    out byte[] deletedElementsData){

            borrowedElementsData = null;
            updatedElementsData = null;
            deletedElementsData = null;

            List<PermissionRecord> borrowedElements = null;
            List<PermissionRecord> updatedElements = null;
            List<InvariantElementId> deletedElements = null;
            // An empty source leaves all three lists null, and those nulls go into the compression
            // calls below.
            bool bSuccess = readLatestElementPermissionsUpdates( sessionToken, lastCommonEpisodeId,
                                                                 out borrowedElements,
                                                                 out updatedElements,
                                                                 out deletedElements);

            borrowedElementsData =
                CompressionUtil.compressElementPermissionRecordCollection( borrowedElements);
            updatedElementsData =
                CompressionUtil.compressElementPermissionRecordCollection( updatedElements);
            deletedElementsData =
                CompressionUtil.compressInvariantElementIdCollection( deletedElements);

            return bSuccess;
        }

        

        

		/// <summary>
        /// Write the updated and deleted element permission records, in one go.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="updatedPermissionRecList"></param>
        /// <param name="deletedPermissionRecList"></param>
        /// <returns></returns>
        public Boolean writeUpdatedElementPermissionsRecords(ServiceModelSessionToken sessionToken,
                                                        List<PermissionRecord> updatedPermissionRecList,
                                                        List<PermissionRecord> deletedPermissionRecList)
        {
            // Becomes true only when a non-empty source accepts the write.
            Boolean bSuccess = false;
            String permissionPath = getPermissionPath(sessionToken, PermissionType.Element);
            // The source opens with the Open option on the user's transactional copy, yet updated
            // records are written through it. An empty source writes nothing and returns false.
            SourceOption sourceOption = SourceOption.Open;
            Boolean bLockForReading = false;

            // The update is applied to the user's transactional copy that lockPermissions made for
            // writing.
            permissionPath = TransactionalSafety.PermissionFilePathInUsersTransactionalStore( sessionToken, permissionPath);

            IElementPermissionSource elementSource =
                    getPermissionSource(sessionToken, PermissionType.Element) as IElementPermissionSource;
            if (elementSource == null)
                throw new PermissionSourceException(permissionPath, "Failed to initialize element permission source");
            
            try
            {
                elementSource.openPermissionSource(permissionPath, sourceOption, bLockForReading);
                if (!elementSource.IsEmpty)
                {
                    // The middle collection is passed as null. Only updated and deleted records go
                    // to the source.
                    elementSource.writeUpdatedRecords(updatedPermissionRecList, null, deletedPermissionRecList);
                    bSuccess = true;
                }
            }
            catch (NotImplementedException /*ignore*/)
            {
                // The permission source does not support writing updated records.
                bSuccess = false;
            }
            catch (Exception)
            {
                // Any failure other than NotImplementedException is rethrown after the flag reset.
                bSuccess = false;
                throw;
            }
            finally
            {
                // Runs whether the open, the write or neither failed.
                elementSource.closePermissionSource();
            }
            return bSuccess;
        }

        public bool writeUpdatedElementPermissionsRecords_Data(ServiceModelSessionToken sessionToken,
                                                               byte[] updatedPermissionRecListData,
                                                               byte[] deletedPermissionRecListData){

            // Either list that fails to decompress is passed on as null, independently of the
            // other.
            List<PermissionRecord> updatedPermissionRecList = new List<PermissionRecord>();
            if( !CompressionUtil.decompressElementPermissionRecordCollection( updatedPermissionRecListData, updatedPermissionRecList))
                updatedPermissionRecList = null;
            List<PermissionRecord> deletedPermissionRecList = new List<PermissionRecord>();
            if( !CompressionUtil.decompressElementPermissionRecordCollection( deletedPermissionRecListData, deletedPermissionRecList))
                deletedPermissionRecList = null;
            return writeUpdatedElementPermissionsRecords( sessionToken, updatedPermissionRecList,
                                                          deletedPermissionRecList);
        }


        /// <summary>
        /// Return a status about whether the WebService is up.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public Boolean IsServiceAlive(ServiceSessionToken sessionToken)
        {
            // If the call returns, then the service is alive.
            return true;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, 
            out UserTable userTable, out List<PermissionRecord> worksetCheckoutRecords)
        {
            // Both outputs start null so they are defined if the first read throws.
            userTable = null;
            worksetCheckoutRecords = null;
            // && runs the workset read only if the username read returned true. readAllUsernames
            // returns true on every normal return, so both run unless an exception stops the
            // first.
            return readAllUsernames(sessionToken, out userTable) &&
                    readAllWorksetCheckoutRecords(sessionToken, out worksetCheckoutRecords);
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public Boolean readAllUsernamesAndAllWorksetCheckoutRecords_Data(DataStorageDataContract.ServiceModelSessionToken sessionToken, 
            out byte[] userTableData, out byte[] worksetCheckoutRecordsData){
                userTableData = null;
                worksetCheckoutRecordsData = null;
                DataStorage.Permissions.UserTable userTable = null;
                List<PermissionRecord> worksetCheckoutRecords = null;
                // The user table and workset records are compressed with separate routines into
                // two independent arrays.
                bool bSuccess = readAllUsernamesAndAllWorksetCheckoutRecords( sessionToken, out userTable,
                                                                              out worksetCheckoutRecords);
                userTableData =
                    CompressionUtil.compressUserTable( userTable);
            
                worksetCheckoutRecordsData =
                    CompressionUtil.compressWorksetPermissionRecordCollection( worksetCheckoutRecords);

                return bSuccess;
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public void writeAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, 
            UserTable userTable, List<PermissionRecord> worksetCheckoutRecords)
        {
            // The two writes are separate replacements in the user's store. If the workset write
            // throws, the user table has already been written. Both return values are ignored, and
            // both methods return true on every normal return anyway.
            writeUserTable(sessionToken, userTable);
            writeWorksetCheckoutRecords(sessionToken, worksetCheckoutRecords);
        }

        [SoapFaultExceptionHandling(Exception = typeof(DataStorage.Permissions.PermissionSourceCorruptionException), Fault = typeof(DataStorage.Permissions.PermissionSourceCorruptionFault))]
        public void writeAllUsernamesAndAllWorksetCheckoutRecords_Data( DataStorageDataContract.ServiceModelSessionToken sessionToken, 
                                                              byte[] userTableData, byte[] worksetCheckoutRecordsData){
                // Each half is decompressed independently. A failed workset decompression passes
                // null, while the user table is used as decompressUserTable returns it.
                DataStorage.Permissions.UserTable userTable = CompressionUtil.decompressUserTable( userTableData);
                List<PermissionRecord> worksetCheckoutRecords = new List<PermissionRecord>();
                if( !CompressionUtil.decompressWorksetPermissionRecordCollection( worksetCheckoutRecordsData, worksetCheckoutRecords))
                    worksetCheckoutRecords = null;

                writeAllUsernamesAndAllWorksetCheckoutRecords( sessionToken, userTable, worksetCheckoutRecords);
        }

        #region Dispose
        /// <summary>
        /// Releases the cached lock holder and suppresses finalization. Subclasses extend the
        /// cleanup through Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            // true marks an explicit Dispose, so managed members may be released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the cached PermissionLocks is released. Instances replaced earlier by a token
        /// change were disposed when they were replaced.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Nothing is released when disposing is false.
            if (disposing)
            {
                if (m_permLocks != null)
                    m_permLocks.Dispose();
            }
        }
        #endregion

    }

}
