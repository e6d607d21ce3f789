/*
 * Gives the file paths of a model's four permission stores. The constructor fixes the permissions
 * folder and the medium's extension once, so each property only joins a store name to them.
 */
using System;
using System.IO;
using DataStorage.Permissions;

namespace DataStorageUtility
{
    /// <summary>
    /// Paths of a model's four shared permission stores, in its permissions folder; the file
    /// names follow the medium.
    /// </summary>
    public class DataStoragePermissionsUtils
    {
        private readonly string mFolder;
        private readonly string mExtension;

        public DataStoragePermissionsUtils(string modelPath, PermissionSourceMedia media)
        {
            mFolder = DataStorageUtils.getModelPermissionsPathUsingModelPath(modelPath);
            // Any medium other than SQLite gets .dat. For example, SQLite with model path A.model
            // gives Elements.db in the Permissions folder under A.model in the storage root.
            mExtension = media == PermissionSourceMedia.SQLite ? ".db" : ".dat";
        }

        public string ElementPermissionPath { get { return Path.Combine(mFolder, "Elements" + mExtension); } }

        public string WorksetPermissionPath { get { return Path.Combine(mFolder, "Worksets" + mExtension); } }

        public string UserPermissionPath { get { return Path.Combine(mFolder, "Users" + mExtension); } }

        public string RequestPermissionPath { get { return Path.Combine(mFolder, "Requests" + mExtension); } }

        public string getPermissionPath(PermissionType permType)
        {
            switch (permType)
            {
                case PermissionType.User: return UserPermissionPath;
                case PermissionType.Element: return ElementPermissionPath;
                case PermissionType.Workset: return WorksetPermissionPath;
                case PermissionType.Request: return RequestPermissionPath;
                // Any PermissionType other than User, Element, Workset and Request throws instead
                // of yielding a path.
                default: throw new ArgumentOutOfRangeException("permType", permType, null);
            }
        }
    }
}
