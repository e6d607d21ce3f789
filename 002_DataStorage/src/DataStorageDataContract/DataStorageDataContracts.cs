/*
 * Defines the service-side data shapes: WCF message contracts for size, admin-lock and
 * latest-version exchanges, a VersionNumber data contract, empty fault contracts, and the
 * GrantOrDenyRequest and PermissionsChanges contracts. CompressionUtil also moves permission data
 * across the wire as gzip byte arrays. Each compress method writes objects through their own
 * serialize(BinaryWriter) into a GZipStream over a MemoryStream. The matching decompress method
 * reads them back with deserialize(BinaryReader), either once for a single object or until
 * EndOfStreamException for a collection. compressPermissionsUpdates and
 * decompressPermissionsUpdates apply these pairs field by field, and all of them share the static
 * ENCODING, so both ends of an exchange must use the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Security.Permissions;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.IO.Compression;

namespace DataStorageDataContract
{
    /// <summary>
    /// Request for a size query: every member is a message header, so the session token and file
    /// path travel in the SOAP headers and the body is empty.
    /// </summary>
    [MessageContract]
    public class GetSizeMessage
    {
        [MessageHeader]
        public ServiceModelSessionToken sessionToken { get; set; }

        [MessageHeader]
        public string strFilePath { get; set; }
    };

    /// <summary>
    /// Reply to the size query; the unsigned 64-bit size is carried as a header.
    /// </summary>
    [MessageContract]
    public class GetSizeResponseMessage
    {
        [MessageHeader]
        public ulong size { get; set; }
    };


    /// <summary>
    /// Request for the admin-lock query; it carries only the session token.
    /// </summary>
    [MessageContract]
    public class IsModelLockedByAdminMessage
    {
        [MessageHeader]
        public ServiceModelSessionToken sessionToken { get; set; }
    };

    /// <summary>
    /// Reply to the admin-lock query with two independent flags, one for an admin lock on the model
    /// and one for a read-only lock.
    /// </summary>
    [MessageContract]
    public class IsModelLockedByAdminResponseMessage
    {
        [MessageHeader]
        public bool bModelLockedByAdmin { get; set; }

        [MessageHeader]
        public bool bLockedForReadOnly { get; set; }
    };

    /// <summary>
    /// Reply carrying a VersionNumber; a default-constructed VersionNumber here has Major and Minor
    /// both -1, which isValid reports as false.
    /// </summary>
    [MessageContract]
    public class LatestModelVersionResponseMessage
    {
        [MessageHeader]
        public DataStorage.Data.VersionNumber Version { get; set; }
    };

}

namespace DataStorage.Data
{
    /// <summary>
    /// Two-part version whose parts use -1 to mean unset; only Major and Minor are serialized, and
    /// Version is derived from Minor.
    /// </summary>
    [DataContract]
    public class VersionNumber
    {
        /// <summary>
        /// Single-number form: VersionNumber(7) gives Major -1 and Minor 7, so Version returns 7
        /// and isValid returns true.
        /// </summary>
        public VersionNumber(int version) : this(-1, version)
        {
        }

        public VersionNumber(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        /// <summary>
        /// The default is the (-1, -1) sentinel, which isValid treats as "no version".
        /// </summary>
        public VersionNumber() : this(-1, -1)
        {
        }

        /// <summary>
        /// The explicit DataMember names fix the wire names, so renaming the properties does not
        /// change the serialized form.
        /// </summary>
        [DataMember(Name = "Major")]
        public int Major { get; set; }

        [DataMember(Name = "Minor")]
        public int Minor { get; set; }

        /// <summary>
        /// Alias for Minor, matching the single-number constructor that stores its argument in
        /// Minor.
        /// </summary>
        public int Version { get { return Minor; } }

        public bool isValid()
        {
            // Valid when either part differs from -1: (-1, 0) and (3, -1) are valid, and only (-1,
            // -1) is not.
            return (this.Major != -1 || this.Minor != -1);
        }
    };

    /// <summary>
    /// Declaring data contracts for data faults.
    /// </summary>
    [DataContract]
    public class DataFault
    {
        /// <summary>
        /// These fault classes have no data members, so the fault's type alone tells the client
        /// which error happened; the parameterless constructor is all a fault detail needs here.
        /// </summary>
        public DataFault() { }
    }

    [DataContract]
    public class ArgumentFault
    {
        public ArgumentFault() { }
    }

    [DataContract]
    public class ChunkTransferFault 
    {
        public ChunkTransferFault() { }
    }
}

namespace DataStorage.Local
{
    /// <summary>
    /// Declaring data contracts for local fault.
    /// </summary>
    [DataContract]
    public class LocalFault
    {
        /// <summary>
        /// Like the data faults above, these local and sync faults carry no payload and are told
        /// apart only by type.
        /// </summary>
        public LocalFault() { }
    }

    [DataContract]
    public class DataSyncFault
    {
        public DataSyncFault() { }
    }

    [DataContract]
    public class CentralServerCommunicationFault
    {
        public CentralServerCommunicationFault() { }
    }

    [DataContract]
    public class FileSyncStatusFault
    {
        public FileSyncStatusFault() { }
    }
}

namespace DataStorage.Locks
{
    /// <summary>
    /// Declaring data contracts for faults related to admin locks processing
    /// </summary>
    [DataContract]
    public class AdminLockDBFault
    {
        /// <summary>
        /// Admin-lock faults split the lock-database failures into missing, corrupted, contention
        /// and busy cases, each as its own empty type.
        /// </summary>
        public AdminLockDBFault() { }
    }

    [DataContract]
    public class AdminLockDBMissingFault
    {
        public AdminLockDBMissingFault() { }
    }

    [DataContract]
    public class AdminLockDBCorruptedFault
    {
        public AdminLockDBCorruptedFault() { }
    }

    [DataContract]
    public class AdminLockDBContentionFault
    {
        public AdminLockDBContentionFault() { }
    }

    [DataContract]
    public class AdminLockBusyOnModelFault
    {
        public AdminLockBusyOnModelFault() { }
    }

    /// <summary>
    /// Declaring data contracts for faults related to locks processing.
    /// </summary>
    [DataContract]
    public class DataLockFault
    {
        /// <summary>
        /// Data-lock faults follow the same pattern as the admin-lock ones, plus a separate type
        /// for a missing model.
        /// </summary>
        public DataLockFault() { }
    }

    [DataContract]
    public class DataLockMissingFault
    {
        public DataLockMissingFault() { }
    }

    [DataContract]
    public class DataLockCorruptedFault
    {
        public DataLockCorruptedFault() { }
    }

    [DataContract]
    public class DataLockContentionFault
    {
        public DataLockContentionFault() { }
    }

    [DataContract]
    public class DataLockBusyFault
    {
        public DataLockBusyFault() { }
    }

    [DataContract]
    public class DataStorageModelMissingFault
    {
        public DataStorageModelMissingFault() { }
    }

    /// <summary>
    /// Declaring data contracts for faults related to permission lock processing.
    /// </summary>
    [DataContract]
    public class PermissionLockFault
    {
        /// <summary>
        /// Permission-lock faults repeat the missing, corrupted, contention and busy split, again
        /// with no fields.
        /// </summary>
        public PermissionLockFault() { }
    }

    /// <summary>
    /// Declaring data contracts for faults related to permission lock processing.
    /// </summary>
    [DataContract]
    public class PermissionLockMissingFault
    {
        public PermissionLockMissingFault() { }
    }
    /// <summary>
    /// Declaring data contracts for faults related to permission lock processing.
    /// </summary>
    [DataContract]
    public class PermissionLockCorruptedFault
    {
        public PermissionLockCorruptedFault() { }
    }
    /// <summary>
    /// Declaring data contracts for faults related to permission lock processing.
    /// </summary>
    [DataContract]
    public class PermissionLockContentionFault
    {
        public PermissionLockContentionFault() { }
    }
    /// <summary>
    /// Declaring data contracts for faults related to permission lock processing.
    /// </summary>
    [DataContract]
    public class PermissionLockBusyFault
    {
        public PermissionLockBusyFault() { }
    }
}

namespace DataStorage.Permissions
{
    /// <summary>
    /// Static helpers that turn permission objects into gzip-compressed byte arrays and back, plus
    /// whole-file gzip copy helpers. A compressed collection holds the serialized items back to
    /// back with no count or separators.
    /// </summary>
    public static class CompressionUtil
    {
        /// <summary>
        /// Every BinaryWriter and BinaryReader in this class is built with this encoding, so it
        /// governs how strings are written. Because it is a public static field, reassigning it
        /// between a compress and a decompress call would make the reader misread strings.
        /// </summary>
        public static Encoding ENCODING = Encoding.Unicode;

        #region Compress methods

        /// <summary>
        /// Returns null for a null table; otherwise returns the table's serialize output,
        /// gzip-compressed. decompressUserTable reverses it.
        /// </summary>
        public static byte[] compressUserTable(UserTable userTable)
        {
            if (null == userTable)
                return null;

            byte[] compressedUserTable = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    userTable.serialize(writer);
                    // Closing the writer also closes the GZipStream, which writes its final block
                    // and footer into memoryStream. ToArray still works on the closed
                    // MemoryStream, so it returns the complete gzip data; calling ToArray before
                    // this Close would return truncated output. The same order appears in every
                    // compress method below.
                    writer.Close();
                    compressedUserTable = memoryStream.ToArray();
                }
            }

            return compressedUserTable;
        }

        /// <summary>
        /// Writes each name in list order with nothing between them, so decompressUserNameList can
        /// only stop at the end of the stream. An empty list still yields a non-null array holding
        /// just the gzip framing.
        /// </summary>
        public static byte[] compressUserNameList(IList<UserName> usernames)
        {
            if (null == usernames)
                return null;

            byte[] compressedUsernames = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    for (int i = 0; i < usernames.Count; ++i)
                        usernames[i].serialize(writer);

                    writer.Close();
                    compressedUsernames = memoryStream.ToArray();
                }
            }
            return compressedUsernames;
        }

        /// <summary>
        /// Same back-to-back layout as the name list, in the collection's enumeration order;
        /// decompressInvariantElementIdCollection reads it back.
        /// </summary>
        public static byte[] compressInvariantElementIdCollection(ICollection<InvariantElementId> invariantElementIds)
        {
            if (null == invariantElementIds)
                return null;

            byte[] compressedInvariantElemIdCollection = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    foreach (InvariantElementId elemId in invariantElementIds)
                        elemId.serialize(writer);

                    writer.Close();
                    compressedInvariantElemIdCollection = memoryStream.ToArray();
                }
            }
            return compressedInvariantElemIdCollection;
        }

        /// <summary>
        /// Same layout for workset ids; decompressWorksetElementIdCollection reads it back.
        /// </summary>
        public static byte[] compressWorksetElementIdCollection(ICollection<WorksetElementId> worksetElementIds)
        {
            if (null == worksetElementIds)
                return null;

            byte[] compressedWorksetElementIdCollection = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    foreach (WorksetElementId worksetId in worksetElementIds)
                        worksetId.serialize(writer);

                    writer.Close();
                    compressedWorksetElementIdCollection = memoryStream.ToArray();
                }
            }
            return compressedWorksetElementIdCollection;
        }

        /// <summary>
        /// Same layout for snapshots; decompressKingElementSnapshotCollection reads it back.
        /// </summary>
        public static byte[] compressKingElementSnapshotCollection(ICollection<KingElementSnapshot> kingElementSnapshots)
        {
            if (null == kingElementSnapshots)
                return null;

            byte[] compressedKingElementSnapshotCollection = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    foreach (KingElementSnapshot kingElemSnapshot in kingElementSnapshots)
                        kingElemSnapshot.serialize(writer);

                    writer.Close();
                    compressedKingElementSnapshotCollection = memoryStream.ToArray();
                }
            }
            return compressedKingElementSnapshotCollection;
        }

        /// <summary>
        /// Shared body for the element and workset record wrappers. The bytes hold only what each
        /// record's serialize writes, with no marker of which kind of record it was.
        /// </summary>
        private static byte[] compressPermissionRecordCollection(ICollection<PermissionRecord> permissionRecords)
        {
            if (null == permissionRecords)
                return null;

            byte[] compressedPermissionRecordCollection = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    foreach (PermissionRecord permissionRecord in permissionRecords)
                        permissionRecord.serialize(writer);

                    writer.Close();
                    compressedPermissionRecordCollection = memoryStream.ToArray();
                }
            }
            return compressedPermissionRecordCollection;
        }

        /// <summary>
        /// Because the element and workset forms share one byte layout, the reader must use the
        /// matching decompress method. decompressElementPermissionRecordCollection pre-builds each
        /// record with an InvariantElementId and ElementPermissionInfo before deserializing into
        /// it.
        /// </summary>
        public static byte[] compressElementPermissionRecordCollection(ICollection<PermissionRecord> elemPermissionRecords)
        {
            return compressPermissionRecordCollection(elemPermissionRecords);
        }

        /// <summary>
        /// Counterpart of the element wrapper; read back with
        /// decompressWorksetPermissionRecordCollection, which pre-builds records with
        /// WorksetElementId and WorksetPermissionInfo.
        /// </summary>
        public static byte[] compressWorksetPermissionRecordCollection(ICollection<PermissionRecord> worksetPermissionRecords)
        {
            return compressPermissionRecordCollection(worksetPermissionRecords);
        }

        /// <summary>
        /// Compresses one request; decompressElementPermissionRequest reads exactly one request
        /// back.
        /// </summary>
        public static byte[] compressElementPermissionRequest(ElementPermissionRequest elemPermRequest)
        {
            if (null == elemPermRequest)
                return null;

            byte[] compressedelemPermRequest = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {
                    elemPermRequest.serialize(writer);
                    writer.Close();
                    compressedelemPermRequest = memoryStream.ToArray();
                }
            }
            return compressedelemPermRequest;
        }

        /// <summary>
        /// Walks the list by index, so requests keep their list order in the output;
        /// decompressElementPermissionRequestList restores that order.
        /// </summary>
        public static byte[] compressElementPermissionRequestList(IList<ElementPermissionRequest> elemPermRequestList)
        {
            if (null == elemPermRequestList)
                return null;

            byte[] compressedelemPermRequestList = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(compressionStream, ENCODING))
                {

                    for (int cnt = 0; cnt < elemPermRequestList.Count; ++cnt)
                    {
                        elemPermRequestList[cnt].serialize(writer);
                    }

                    writer.Close();
                    compressedelemPermRequestList = memoryStream.ToArray();
                }
            }
            return compressedelemPermRequestList;
        }

        /// <summary>
        /// Compresses a PermissionsUpdates object into a CompressedPermissionsUpdates object
        /// to reduce payload size for WCF transition.
        /// </summary>
        /// <param name="permsUpdates">Non-compressed PermissionsUpdates object</param>
        /// <returns>Compressed data for the Permissions Updates</returns>
        public static CompressedPermissionsUpdates compressPermissionsUpdates(PermissionsUpdates permsUpdates)
        {
            // A null argument gives null. Otherwise each member is compressed on its own, and a
            // null collection becomes a null byte array. On the receiving side a null array makes
            // the decompress call return false, so that member is left as a new PermissionsUpdates
            // has it rather than becoming an empty list.
            if (null == permsUpdates)
                return null;

            // Create the object to store the compressed data.
            CompressedPermissionsUpdates compressedPermsUpdates = new CompressedPermissionsUpdates();

            // Process the updated element permissions.
            compressedPermsUpdates.UpdatedElementPermissionRecordsData = compressElementPermissionRecordCollection(permsUpdates.UpdatedElementPermissionRecords);

            // Process the non-existent element ids.
            compressedPermsUpdates.NonexistentElementIdsData = compressInvariantElementIdCollection(permsUpdates.NonexistentElementIds);

            // Process the updated workset permissions.
            compressedPermsUpdates.UpdatedWorksetPermissionRecordsData = compressWorksetPermissionRecordCollection(permsUpdates.UpdatedWorksetPermissionRecords);

            // Process the non-existent workset ids.
            compressedPermsUpdates.NonexistentWorksetElementIdsData = compressWorksetElementIdCollection(permsUpdates.NonexistentWorksetElementIds);

            // Procces the request list.
            compressedPermsUpdates.RequestListData = compressElementPermissionRequestList(permsUpdates.RequestList);

            // Process the local user table.
            compressedPermsUpdates.UserTableData = compressUserTable(permsUpdates.UserTable);

            // Process the new usernames.
            compressedPermsUpdates.NewUsersData = compressUserNameList(permsUpdates.NewUsers);
                        
            // Process the "HasRemovedAll" flag.
            compressedPermsUpdates.HasRemovedAll = permsUpdates.HasRemovedAll;
            
            return compressedPermsUpdates;
        }

        /// <summary>
        /// Compresses a srcFilePath file path into a destFilePath file path. 
        /// </summary>
        /// <param name="srcFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        /// <returns>Success state</returns>
        public static bool compressFile(string srcFilePath, string destFilePath)
        {
            if (String.IsNullOrEmpty(srcFilePath) || String.IsNullOrEmpty(destFilePath))
                return false;

            try
            {
                using (FileStream sourceStream = new FileStream(srcFilePath, FileMode.Open,
                    FileAccess.Read))
                using (FileStream destinationStream = new FileStream(destFilePath, FileMode.Create,
                    FileAccess.Write))
                using (GZipStream compressionStream = new GZipStream(destinationStream, CompressionMode.Compress))
                using (BinaryReader reader = new BinaryReader(sourceStream))
                using (BinaryWriter writer = new BinaryWriter(compressionStream))
                {
                    // ReadBytes returns a shorter array near the end and an empty one at end of
                    // file, which ends the loop. For example, a 10000-byte file is read as 4096,
                    // 4096, 1808 and then 0 bytes.
                    for (byte[] buffer = reader.ReadBytes(4096); buffer.Length  > 0; buffer = reader.ReadBytes(4096))
                        writer.Write(buffer);

                    // Flush pushes the writer's data into the GZipStream. The gzip footer is
                    // written only when the using block disposes the writer, which closes the
                    // compression stream and then the destination file.
                    writer.Flush();
                } 
            }
            catch(System.Exception)
            {
                return false;
            }
           
            return true;
        }
        #endregion

        #region Decompress methods

        /// <summary>
        /// Returns null for null input; otherwise fills a new table with exactly one deserialize
        /// call. Errors from corrupt gzip data or a short stream are not caught and reach the
        /// caller.
        /// </summary>
        public static UserTable decompressUserTable(byte[] userTableData)
        {
            if (null == userTableData)
                return null;

            UserTable decompressedUserTable = new UserTable();

            using (MemoryStream memoryStream = new MemoryStream(userTableData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                decompressedUserTable.deserialize(reader);                
            }

            return decompressedUserTable;
        }

        /// <summary>
        /// Returns false only when the data is null. Otherwise it appends the decoded names to the
        /// caller's list without clearing it first and returns true, even when the stream held no
        /// names.
        /// </summary>
        public static bool decompressUserNameList(byte[] usernamesData, IList<UserName> usernames)
        {
            if (null == usernamesData)
                return false;
            
            using (MemoryStream memoryStream = new MemoryStream(usernamesData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                UserName userName;

                // deserialize objects until no more data is there
                while (true)
                {
                    try
                    {
                        userName = new UserName();
                        userName.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there.
                    }

                    // Adding only after deserialize succeeds means a half-read name never reaches
                    // the list.
                    usernames.Add(userName);
                }                
            }
            return true;
        }

        /// <summary>
        /// Same read-until-end pattern as decompressUserNameList, appending ids to the caller's
        /// collection.
        /// </summary>
        public static bool decompressInvariantElementIdCollection(byte[] invariantElementIdsData, ICollection<InvariantElementId> invariantElementIds)
        {
            if (null == invariantElementIdsData)
                return false;
            
            using (MemoryStream memoryStream = new MemoryStream(invariantElementIdsData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                InvariantElementId elemId;

                // deserialize objects until no more data is there
                while (true)
                {
                    try
                    {
                        elemId = new InvariantElementId();
                        elemId.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there.
                    }

                    invariantElementIds.Add(elemId);
                }                
            }
            return true;
        }

        /// <summary>
        /// Same read-until-end pattern, appending workset ids to the caller's collection.
        /// </summary>
        public static bool decompressWorksetElementIdCollection(byte[] worksetElementIdsData, ICollection<WorksetElementId> worksetElementIds)
        {
            if (null == worksetElementIdsData)
                return false;
            
            using (MemoryStream memoryStream = new MemoryStream(worksetElementIdsData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                WorksetElementId worksetId;

                // deserialize objects until no more data is there
                while (true)
                {
                    try
                    {
                        worksetId = new WorksetElementId();
                        worksetId.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there.
                    }

                    worksetElementIds.Add(worksetId);
                }                
            }
            return true;
        }

        /// <summary>
        /// Same read-until-end pattern, appending snapshots to the caller's collection.
        /// </summary>
        public static bool decompressKingElementSnapshotCollection(byte[] kingElementSnapshotsData, ICollection<KingElementSnapshot> kingElementSnapshots)
        {
            if (null == kingElementSnapshotsData)
                return false;
            
            using (MemoryStream memoryStream = new MemoryStream(kingElementSnapshotsData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                KingElementSnapshot kingSnapshot;
                
                // deserialize objects until no more data is there
                while (true) 
                {
                    try 
                    {
                        kingSnapshot = new KingElementSnapshot();
                        kingSnapshot.deserialize(reader);
                    }
                    catch (EndOfStreamException) 
                    {
                        break;          // Break when no more data is there.
                    }
                    
                    kingElementSnapshots.Add(kingSnapshot);
                }                
            }
            return true;            
        }
        
        /// <summary>
        /// Appends element permission records to the caller's collection and returns false only for
        /// null data.
        /// </summary>
        public static bool decompressElementPermissionRecordCollection(byte[] elementPermissionRecordsData, ICollection<PermissionRecord> elementPermissionRecords)
        {
            if (null == elementPermissionRecordsData)
                return false;
            
            using (MemoryStream memoryStream = new MemoryStream(elementPermissionRecordsData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                PermissionRecord elemPermRec;
                
                // deserialize objects until no more data is there
                while (true) 
                {
                    try 
                    {
                        // The record is built with element-typed id and info objects before
                        // deserialize fills them. That pre-built typing is the only thing that
                        // separates this format from the workset one.
                        elemPermRec = new PermissionRecord(new InvariantElementId(), new ElementPermissionInfo());
                        elemPermRec.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there
                    }
                    
                    elementPermissionRecords.Add(elemPermRec);
                }
            }
            return true;
        }       
        
        /// <summary>
        /// Workset counterpart of the element record reader: same loop, but each record is
        /// pre-built with workset-typed parts.
        /// </summary>
        public static bool decompressWorksetPermissionRecordCollection(byte[] worksetPermissionRecordsData, ICollection<PermissionRecord> worksetPermissionRecords)
        {
            if (null == worksetPermissionRecordsData)
                return false;

            using (MemoryStream memoryStream = new MemoryStream(worksetPermissionRecordsData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                PermissionRecord worksetPermRec = null;

                // deserialize objects until no more data is there
                while (true)
                {
                    try
                    {
                        worksetPermRec = new PermissionRecord(new WorksetElementId(), new WorksetPermissionInfo());
                        worksetPermRec.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there.
                    }

                    worksetPermissionRecords.Add(worksetPermRec);
                }
                
            }
            return true;
        }

        /// <summary>
        /// Returns null for null data. Otherwise it deserializes exactly one request; the return
        /// inside the using block still disposes the reader and streams before the method exits.
        /// </summary>
        public static ElementPermissionRequest decompressElementPermissionRequest(byte[] elemPermRequestData)
        {
            if (null == elemPermRequestData)
                return null;

            using (MemoryStream memoryStream = new MemoryStream(elemPermRequestData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                ElementPermissionRequest elemPermRequest = new ElementPermissionRequest();
                elemPermRequest.deserialize(reader);
 
                return elemPermRequest;
            }
        }

        /// <summary>
        /// Read-until-end loop for a request list, appending in stream order to the caller's list.
        /// </summary>
        public static bool decompressElementPermissionRequestList(byte[] elementPermissionRequestListData, IList<ElementPermissionRequest> elementPermissionRequestList)
        {
            if (null == elementPermissionRequestListData)
                return false;

            using (MemoryStream memoryStream = new MemoryStream(elementPermissionRequestListData, false))
            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressionStream, ENCODING))
            {
                ElementPermissionRequest elemPermRequest;

                // deserialize objects until no more data is there
                while (true)
                {
                    try
                    {
                        elemPermRequest = new ElementPermissionRequest();
                        elemPermRequest.deserialize(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        break;          // Break when no more data is there.
                    }

                    elementPermissionRequestList.Add(elemPermRequest);
                }

            }
            return true;
        }

        /// <summary>
        /// Decompresses a CompressedPermissionsUpdates object into a PermissionsUpdates object
        /// to continue processing.
        /// </summary>
        /// <param name="compressedPermsUpdates">Compressed data for the Permissions Updates</param>
        /// <returns>Non-compressed PermissionsUpdates object</returns>
        public static PermissionsUpdates decompressPermissionsUpdates(CompressedPermissionsUpdates compressedPermsUpdates)
        {
            // Mirrors compressPermissionsUpdates member by member. Each collection is assigned
            // only when its decompress call returned true, that is, when the compressed array was
            // non-null.
            if (null == compressedPermsUpdates)
                return null;

            // Create the object to return the decompressed data.
            PermissionsUpdates permsUpdates = new PermissionsUpdates();

            // process updated elements permissions
            List<PermissionRecord> updatedElementPermissionRecords = new List<PermissionRecord>();
            bool bDecompressed = decompressElementPermissionRecordCollection(
                compressedPermsUpdates.UpdatedElementPermissionRecordsData, updatedElementPermissionRecords);    
            if (bDecompressed)
                permsUpdates.UpdatedElementPermissionRecords = updatedElementPermissionRecords;
            
            // process the nonexistent elements ids
            List<InvariantElementId> nonexistentIds = new List<InvariantElementId>();
            bDecompressed = decompressInvariantElementIdCollection(
                compressedPermsUpdates.NonexistentElementIdsData, nonexistentIds);
            if (bDecompressed)
                permsUpdates.NonexistentElementIds = nonexistentIds;            
            
            // process updated worksets permissions
            List<PermissionRecord> updatedWorksetPermissionRecords = new List<PermissionRecord>();
            bDecompressed = decompressWorksetPermissionRecordCollection(
                compressedPermsUpdates.UpdatedWorksetPermissionRecordsData, updatedWorksetPermissionRecords);
            if (bDecompressed)
                permsUpdates.UpdatedWorksetPermissionRecords = updatedWorksetPermissionRecords;
            
            // process the nonexistent worksets ids
            List<WorksetElementId> nonexistentWorksetIds = new List<WorksetElementId>();
            bDecompressed = decompressWorksetElementIdCollection(
                compressedPermsUpdates.NonexistentWorksetElementIdsData, nonexistentWorksetIds);
            if (bDecompressed)
                permsUpdates.NonexistentWorksetElementIds = nonexistentWorksetIds;


            // process the request list
            List<ElementPermissionRequest> requestList = new List<ElementPermissionRequest>();
            bDecompressed = decompressElementPermissionRequestList(
                compressedPermsUpdates.RequestListData, requestList);
            if (bDecompressed)
                permsUpdates.RequestList = requestList;


            // process the  UserTable
            permsUpdates.UserTable = decompressUserTable(compressedPermsUpdates.UserTableData);

            // process the  New Users
            List<UserName> newUsers = new List<UserName>();
            bDecompressed = decompressUserNameList(
                compressedPermsUpdates.NewUsersData, newUsers);
            if (bDecompressed)
                permsUpdates.NewUsers = newUsers;

            // process the Remove All flag
            permsUpdates.HasRemovedAll = compressedPermsUpdates.HasRemovedAll;

            return permsUpdates;
        }

        /// <summary>
        /// Decompresses a srcFilePath file path into a destFilePath file path. 
        /// </summary>
        /// <param name="srcFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        public static bool decompressFile(string srcFilePath, string destFilePath)
        {
            // Returns false for a null or empty path or on any exception, including invalid gzip
            // data met during the copy. FileMode.Create overwrites the destination.
            if (String.IsNullOrEmpty(srcFilePath) || String.IsNullOrEmpty(destFilePath))
                return false;

            try
            {
                using (FileStream sourceStream = new FileStream(srcFilePath, FileMode.Open,
                    FileAccess.Read))
                using (GZipStream compressionStream = new GZipStream(sourceStream, CompressionMode.Decompress))
                using (FileStream destinationStream = new FileStream(destFilePath, FileMode.Create,
                    FileAccess.Write))
                using (BinaryReader reader = new BinaryReader(compressionStream))
                using (BinaryWriter writer = new BinaryWriter(destinationStream))
                {
                    // Same 4096-byte copy loop as compressFile, but reading decompressed bytes;
                    // the decompressed length need not be a multiple of 4096, and the final short
                    // read is written before the empty read ends the loop.
                    for (byte[] buffer = reader.ReadBytes(4096); buffer.Length > 0; buffer = reader.ReadBytes(4096))
                        writer.Write(buffer);

                    writer.Flush();
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Pairs a permission request id with a set of element ids. Ordering uses the request id alone,
    /// while equality needs both the id and the set to match.
    /// </summary>
    [DataContract]
    public class GrantOrDenyRequest : IComparable<GrantOrDenyRequest>, System.ICloneable
    {
        /// <summary>
        /// The fields are serialized under their own member names, since the DataMember attributes
        /// give no Name.
        /// </summary>
        [DataMember]
        private PermissionRequestId mRequestId;

        [DataMember]
        private InvariantElementIdSet mElemIds;

        public GrantOrDenyRequest()
        {
            // The default instance holds a new id and an empty set rather than nulls, so assign
            // and Clone can run on it at once.
            mRequestId = new PermissionRequestId();
            mElemIds = new InvariantElementIdSet();
        }

        /// <summary>
        /// Stores a clone of reqId and a new set built from elemIds rather than the caller's
        /// objects. A null reqId throws NullReferenceException at the Clone call.
        /// </summary>
        public GrantOrDenyRequest(PermissionRequestId reqId, InvariantElementIdSet elemIds)
        {
            mRequestId = reqId.Clone() as PermissionRequestId;
            mElemIds = new InvariantElementIdSet(elemIds);
        }

        /// <summary>
        /// Replaces the id with a clone of other's id, but keeps this object's own set instance and
        /// only refills it. A reference taken earlier through ElementIdSet sees the new contents.
        /// </summary>
        public void assign(GrantOrDenyRequest other)
        {
            mRequestId = other.mRequestId.Clone() as PermissionRequestId;
            mElemIds.Clear();
            foreach (InvariantElementId elemId in other.mElemIds)
                mElemIds.Add(elemId);
        }

        /// <summary>
        /// Unlike the constructor, the setter stores the given reference without cloning it.
        /// </summary>
        public PermissionRequestId RequestId
        {
            get { return mRequestId; }
            set { mRequestId = value; }
        }

        /// <summary>
        /// The getter exposes the live set, so changes made through it change this request.
        /// </summary>
        public InvariantElementIdSet ElementIdSet
        {
            get { return mElemIds; }
            set { mElemIds = value; }
        }

        /// <summary>
        /// A null other sorts below any request. Two requests with the same id but different
        /// element sets compare as 0 while Equals returns false.
        /// </summary>
        public int CompareTo(GrantOrDenyRequest other)
        {
            if (object.ReferenceEquals(other, null))
                return 1;

            return this.mRequestId.CompareTo(other.mRequestId);
        }

        /// <summary>
        /// The as cast makes objects of unrelated types, and null, unequal rather than throwing.
        /// </summary>
        public override bool Equals(object obj)
        {
            GrantOrDenyRequest other = obj as GrantOrDenyRequest;
            if (object.ReferenceEquals(other, null))
                return false;

            return this.mRequestId.Equals(other.mRequestId) && this.mElemIds.Equals(other.mElemIds);
        }

        public override int GetHashCode()
        {
            // Hashing only the id is consistent with Equals, because equal requests always share
            // an id.
            return this.mRequestId.GetHashCode();
        }

        /// <summary>
        /// Builds an empty request and copies into it through assign, so the copy gets a cloned id
        /// and its own set holding the same element ids.
        /// </summary>
        public object Clone()
        {
            GrantOrDenyRequest copy = new GrantOrDenyRequest();
            copy.assign(this);
            return copy;
        }

    }

    /// <summary>
    /// Data contract grouping the permission changes to apply in one call: snapshot collections,
    /// workset id collections, grant and deny request lists, two flags and a count.
    /// </summary>
    [DataContract]
    public class PermissionsChanges
    {
        /// <summary>
        /// DataMember sits on the private fields, so the serialized names are the field names, such
        /// as mElementsToBorrow, not the property names.
        /// </summary>
        [DataMember]
        private ICollection<KingElementSnapshot> mElementsToBorrow;

        [DataMember]
        private ICollection<KingElementSnapshot> mElementsToSelfBorrow;
        
        [DataMember]
        private ICollection<KingElementSnapshot> mElementsToRelinquish;

        [DataMember]
        private ICollection<WorksetElementId> mWorksetsToAcquire;
        
        [DataMember]
        private ICollection<WorksetElementId> mWorksetsToRelinquish;

        [DataMember]
        private IList<GrantOrDenyRequest> mRequestsToGrant;

        [DataMember]
        private IList<GrantOrDenyRequest> mRequestsToDeny;

        [DataMember]
        private bool mToPlaceRequest;

        [DataMember]
        private bool mToRemoveAllPermissions;

        [DataMember]
        private int mUserCount;
        
        /// <summary>
        /// Leaves every collection null, both flags false and mUserCount 0. Callers must assign the
        /// collections before anything enumerates them.
        /// </summary>
        public PermissionsChanges()
        {

        }

        /// <summary>
        /// This and the following properties hand out and store references directly, with no
        /// copying, so a caller's collection stays shared with this object.
        /// </summary>
        public ICollection<KingElementSnapshot> ElementsToBorrow
        {
            get { return mElementsToBorrow; }
            set { mElementsToBorrow = value; }
        }

        public ICollection<KingElementSnapshot> ElementsToSelfBorrow
        {
            get { return mElementsToSelfBorrow; }
            set { mElementsToSelfBorrow = value; }
        }

        public ICollection<KingElementSnapshot> ElementsToRelinquish
        {
            get { return mElementsToRelinquish; }
            set { mElementsToRelinquish = value; }
        }
        
        public ICollection<WorksetElementId> WorksetsToAcquire
        {
            get { return mWorksetsToAcquire; }
            set { mWorksetsToAcquire = value; }
        }
        
        public ICollection<WorksetElementId> WorksetsToRelinquish
        {
            get { return mWorksetsToRelinquish; }
            set { mWorksetsToRelinquish = value; }
        }

        public IList<GrantOrDenyRequest> RequestsToGrant
        {
            get { return mRequestsToGrant; }
            set { mRequestsToGrant = value; }
        }
 
        public IList<GrantOrDenyRequest> RequestsToDeny
        {
            get { return mRequestsToDeny; }
            set { mRequestsToDeny = value; }
        }
 
        /// <summary>
        /// Plain flag with no link to the collections; nothing here checks it against
        /// RequestsToGrant or RequestsToDeny.
        /// </summary>
        public bool ToPlaceRequest
        {
            get { return mToPlaceRequest; }
            set { mToPlaceRequest = value; }
        }

        public bool ToRemoveAllPermissions
        {
            get { return mToRemoveAllPermissions; }
            set { mToRemoveAllPermissions = value; }
        }

        /// <summary>
        /// Plain serialized count; nothing here derives it from or checks it against the
        /// collections.
        /// </summary>
        public int UserCount
        {
            get { return mUserCount; }
            set { mUserCount = value; }
        }

    }
}
