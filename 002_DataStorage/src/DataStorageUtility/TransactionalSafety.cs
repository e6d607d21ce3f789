using System.IO;
using DataStorage.Permissions;
using DataStorageDataContract;

namespace DataStorageUtility
{
    /// <summary>
    /// With transactional safety on (ServerDebugMode), a user who locks permissions for writing
    /// works on copies of the shared stores in a permissions folder of the user's own, under the
    /// model; commit copies them back to the shared stores. With it off, writes go straight to
    /// the shared stores and these steps do nothing.
    /// </summary>
    public static class TransactionalSafety
    {
        /// <summary>
        /// The user's data folder under the model, where the user's uploads arrive and the user's
        /// permissions folder is.
        /// </summary>
        public static string UserModelDataPath(ServiceModelSessionToken sessionToken)
        {
            return Path.Combine(DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath),
                "Users", sessionToken.UserName.ToString());
        }

        private static string userPermissionsPath(ServiceModelSessionToken sessionToken)
        {
            return Path.Combine(UserModelDataPath(sessionToken), DataStorageUtils.modelPermissionsFolderName());
        }

        public static void CreatePermissionsFolder(ServiceModelSessionToken sessionToken)
        {
            if (ServerDebugMode.IsTransactionalSafetyEnabled())
                Directory.CreateDirectory(userPermissionsPath(sessionToken));
        }

        /// <summary>
        /// Where the user's writes to the shared store at sharedPath go.
        /// </summary>
        public static string PermissionFilePathInUsersTransactionalStore(ServiceModelSessionToken sessionToken, string sharedPath)
        {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled())
                return sharedPath;
            return Path.Combine(userPermissionsPath(sessionToken), Path.GetFileName(sharedPath));
        }

        /// <summary>
        /// Makes the user's copies equal to the shared stores; a store that is not shared has no
        /// copy.
        /// </summary>
        public static void CopyPermissionFilesToUserPermissionFolder(ServiceModelSessionToken sessionToken,
            DataStoragePermissionsUtils permissionsUtils)
        {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled())
                return;
            string userFolder = userPermissionsPath(sessionToken);
            for (PermissionType permType = PermissionType.FirstPermissionType; permType <= PermissionType.LastPermissionType; ++permType)
            {
                string sharedPath = permissionsUtils.getPermissionPath(permType);
                string userPath = Path.Combine(userFolder, Path.GetFileName(sharedPath));
                if (File.Exists(sharedPath))
                    File.Copy(sharedPath, userPath, true);
                else
                    File.Delete(userPath);
            }
        }

        /// <summary>
        /// Copies every store in the user's permissions folder over the shared one.
        /// </summary>
        public static void CommitPermissions(ServiceModelSessionToken sessionToken)
        {
            string userFolder = userPermissionsPath(sessionToken);
            if (!ServerDebugMode.IsTransactionalSafetyEnabled() || !Directory.Exists(userFolder))
                return;
            string sharedFolder = DataStorageUtils.getModelPermissionsPathUsingModelPath(sessionToken.ModelPath);
            foreach (string userPath in Directory.GetFiles(userFolder))
                File.Copy(userPath, Path.Combine(sharedFolder, Path.GetFileName(userPath)), true);
        }
    }
}
