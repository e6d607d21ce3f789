/*
 * Resolves where lock database files live: a model's lock database sits in that model's storage
 * folder under a name chosen by lock kind, and the admin lock database sits in the service's
 * default storage path.
 */
namespace DataStorageLocks.LockDatabases {
    using System;

    using DataStorageDataContract;
    using DataStorageUtility;
    using DataStorageUtility.Logging;
    using System.IO;
    using System.Data.SQLite;
    using DataStorageUtility.Settings;
    using DataStorageLocks.Exceptions;

    public static class LockDBUtilities {
        public static string GetModelLockDBPath(string modelPath, ModelLockKind lockKind) {
            string lockDBPath = null;

            // One room for a user per model/application.
            try {
                lockDBPath =
                    Path.Combine(DataStorageUtils.getModelStoragePathUsingModelPath(modelPath),
                    DataStorageLockDBUtils.GetModelLockDBName(lockKind));
            }
            catch (System.Exception ex) {
                // Any failure while resolving the folder or name is rethrown as one exception type
                // carrying the model path and lock kind, with the cause kept as the inner
                // exception.
                throw new DataStorageModelLockDBPathException(
                    modelPath, lockKind, String.Empty, ex);
            }

            return lockDBPath;
        }

        public static string getAdminLockDBPath() {
            // A new settings object is created on every call.
            return Path.Combine(new DataStorageServiceSettings().DefaultStoragePath,
                DataStorageLockDBUtils.getAdminLockDBName());
        }
    }
}
