/*
 * Keeps a user table in a file as one serialized UserTable, and caches it in mMapTable after the
 * first load. The file's end is marked by a sentinel made from a default-constructed UserName.
 * writeUserTable replaces the cache and rewrites the file. appendUserName overwrites the trailing
 * sentinel with the new name and writes the sentinel again after it. The sentinel's byte length is
 * computed once from the file encoding so appending can seek back over it, and any failure clears
 * the cache so the next call reloads.
 */
using System;
using System.IO;

namespace DataStorage.Permissions
{
    public class UserFileSource : PermissionFileSource, IUserPermissionSource
    {
        #region public members
        public UserFileSource()
        {
        }
        public override void closePermissionSource()
        {
            mMapTable = null;
            base.closePermissionSource();
        }
        /// <summary>
        /// The caller receives a new UserTable built from the cache, not the cached instance
        /// itself.
        /// </summary>
        public void readUserTable(out UserTable userTable)
        {
            checkAccess(true);
            loadFileIntoMap(false);
            userTable = new UserTable(mMapTable);
        }
        public void writeUserTable(UserTable toWriteUserTable)
        {
            if (toWriteUserTable == null) { throw new ArgumentNullException("toWriteUserTable"); }
            checkAccess(false);
            // The cache takes a copy made through the UserTable constructor, and the file is
            // serialized from the caller's table.
            mMapTable = new UserTable(toWriteUserTable);
            try
            {
                mFileStream.beginAtomWrite();
                mFileStream.SetLength(0);
                var bWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding);
                toWriteUserTable.serialize(bWriter);
                mFileStream.Flush();
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                mMapTable = null;
                throw;
            }
            catch (Exception exc)
            {
                mMapTable = null;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
        }
        /// <summary>
        /// Returns false, writing nothing, when the name is already in the table. Otherwise it
        /// updates the cache and the file and returns true.
        /// </summary>
        public bool appendUserName(UserName toWriteUserName)
        {
            if (toWriteUserName == null) { throw new ArgumentNullException("toWriteUserName"); }
            if (toWriteUserName.isNoOne()) { throw new ArgumentException("toWriteUserName is null or empty"); }
            checkAccess(false);
            loadFileIntoMap(false);
            if (mMapTable.has(toWriteUserName))
            {
                return false;
            }
            mMapTable.addName(toWriteUserName);
            try
            {
                mFileStream.beginAtomWrite();
                var bWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding);
                // In a non-empty file the write starts sSentinelBytes before the end, over the old
                // sentinel. Example: [nameA][sentinel] becomes [nameA][nameB][sentinel]. An empty
                // file gets just the name and the sentinel.
                if (mFileStream.Length > 0)
                {
                    mFileStream.Seek(-sSentinelBytes, SeekOrigin.End);
                }
                toWriteUserName.serialize(bWriter);
                sSentinel.serialize(bWriter);
                mFileStream.Flush();
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                mMapTable = null;
                throw;
            }
            catch (Exception exc)
            {
                mMapTable = null;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
            return true;
        }
        #endregion
        #region private members
        /// <summary>
        /// Fills mMapTable from the file unless it is already cached and bForce is false.
        /// </summary>
        private void loadFileIntoMap(bool bForce)
        {
            if (mMapTable != null && !bForce)
            {
                return;
            }
            mMapTable = new UserTable();
            if (!IsEmpty)
            {
                try
                {
                    var bReader = new BinaryReader(mFileStream, sPermissionFileEncoding);
                    mFileStream.Seek(0, SeekOrigin.Begin);
                    mMapTable.deserialize(bReader);
                    // Deserializing must consume the whole file. Leftover bytes mean the sentinel
                    // was not the last thing in it.
                    if (mFileStream.Position < mFileStream.Length)
                    {
                        throw new PermissionSourceCorruptionException(mFilePath, "sentinel username is not at the end of file");
                    }
                }
                catch (PermissionSourceException)
                {
                    mMapTable = null;
                    throw;
                }
                catch (Exception exc)
                {
                    mMapTable = null;
                    throw new PermissionSourceReadFailedException(mFilePath, exc);
                }
            }
        }
        #endregion
        #region private members
        private UserTable mMapTable = null;
        private static readonly UserName sSentinel;
        /// <summary>
        /// Set once in the static constructor from the shared file encoding, and used by
        /// appendUserName as the distance to seek back from the end.
        /// </summary>
        private static int sSentinelBytes;
        #endregion
        #region static constructor
        static UserFileSource()
        {
            sSentinel = new UserName();
            sSentinelBytes = sSentinel.serializationByteCount(sPermissionFileEncoding);
        }
        #endregion
    }
}
