using System.Collections.Generic;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Element permission source interface.
    /// </summary>
    public interface IElementPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all the records from the permission source.
        /// </summary>
        /// <param name="readPermRecords"> Records that will be read and saved. If the list already contains some
        /// record with the same id, duplicated records will not be added. </param>
        /// <returns> Number of records read. </returns>
        int readAll(ICollection<PermissionRecord> readPermRecords);

        /// <summary>
        /// Read a single record from the permission source
        /// </summary>
        /// <param name="toReadId"> Id of the element record that will be read. </param>
        /// <returns> The permission record if found, null otherwise. </returns>
        PermissionRecord readRecord(InvariantElementId toReadId);

        /// <summary>
        /// Read multiple records from the permission source.
        /// </summary>
        /// <param name="toReadIds"> Ids of permission records that will be read. </param>
        /// <param name="readPermRecords"> Permission records read, empty if none have been found. </param>
        /// <param name="unReadIds"> Ids of permission records that could not be found. </param>
        /// <returns> Number of read records. </returns>
        int readRecords(ICollection<InvariantElementId> toReadIds,
                                            ICollection<PermissionRecord> readPermRecords,
                                            ICollection<InvariantElementId> unReadIds);

        /// <summary>
        /// Reads all the altered elements added after the lastCommonEpisodeId.
        /// This is a very specific function for Syncing only. We might need to move it elsewhere if any future use is required.
        /// </summary>
        /// <param name="lastCommonEpisodeId">The episode Id to record the modification. Any date before this epsiode Id is ignored.</param>
        /// <param name="checkedOutElements">Elements that are checked out after lastCommonEpisodeId</param>
        /// <param name="updatedElements">Updated elements are elements that are currently checked in but overall are either checked in then out
        /// or just checked in again after or newly add after lastCommonEpisodeId</param>
        /// <param name="deletedElements">List of Ids to deleted elements during that period. </param>
        void readUpdatedRecords(EpisodeId lastCommonEpisodeId, ICollection<PermissionRecord> checkedOutElements, 
                                                ICollection<PermissionRecord> updatedElements, 
                                                    ICollection<InvariantElementId> deletedElements);

        /// <summary>
        /// Write all the altered records (current updated records which are not yet checked in and that are not local changes)
        /// </summary>
        /// <param name="modifiedRecordsList">Set of Updates. This update set includes all the new modifications that moves the 
        /// state of the Element to checked in, checked out,etc. </param>
        /// <param name="newRecordsList">Collections of new elements added after lastCommonEpisodeId</param>
        /// <param name="deletedRecordsList">Collections of deleted elements during that period. </param>
        void writeUpdatedRecords(ICollection<PermissionRecord> modifiedRecordsList, 
                                                        ICollection<PermissionRecord> newRecordsList,
                                                            ICollection<PermissionRecord> deletedRecordsList);

        /// <summary>
        /// Write element permission records to the permission source. If records with the same ids are already
        /// existing, they will be updated.
        /// </summary>
        /// <param name="toWritePermRecords"> All the records that will be written. </param>
        void writeRecords(ICollection<PermissionRecord> toWritePermRecords);

        /// <summary>
        /// Delete element permission records from the permission source.
        /// </summary>
        /// <param name="toDeleteRecords"> All the records that will be deleted. </param>
        void deleteRecords(ICollection<PermissionRecord> toDeleteRecords);

        /// <summary>
        /// Write all the element permission records to the permission source. All the previous records
        /// are deleted.
        /// </summary>
        /// <param name="toWritePermRecords"> All the records that will be written. </param>
        void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords);

        /// <summary>
        /// Write all the element permission records to a specified file.
        /// </summary>
        /// <param name="strFileName"> Destination file name. </param>
        /// <returns> True if succeed, false otherwise. </returns>
        bool writeAllRecordsToFile(string strFileName);
    }
}
