using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataStorageUtility.Settings;

namespace DataStorageUtility
{
    /// <summary>
    /// Maps model and folder paths, which are relative to the storage root and may use either
    /// separator, to their storage folders, and tells models from plain folders. A model is
    /// stored as a folder whose name ends in ModelFolderExtension; folders below it are model
    /// sub-folders.
    /// </summary>
    public static class DataStorageUtils
    {
        public const string ModelFolderExtension = ".model";

        public const string CompressedFileExtension = ".gz";

        private const int OpenRetryCount = 50;
        private const int OpenRetryDelayMs = 100;

        public static string getModelStoragePathUsingModelPath(string modelPath)
        {
            return getFolderStoragePathUsingFolderPath(modelPath);
        }

        /// <summary>
        /// The empty path is the storage root itself, the whole server.
        /// </summary>
        public static string getFolderStoragePathUsingFolderPath(string folderPath)
        {
            string relative = (folderPath ?? String.Empty).Replace('\\', '/').Trim('/');
            return Path.Combine(new DataStorageServiceSettings().DefaultStoragePath, relative);
        }

        public static string modelPermissionsFolderName()
        {
            return "Permissions";
        }

        public static string getModelPermissionsPathUsingModelPath(string modelPath)
        {
            return Path.Combine(getModelStoragePathUsingModelPath(modelPath), modelPermissionsFolderName());
        }

        public static bool isModelFolder(string storagePath)
        {
            return storagePath.TrimEnd('/', '\\').EndsWith(ModelFolderExtension, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(storagePath);
        }

        /// <summary>
        /// True when a folder above storagePath, below the storage root, is a model; owningModel
        /// then receives that model's path relative to the root.
        /// </summary>
        public static bool isModelSubFolder(string storagePath, out string owningModel)
        {
            string root = fullStorageRoot();
            string parent = Path.GetDirectoryName(Path.GetFullPath(storagePath).TrimEnd('/', '\\'));
            while (parent != null && parent.Length > root.Length)
            {
                if (isModelFolder(parent))
                {
                    owningModel = relativeToRoot(root, parent);
                    return true;
                }
                parent = Path.GetDirectoryName(parent);
            }
            owningModel = String.Empty;
            return false;
        }

        /// <summary>
        /// Adds the paths, relative to the storage root, of every model below folderPath; the
        /// empty path stands for the whole server. Model folders are not searched further.
        /// </summary>
        public static void getListOfDescendantModels(string folderPath, List<string> modelPaths)
        {
            string root = fullStorageRoot();
            string start = Path.GetFullPath(getFolderStoragePathUsingFolderPath(folderPath));
            if (Directory.Exists(start))
                addDescendantModels(root, start, modelPaths);
        }

        private static void addDescendantModels(string root, string folder, List<string> modelPaths)
        {
            foreach (string child in Directory.GetDirectories(folder))
            {
                if (isModelFolder(child))
                    modelPaths.Add(relativeToRoot(root, child));
                else
                    addDescendantModels(root, child, modelPaths);
            }
        }

        private static string fullStorageRoot()
        {
            return Path.GetFullPath(new DataStorageServiceSettings().DefaultStoragePath).TrimEnd('/', '\\');
        }

        private static string relativeToRoot(string root, string path)
        {
            return path.Substring(root.Length).Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Opens an existing file, for reading shared with other readers or for writing alone,
        /// retrying for a while when another holder keeps it; the last failure is thrown.
        /// </summary>
        public static FileStream openFileWithRetry(string path, bool bReadOnly)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return bReadOnly
                        ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
                        : new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (attempt >= OpenRetryCount || !File.Exists(path))
                        throw;
                    Thread.Sleep(OpenRetryDelayMs);
                }
            }
        }

        /// <summary>
        /// The named mutex, made when no one holds it yet; null when it can't be had.
        /// </summary>
        public static Mutex getMutexWithGivenName(string name)
        {
            try
            {
                return new Mutex(false, name);
            }
            catch (Exception ex)
            {
                Logging.LogUtility.logException(ex);
                return null;
            }
        }
    }
}
