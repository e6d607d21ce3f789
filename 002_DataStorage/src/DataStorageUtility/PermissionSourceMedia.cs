namespace DataStorageUtility
{
    /// <summary>
    /// Medium of the permission stores. The member names are the symbols that
    /// PermissionsCastle.config defines with &lt;?define ...?&gt; to choose the medium.
    /// </summary>
    public enum PermissionSourceMedia
    {
        SQLite,
        File
    }
}
