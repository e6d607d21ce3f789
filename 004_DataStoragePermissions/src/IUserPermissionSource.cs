namespace DataStorage.Permissions
{
    /// <summary>
    /// User permission source interface.
    /// </summary>
    public interface IUserPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all the records from the permission source.
        /// </summary>
        /// <param name="userTable"> the read user table. </param>
        void readUserTable(out UserTable userTable);

        /// <summary>
        /// Write the whole user table to the permission source. All the previous records
        /// are deleted.
        /// </summary>
        /// <param name="toWriteUserTable"> All the records that will be written. </param>
        void writeUserTable(UserTable toWriteUserTable);

        /// <summary>
        /// Append one user name at the permission source.
        /// </summary>
        /// <param name="toWriteUserName"> <see cref="DataStorage.Permissions.UserName"/> object </param>
        /// <returns> true if the request is successfully written, false otherwise (such as userName already exists) </returns>
        bool appendUserName(UserName toWriteUserName);
    }
}
