/*
 * An abstract base for permission sources stored in a SQLite database file: it holds the
 * connection and the open options, and leaves table creation and the emptiness test to subclasses.
 * openPermissionSource uses the SourceOption to decide whether to create the file, then opens a
 * single SQLiteConnection built by makeConnectionString. It calls createNewTable only when the
 * file was just created. Subclasses call checkAccess before using mDbConnection.
 * closePermissionSource, also reached through Dispose, releases the connection, after which the
 * source can be opened again.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Text;
using DataStorageUtility.Logging;

namespace DataStorage.Permissions
{
    public abstract class PermissionSQLitDbSource : IPermissionSource, IDisposable
    {
        protected static Encoding sPermissionFileEncoding = System.Text.Encoding.Unicode;
        protected string mDbPath = null;
        protected string mTableName = null;
        protected SourceOption mDatabaseOpenOptions;
        protected bool mIsReadOnly = false;
        protected SQLiteConnection mDbConnection = null;

        public abstract bool IsEmpty
        {
            get;
        }

        #region IPermissionSource Members
        /// <summary>
        /// Opening a source that already holds a connection is refused. Options and path are
        /// recorded before the try block, so the failure paths still know mDbPath.
        /// </summary>
        public void openPermissionSource(string sourcePath, SourceOption sourceOption, bool bReadOnly)
        {
            if (mDbConnection != null)
            {
                throw new PermissionSourceHasOpenedException(sourcePath);
            }
            mDatabaseOpenOptions = sourceOption;
            mIsReadOnly = bReadOnly;
            mDbPath = sourcePath;
            try
            {
                bool bNewlyCreate = false;
                // This may itself throw PermissionSourceNotFoundException for Open on a missing
                // file. That exception is caught below and rethrown unchanged after cleanup.
                if (checkIfNeedToCreateDatabase(mDbPath, mDatabaseOpenOptions))
                {
                    SQLiteConnection.CreateFile(mDbPath);
                    bNewlyCreate = true;
                    LogUtility.logComment("Create database: " + mDbPath);

                }
                mDbConnection = new SQLiteConnection(makeConnectionString());
                mDbConnection.Open();

                // Only a file created by this call gets its table. Opening an existing file
                // assumes the table is already there.
                if (bNewlyCreate)
                {
                    createNewTable();
                }
            }
            catch (PermissionSourceException)
            {
                // A partly opened connection is closed before the permission-specific exception is
                // passed on unchanged.
                closePermissionSource();
                throw;
            }
            catch (Exception e)
            {
                closePermissionSource();
                // Any other failure is wrapped with only its message, after cleanup.
                throw new PermissionSourceOpenFailedException(mDbPath, e.Message);
            }
        }


        protected abstract void createNewTable();

        /// <summary>
        /// Safe to call repeatedly: with no connection it returns at once. Nulling the field
        /// afterwards is what makes IsOpened false and lets openPermissionSource run again.
        /// </summary>
        public virtual void closePermissionSource()
        {
            if (null == mDbConnection)
            {
                return;
            }
            if (mDbConnection.State == ConnectionState.Open)
            {
                mDbConnection.Close();
            }
            mDbConnection = null;
        }

        public bool IsOpened
        {
            get { return null != mDbConnection; }
        }
        public bool IsReadOnly
        {
            get { return mIsReadOnly; }
        }

        public string SourcePath
        {
            get { return mDbPath; }
            set { mDbPath = value; }
        }

        public Encoding Encoding
        {
            get { return sPermissionFileEncoding; }
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Only the disposing path closes the connection. A call with false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                closePermissionSource();
            }

        }

        /// <summary>
        /// Maps each option to whether a new file must be created. CreateNew always creates,
        /// whether or not the file exists. Open never creates and throws when the file is missing.
        /// OpenOrCreate creates only a missing file. Any other value opens without creating.
        /// </summary>
        protected virtual bool checkIfNeedToCreateDatabase(string dbPath, SourceOption sourceOption)
        {
            bool bExist = File.Exists(dbPath);
            switch (sourceOption)
            {
                case SourceOption.CreateNew:
                    return true;
                case SourceOption.Open:
                    if (bExist)
                    {
                        return false;
                    }
                    else
                    {
                        throw new PermissionSourceNotFoundException(dbPath);
                    }
                case SourceOption.OpenOrCreate:
                    if (bExist)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Throws when no connection is open. When the caller needs to write, it also throws if the
        /// source was opened read-only.
        /// </summary>
        protected void checkAccess(bool bNeedToWrite)
        {
            if (null == mDbConnection)
            {
                throw new PermissionSourceNotOpenedException(mDbPath, "the permission file is not opened");
            }
            if (bNeedToWrite && mIsReadOnly)
            {
                throw new PermissionSourceOutOfLockException(mDbPath, "the permission file is opened with readOnly.");
            }
        }

        private string makeConnectionString()
        {
            var sb = new SQLiteConnectionStringBuilder();
            sb.DataSource = mDbPath;
            // Guid values are stored as binary rather than text.
            sb.BinaryGUID = true;
            // The cache is sized in pages; with the 4096-byte page size set next, that is about 16
            // MB.
            sb.CacheSize = 4000;
            sb.PageSize = 4096;
            // No rollback journal is kept for this connection.
            sb.JournalMode = SQLiteJournalModeEnum.Off;

            sb.ReadOnly = mIsReadOnly;
            if (!mIsReadOnly)
            {
                // Synchronous disk flushing is turned off only for writable connections. A
                // read-only connection keeps the library default.
                sb.SyncMode = SynchronizationModes.Off;
            }

            return sb.ToString();
        }
    }
}
