using System.IO;

namespace DataStorageUtility
{
    /// <summary>
    /// File names of the lock databases: a model's, relative to its storage folder, one per lock
    /// kind (the permissions lock lives in the model's permissions folder), and the admin lock
    /// database's, which sits in the storage root.
    /// </summary>
    public static class DataStorageLockDBUtils
    {
        public static string GetModelLockDBName(ModelLockKind lockKind)
        {
            if (lockKind == ModelLockKind.Permissions)
                return Path.Combine(DataStorageUtils.modelPermissionsFolderName(), "PermissionsLock.lck");
            return lockKind + "Lock.lck";
        }

        public static string getAdminLockDBName()
        {
            return "AdminLock.lck";
        }
    }
}
