using System.Collections.Generic;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Workset permission source interface.
    /// </summary>
    public interface IWorksetPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all the records from the permission source.
        /// </summary>
        /// <param name="readPermRecords"> Records will be read and saved. </param>
        /// <returns> Number of records read </returns>
        int readAll(ICollection<PermissionRecord> readPermRecords);

        /// <summary>
        /// Read a single record from the permission source
        /// </summary>
        /// <param name="toReadId"> Id of the workset element record that will be read. </param>
        /// <returns> The permission record if found, null otherwise. </returns>
        PermissionRecord readRecord(WorksetElementId toReadId);

        /// <summary>
        /// Read multiple records from the permission source.
        /// </summary>
        /// <param name="toReadIds"> Ids of permission records that will be read. </param>
        /// <param name="readPermRecords"> Permission records read, empty if none have been found. </param>
        /// <param name="unReadIds"> Ids of permission records that could not be found. </param>
        /// <returns> Number of read records. </returns>
        int readRecords(ICollection<WorksetElementId> toReadIds,
                                            ICollection<PermissionRecord> readPermRecords,
                                            ICollection<WorksetElementId> unReadIds);

        /// <summary>
        /// Write element permission records to the permission source. If records with the same ids are already
        /// existing, they will be updated.
        /// </summary>
        /// <param name="toWritePermRecords"> All the records that will be written. </param>
        void writeRecords(ICollection<PermissionRecord> toWritePermRecords);

        /// <summary>
        /// Delete workset permission records from the permission source.
        /// </summary>
        /// <param name="toDeleteIds"> Ids of all the records that will be deleted. </param>
        void deleteRecords(ICollection<WorksetElementId> toDeleteIds);

        /// <summary>
        /// Write all the workset permission records to the permission source. All the previous records
        /// are deleted.
        /// </summary>
        /// <param name="toWritePermRecords"> All the records that will be written. </param>
        void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords);
    }
}
