using System.Collections.Generic;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Permission source interface.
    /// </summary>
    public interface IRequestPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all the permission records from database.
        /// </summary>
        /// <param name="readEPermReqs"> read records </param>
        /// <returns> number of records read </returns>
        int readAll(IList<ElementPermissionRequest> readEPermReqs);

        /// <summary>
        /// Write the given permission records to database.
        /// </summary>
        /// <param name="toWriteEPermReqs"> All the permission records to write </param>
        void writeAll(IList<ElementPermissionRequest> toWriteEPermReqs);

        /// <summary>
        /// Append one specific permission request at the same permission source.
        /// </summary>
        /// <param name="toWriteOneEPermReq"> the permission record </param>
        /// <returns> true if the request is successfully written, false otherwise (such as requestId already exists) </returns>
        bool appendRequest(ElementPermissionRequest toWriteOneEPermReq);
    }
}
