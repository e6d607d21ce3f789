using System;
using System.Collections.Generic;
using DataStorageUtility;
using Autodesk.Social.Core.InversionOfControl;
using System.Xml;
using System.IO;

namespace DataStorage.Permissions.Utility
{
    /// <summary>
    /// AtomFileStatus list operation status regarding the AtomFileStream
    /// </summary>
    public enum AtomFileStatus
    {
        /// <summary>
        /// Success is 0, so it is also the value before any restore has been tried.
        /// </summary>
        Success = 0,    // successful
        RestoreSuccess, // failed, but restored from backup successfully
        RestoreFailed,  // failed, and tried restoring from backup, but failed
    }

    /// <summary>
    /// AtomFileStream is a sub-class of FileStream with atomicity operation capability. To use it, just select atomicity region
    /// using beginAtomWrite and endAtomWrite, and before endAtomWrite executes, Flush or Close is not required.
    /// If fails, it automatically attempts restoring from backup.
    /// </summary>
    public class AtomFileStream : FileStream
    {
        /// <summary>
        /// Backup file extension
        /// </summary>
        private const string BACKUP_EXTENSION = ".bak";

        /// <summary>
        /// Read 4KB at a time (should be enough...).
        /// </summary>
        private const int READBUFFER_LENGTH = 4096;

        /// <summary>
        /// Backup file full path
        /// </summary>
        private string mBackupFilePath = null;

        /// <summary>
        /// Operation status
        /// </summary>
        private AtomFileStatus mStatus = AtomFileStatus.Success;

        /// <summary>
        /// Backup data stream
        /// </summary>
        private FileStream mBackupFileStream = null;

        /// <summary>
        /// Original FileStream backup position
        /// </summary>
        private long mOriginalPosition = -1;

        /// <summary>
        /// Constructor. Please refer to FileStream.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileMode"></param>
        /// <param name="fileAccess"></param>
        /// <param name="fileShare"></param>
        public AtomFileStream(string filePath, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
            : base(filePath, fileMode, fileAccess, fileShare)
        {
            // The backup sits next to the file with .bak appended, so data.db gets data.db.bak.
            // FileMode.Create in createBackup overwrites any earlier one.
            mBackupFilePath = filePath + BACKUP_EXTENSION;
        }

        #region Overrided methods

        /// <summary>
        /// Each write-path override restores the file from the backup, when one is open, and then
        /// rethrows the original exception. The restore result is visible only through AtomStatus.
        /// </summary>
        public override void Write(byte[] array, int offset, int count)
        {
            try
            {
                base.Write(array, offset, count);
            }
            catch (Exception)
            {
                restoreFromBackup();
                throw;
            }
        }

        public override void WriteByte(byte value)
        {
            try
            {
                base.WriteByte(value);
            }
            catch (Exception)
            {
                restoreFromBackup();
                throw;
            }
        }

        public override void Flush()
        {
            try
            {
                base.Flush();
            }
            catch (Exception)
            {
                restoreFromBackup();
                throw;
            }
        }

        public void FlushForTest()
        {
            try
            {
                base.Flush();
                throw new IOException();
            }
            catch (Exception)
            {
                restoreFromBackup();
                throw;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            try
            {
                return base.Seek(offset, origin);
            }
            catch (Exception)
            {
                restoreFromBackup();
                throw;
            }
        }

        /// <summary>
        /// Even reading Position triggers a restore when it throws.
        /// </summary>
        public override long Position
        {
            get
            {
                try
                {
                    return base.Position;
                }
                catch (Exception)
                {
                    restoreFromBackup();
                    throw;
                }
            }

            set
            {
                try
                {
                    base.Position = value;
                }
                catch (Exception)
                {
                    restoreFromBackup();
                    throw;
                }
            }
        }

        /// <summary>
        /// Close drops the backup before closing, so a region still open at Close is kept as
        /// written rather than rolled back.
        /// </summary>
        public override void Close()
        {
            deleteBackupIfExists();

            base.Close();
        }
        #endregion

        #region Interface
        /// <summary>
        /// Select the beginning of the atomicity region.
        /// </summary>
        public void beginAtomWrite()
        {
            // The bool from createBackup is not passed on. When the copy fails, no backup stays
            // open and later failures are not restored.
            createBackup();
        }

        /// <summary>
        /// Select the ending of the atomicity region.
        /// </summary>
        public void endAtomWrite()
        {
            deleteBackupIfExists();
        }
        #endregion

        #region Private implementation

        /// <summary>
        /// Create a backup copy of the current file content.
        /// </summary>
        /// <returns> true if successful </returns>
        private bool createBackup()
        {
            // Any previous backup is removed first, so only the newest snapshot exists.
            deleteBackupIfExists();

            // flush first to ensure the data to be 'committed'
            Flush();

            // record file position
            mOriginalPosition = base.Position;

            try
            {
                // seek the head of FileStream
                base.Position = 0;

                // Make a copy of the file before any writing operations.
                mBackupFileStream = new FileStream(mBackupFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);               

                byte[] buffer = new byte[READBUFFER_LENGTH];
                int readData = 0;
                // Copies in 4096-byte chunks. A 10000-byte file takes reads of 4096, 4096 and
                // 1808, and then a read of 0 ends the loop.
                while ((readData = base.Read(buffer, 0, READBUFFER_LENGTH)) > 0)
                {
                    mBackupFileStream.Write(buffer, 0, readData);
                }

                mBackupFileStream.Flush();

                // restore the position to the original one
                base.Position = mOriginalPosition;

                return true;
            }
            catch (Exception)
            {
                // The partial backup stream is closed and dropped, so restoreFromBackup acts as if
                // there were no backup.
                if (mBackupFileStream != null)
                {
                    mBackupFileStream.Close();
                    mBackupFileStream = null;
                }
                
                // restore the position to the original one
                base.Position = mOriginalPosition;
                mOriginalPosition = -1;

                return false;
            }
        }

        /// <summary>
        /// Delete backup if exists, else do nothing.
        /// </summary>
        private void deleteBackupIfExists()
        {
            if (mBackupFileStream == null)
            {
                return;
            }

            // Flush goes through the override while the backup is still open, so a failing flush
            // restores before the backup is deleted.
            Flush();

            mOriginalPosition = -1;

            // Errors while closing or deleting the backup are swallowed.
            try
            {
                mBackupFileStream.Close();
                mBackupFileStream = null;

                File.Delete(mBackupFilePath);
            }
            catch (Exception)
            {

            } 
        }

        /// <summary>
        /// Restore from backup
        /// </summary>
        private void restoreFromBackup()
        {
            if (mBackupFileStream == null)
            {
                return;
            }

            // Truncating first makes the file exactly as long as the backup; otherwise bytes
            // written past the old end would remain.
            try
            {
                // set length to 0
                base.SetLength(0);

                // reset backup stream
                mBackupFileStream.Position = 0;

                // read from backup and write to file
                byte[] buffer = new byte[READBUFFER_LENGTH];
                int readData = 0;
                while ((readData = mBackupFileStream.Read(buffer, 0, READBUFFER_LENGTH)) > 0)
                {
                    // base.Write is used rather than Write, so a failure during the restore does
                    // not start another restore.
                    base.Write(buffer, 0, readData);
                }

                // When the recorded position is -1, the stream is left at the end of the
                // restored content.
                if (mOriginalPosition >= 0)
                {
                    // restore the position to the original one
                    base.Position = mOriginalPosition;
                }

                // The backup stays open after a restore, so a further failure restores the same
                // snapshot again until endAtomWrite or Close.
                mStatus = AtomFileStatus.RestoreSuccess;
            }
            catch (Exception)
            {
                // Restore errors are swallowed so that the caller still receives the original
                // exception.
                mStatus = AtomFileStatus.RestoreFailed;
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Basic FileStream
        /// </summary>
        public FileStream BasicFileStream
        {
            // Returns this same object. Calls made through it still reach the overrides because
            // they are virtual.
            get { return this; }
        }

        /// <summary>
        /// Last operation status
        /// </summary>
        public AtomFileStatus AtomStatus
        {
            get { return mStatus; }
        }
        #endregion
    }

    /// <summary>
    /// Permission source utility, manages the process of generating permission data models from database
    /// </summary>
    public static class PermissionSourceUtility
    {
        /// <summary>
        /// Any exception here, such as a missing PermissionsCastle.config, becomes a
        /// TypeInitializationException on every later use of this class.
        /// </summary>
        static PermissionSourceUtility()
        {
            CastleClassFactory.Instance.AddConfigFile("CoreCastle.config");
            CastleClassFactory.Instance.AddConfigFile("PermissionsCastle.config");
            PermSourceMedia = PermissionSourceMedia.SQLite;

            // Read from the assembly directory, not the current directory.
            string strPermCastleFile = Path.Combine(AssemblyUtility.AssemblyDirectory, "PermissionsCastle.config");

            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(strPermCastleFile);
            XmlNodeList nodes = doc.SelectNodes("//processing-instruction('define')");
            if (nodes != null)
            {
                // Only the first define value that parses to a member other than SQLite takes
                // effect. Values that do not parse are ignored, and so are all later instructions
                // once such a media is chosen.
                foreach (XmlProcessingInstruction node in nodes)
                {
                    if (PermSourceMedia == PermissionSourceMedia.SQLite)
                    {
                        PermSourceMedia = parseEnumValue<PermissionSourceMedia>(node.Value, PermissionSourceMedia.SQLite);
                    }
                }
            }
        }

        public static PermissionSourceMedia PermSourceMedia { get; private set; }

        /// <summary>
        /// Create permission source depending on given permission type.
        /// </summary>
        /// <param name="permType"> Permission type </param>
        /// <returns> Permission source corresponding to the given permission type </returns>
        public static IPermissionSource createPermissionSource(PermissionType permType)
        {
            // Changes the working directory to that of Permission.dll, instantiates the class,
            // and sets the working directory back
            IPermissionSource permissionSource = null;
            string strOldDir = Directory.GetCurrentDirectory();
            try
            {
                // The current directory is process-wide, so other threads see the assembly
                // directory until the finally block restores it.
                Directory.SetCurrentDirectory(AssemblyUtility.AssemblyDirectory);
                // A permType without a case returns null.
                switch (permType)
                {
                    case PermissionType.User:
                        permissionSource = CastleClassFactory.Instance.Resolve<IUserPermissionSource>();
                        break;

                    case PermissionType.Element:
                        permissionSource = CastleClassFactory.Instance.Resolve<IElementPermissionSource>();
                        break;
                    case PermissionType.Workset:
                        permissionSource = CastleClassFactory.Instance.Resolve<IWorksetPermissionSource>();
                        break;
                    case PermissionType.Request:
                        permissionSource = CastleClassFactory.Instance.Resolve<IRequestPermissionSource>();
                        break;
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(strOldDir);
            }

            return permissionSource;
        }

        /// <summary>
        /// Destroy permission source, will not flush.
        /// </summary>
        /// <param name="permissionSource"> Permission source </param>
        public static void destroyPermissionSource(IPermissionSource permissionSource)
        {
            if (permissionSource != null)
            {
                CastleClassFactory.Instance.Release(permissionSource);
                // This clears only the parameter; the caller's variable keeps its reference to the
                // released source.
                permissionSource = null;
            }
        }

        /// <summary>
        /// Runs in the order element, workset, user, request. If a missing or corrupt store is
        /// found, the stores already rewritten are deleted along with the rest. Other exceptions
        /// propagate, with the earlier stores already cleaned.
        /// </summary>
        public static void cleanupAllPermissions(string modelPath)
        {
            DataStoragePermissionsUtils permUtils = new DataStoragePermissionsUtils(modelPath, PermSourceMedia);
            try
            {
                cleanupElementPermissions(permUtils.ElementPermissionPath);
                cleanupWorksetPermissions(permUtils.WorksetPermissionPath);
                cleanupUserNames(permUtils.UserPermissionPath);
                cleanupRequests(permUtils.RequestPermissionPath);
            }
            catch (PermissionSourceNotFoundException)
            {
                // if one file is already missing, all the files should be absent because of the atomic save and load.
                deleteAllPermissionsDatabases(permUtils);
            }
            catch (PermissionSourceCorruptionException)
            {
                // Database corrupted, it can happen in sqlite
                deleteAllPermissionsDatabases(permUtils);
            }
        }
        #region Private implementation

        private static T parseEnumValue<T>(string strValue, T def)
        {
            object result;
            try
            {
                // Enum.Parse is case-sensitive here and throws for null or unknown names. A
                // numeric string such as "7" parses even without a matching member.
                result = Enum.Parse(typeof(T), strValue);
            }
            catch (Exception)
            {
                result = null;
            }

            if (result != null)
            {
                return (T)result;
            }

            return def;
        }

        private static void cleanupElementPermissions(string permSourcePath)
        {
            IElementPermissionSource elementPermissionSource = createPermissionSource(PermissionType.Element) as IElementPermissionSource;

            try
            {
                // Open the source with existing element permission
                elementPermissionSource.openPermissionSource(permSourcePath, SourceOption.Open, false);

                // Read all the permission records
                List<PermissionRecord> permRecords = new List<PermissionRecord>();
                elementPermissionSource.readAll(permRecords);

                // clear users from all element permission records and write the data back to database
                foreach (PermissionRecord permRecord in permRecords)
                {
                    // Records are kept and only their user is set to UserId.NoOne.
                    permRecord.PermInfo.UserId = UserId.NoOne;
                }
                // writeAllRecords replaces all previous records with this list.
                elementPermissionSource.writeAllRecords(permRecords);
            }
            finally
            {
                // Close the permission source
                elementPermissionSource.closePermissionSource();
            }
        }

        private static void cleanupWorksetPermissions(string permSourcePath)
        {
            // Opening with CreateNew and then closing is the whole cleanup; no records are read or
            // written.
            IWorksetPermissionSource worksetPermissionSource = createPermissionSource(PermissionType.Workset) as IWorksetPermissionSource;

            try
            {
                // clear all the workset permissions
                worksetPermissionSource.openPermissionSource(permSourcePath, SourceOption.CreateNew, false);
            }
            finally
            {
                worksetPermissionSource.closePermissionSource();
            }
        }

        /// <summary>
        /// Clean up the permission source so that there is no user permission
        /// </summary>
        /// <param name="permSourcePath"> Permission file path </param>
        private static void cleanupUserNames(string permSourcePath)
        {
            IPermissionSource userPermissionSource = createPermissionSource(PermissionType.User);

            try
            {
                userPermissionSource.openPermissionSource(permSourcePath, SourceOption.CreateNew, false);
            }
            finally
            {
                userPermissionSource.closePermissionSource();
            }
        }

        /// <summary>
        /// Clean up all the permission requests
        /// </summary>
        /// <param name="permSourcePath"> Request file path </param>
        private static void cleanupRequests(string permSourcePath)
        {
            IPermissionSource requestPermissionSource = createPermissionSource(PermissionType.Request);

            try
            {
                requestPermissionSource.openPermissionSource(permSourcePath, SourceOption.CreateNew, false);
            }
            finally
            {
                requestPermissionSource.closePermissionSource();
            }
        }

        private static void deleteAllPermissionsDatabases(DataStoragePermissionsUtils permUtils)
        {
            // File.Delete does not throw for a missing file, but a locked or inaccessible file
            // still throws and stops the remaining deletes.
            File.Delete(permUtils.ElementPermissionPath);
            File.Delete(permUtils.WorksetPermissionPath);
            File.Delete(permUtils.UserPermissionPath);
            File.Delete(permUtils.RequestPermissionPath);
        }
        #endregion
    }
}
