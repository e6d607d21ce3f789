/*
 * Stores admin locks at three levels (server, folder and model) in one text file, and decides
 * whether a new lock would overlap an existing one. openDB opens the file, creating it first if
 * absent, and keeps a reader and, when writable, a writer on the same stream; closeDB or Dispose
 * releases them. Every query rereads the whole file through readAllRecords, which rejects
 * duplicate records. readRecord sorts the other records into ancestors and descendants of a path,
 * writeRecord appends only when nothing overlaps, and updateRecord and deleteRecord rewrite the
 * whole file. Lines pass through serializeRecord and deserializeRecord, which encode the level in
 * the path field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;

using DataStorage.Permissions;
using DataStorageUtility;

using DataStorageLocks.Exceptions;

namespace DataStorageLocks.LockDatabases
{
    /// <summary>
    /// Admin lock records live in one text file, one line per record as
    /// path|option|timestamp|status. The path field carries the level: "*" for a server lock, a
    /// trailing '/' for a folder lock, and a trailing '\' for a model lock.
    /// </summary>
    public class AdminTextLockDB : IAdminLockDB, IDisposable
    {
        /// <summary>
        /// The streams start unset, so every record method needs openDB first; the write methods
        /// need it with bReadOnly false.
        /// </summary>
        public AdminTextLockDB()
        {
            LockFileReader = null;
            LockFileWriter = null;
        }

        /// <summary>
        /// Opens the admin lock file, creating an empty one if none exists. The second existence
        /// check throws the missing exception when creation left no file. Reader and writer wrap
        /// one stream and so share its position, which is why the record methods seek before each
        /// use.
        /// </summary>
        public void openDB(bool bReadOnly)
        {
            // Releases any stream from an earlier open, so openDB can be called again to switch
            // between read-only and writable access.
            closeDB();

            string strFilePath = LockDBUtilities.getAdminLockDBPath();
            if (!File.Exists(strFilePath))
            {
                createDB(bOverwrite: false);
            }

            if (!File.Exists(strFilePath))
            {
                throw new DataStorageAdminLockDBMissingException(string.Empty);
            }

            try
            {
                LockFileStream = DataStorageUtils.openFileWithRetry(strFilePath, bReadOnly);
                LockFileReader = new StreamReader(LockFileStream);
                if (!bReadOnly)
                {
                    LockFileWriter = new StreamWriter(LockFileStream);
                }
            }
            catch (Exception ex)
            {
                // I/O, security and access failures, such as a sharing violation while another
                // process holds the file, are reported as contention; any other exception is
                // wrapped as unclassified.
                if ((ex is IOException ||
                    ex is SecurityException ||
                    ex is UnauthorizedAccessException))
                {
                    throw new DataStorageAdminLockDBContentionException("Fails to open admin lock db.", ex);
                }
                else
                {
                    throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
                }
            }
        }

        /// <summary>
        /// Releases the writer, reader and stream in that order and nulls each one, so a second
        /// call does nothing further. The writer is flushed first so its buffered lines reach the
        /// file before the stream goes.
        /// </summary>
        public void closeDB()
        {
            try
            {
                if (LockFileWriter != null)
                {
                    LockFileWriter.Flush();
                    LockFileWriter.Dispose();
                    LockFileWriter = null;
                }

                if (LockFileReader != null)
                {
                    LockFileReader.Dispose();
                    LockFileReader = null;
                }

                if (LockFileStream != null)
                {
                    LockFileStream.Close();
                    LockFileStream.Dispose();
                    LockFileStream = null;
                }
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Returns false and leaves an existing file alone unless bOverwrite is set. Otherwise it
        /// creates the lock folder and an empty file, where FileMode.Create truncates an existing
        /// one, and returns true. Any failure, including a bad path, becomes a creation exception.
        /// </summary>
        public bool createDB(bool bOverwrite)
        {
            try
            {
                string strPath = LockDBUtilities.getAdminLockDBPath();

                if (File.Exists(strPath) && !bOverwrite)
                {
                    return false;
                }

                string LockFolder = Path.GetDirectoryName(strPath);
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(LockFolder);

                // Without bOverwrite, a file another process created since the check above is
                // opened, not emptied.
                using (StreamWriter sw = new StreamWriter(new FileStream(strPath, bOverwrite ? FileMode.Create : FileMode.OpenOrCreate)))
                {
                    sw.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBCreationException(string.Empty, ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                closeDB();
            }
        }

        /// <summary>
        /// Reads from the start of the file on every call, so it sees lines appended or rewritten
        /// through the writer. Reading stops at end of file or at the first empty line, so lines
        /// after a blank one are not read. Records come back in file order, and an empty file gives
        /// an empty list.
        /// </summary>
        public ICollection<AdminLockRecord> readAllRecords()
        {
            try
            {
                List<AdminLockRecord> lstRecs = new List<AdminLockRecord>();
                // Used as a set: the byte value is unused, and the comparer decides which records
                // count as duplicates.
                Dictionary<AdminLockRecord, byte> oLockPaths = new Dictionary<AdminLockRecord, byte>(new AdminLockRecordEqualityComparer());
                // The reader keeps its own buffer. After the base stream is moved,
                // DiscardBufferedData drops text read before the seek; without it the next
                // ReadLine could return stale data.
                LockFileReader.BaseStream.Seek(0, SeekOrigin.Begin);
                LockFileReader.DiscardBufferedData();

                string strRecord = LockFileReader.ReadLine();
                while (!string.IsNullOrEmpty(strRecord))
                {
                    AdminLockRecord rec = deserializeRecord(strRecord);

                    if (oLockPaths.ContainsKey(rec))
                    {
                        throw new DataStorageAdminLockDBCorruptedException("duplicated records for " + rec.LockPath);
                    }

                    lstRecs.Add(rec);
                    oLockPaths.Add(rec, 0);

                    strRecord = LockFileReader.ReadLine();
                }

                return lstRecs;
            }
            catch (DataStorageAdminLockDBException)
            {
                // Exceptions of the admin lock DB type pass through with their own message; any
                // other is wrapped with this method's name.
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Returns the record with exactly this path and level, or null, and fills the out lists
        /// with every other record that overlaps it. Paths compare case-insensitively under the
        /// current culture, and each gets one trailing '/' before the prefix tests. So "a/b" lies
        /// under "a" because "a/b/" starts with "a/", while "a/bc" does not lie under "a/b" because
        /// "a/bc/" does not start with "a/b/".
        /// </summary>
        public AdminLockRecord readRecord(string lockPath, AdminLockLevels lockLevel, out ICollection<AdminLockRecord> ancestralLockRecs, out ICollection<AdminLockRecord> descendantLockRecs)
        {
            try
            {
                string strPath = lockPath.TrimEnd(gCharFolderLevelLock) + gCharFolderLevelLock;

                AdminLockRecord ret = null;

                ancestralLockRecs = new List<AdminLockRecord>();
                descendantLockRecs = new List<AdminLockRecord>();

                ICollection<AdminLockRecord> allRecs = readAllRecords();

                foreach (AdminLockRecord aRec in allRecs)
                {
                    if (aRec.LockPath.Equals(lockPath, StringComparison.CurrentCultureIgnoreCase) &&
                        aRec.LockLevel == lockLevel)
                    {
                        if (ret != null)
                        {
                            throw new DataStorageAdminLockDBCorruptedException("duplicated records for " + ret.LockPath);
                        }

                        ret = aRec;
                    }
                    else if (lockLevel == AdminLockLevels.ServerLock)
                    {
                        // A server lock covers everything, so for a server query every
                        // non-matching record counts as a descendant.
                        descendantLockRecs.Add(aRec);
                    }
                    else
                    {
                        string aRecPath = aRec.LockPath.TrimEnd(gCharFolderLevelLock) + gCharFolderLevelLock;

                        if (aRec.LockLevel == AdminLockLevels.ServerLock)
                        {
                            // Server records sit above every path, so for folder and model queries
                            // they are always ancestors.
                            ancestralLockRecs.Add(aRec);
                        }
                        else if (strPath.StartsWith(aRecPath, StringComparison.CurrentCultureIgnoreCase)) //this is an ancestor
                        {
                            // A record at the same path but another level also lands here:
                            // querying folder "a/b" against model record "a/b" gives aRecPath
                            // "a/b/", equal to strPath. A model record cannot contain anything, so
                            // one in the ancestor position is treated as corruption.
                            if (aRec.LockLevel == AdminLockLevels.ModelLock)
                            {
                                throw new DataStorageAdminLockDBCorruptedException("Invalid admin lock record: " + lockPath + ", " + lockLevel);
                            }

                            ancestralLockRecs.Add(aRec);
                        }
                        else if (aRecPath.StartsWith(strPath, StringComparison.CurrentCultureIgnoreCase)) //this is a descendant
                        {
                            if (lockLevel == AdminLockLevels.ModelLock)
                            {
                                // A model lock can have nothing beneath it, so for example
                                // querying model "a" against folder record "a/b" ("a/b/" starts
                                // with "a/") is treated as corruption.
                                throw new DataStorageAdminLockDBCorruptedException("Invalid admin lock record: " + lockPath + ", " + lockLevel);
                            }

                            descendantLockRecs.Add(aRec);
                        }
                    }
                }

                return ret;
            }
            catch (DataStorageAdminLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Adds rec only when it overlaps nothing: an exact match, any ancestor or any descendant
        /// makes it return false without writing. With a read-only open the writer is null, and the
        /// failure comes back as an unclassified exception.
        /// </summary>
        public bool writeRecord(AdminLockRecord rec)
        {
            try
            {
                ICollection<AdminLockRecord> ancestralLockRecs = null;
                ICollection<AdminLockRecord> descendantLockRecs = null;

                if (readRecord(rec.LockPath, rec.LockLevel, out ancestralLockRecs, out descendantLockRecs) != null ||
                    (ancestralLockRecs != null && ancestralLockRecs.Count > 0) ||
                    (descendantLockRecs != null && descendantLockRecs.Count > 0))
                {
                    return false;
                }

                // The shared stream's position depends on the last read, so it is moved to the end
                // to append. Flush puts the line in the file at once, so the next read, which
                // rereads the file, sees it.
                LockFileWriter.BaseStream.Seek(0, SeekOrigin.End);
                LockFileWriter.WriteLine(serializeRecord(rec));
                LockFileWriter.Flush();

                return true;
            }
            catch (DataStorageAdminLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Replaces the record with the same path and level in its place, keeps every other line in
        /// order and rewrites the file. Returns false and writes nothing when there is no match.
        /// Unlike writeRecord, it makes no overlap check.
        /// </summary>
        public bool updateRecord(AdminLockRecord rec)
        {
            try
            {
                ICollection<AdminLockRecord> allRecs = readAllRecords();

                List<AdminLockRecord> lstUpdatedRecs = new List<AdminLockRecord>(allRecs.Count);

                bool bFound = false;
                foreach (AdminLockRecord aRec in allRecs)
                {
                    if (aRec.LockPath.Equals(rec.LockPath, StringComparison.CurrentCultureIgnoreCase) &&
                       aRec.LockLevel == rec.LockLevel)
                    {
                        if (bFound)
                        {
                            throw new DataStorageAdminLockDBCorruptedException("duplicated records for " + aRec.LockPath);
                        }

                        lstUpdatedRecs.Add(rec);
                        bFound = true;
                    }
                    else
                    {
                        lstUpdatedRecs.Add(aRec);
                    }
                }

                if (bFound)
                {
                    overwriteDB(lstUpdatedRecs);

                    return true;
                }

                return false;
            }
            catch (DataStorageAdminLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Drops the record with this path and level and rewrites the file with the rest; returns
        /// false without writing when nothing matches.
        /// </summary>
        public bool deleteRecord(string lockPath, AdminLockLevels lockLevel)
        {
            try
            {
                ICollection<AdminLockRecord> allRecs = readAllRecords();

                List<AdminLockRecord> lstUpdatedRecs = new List<AdminLockRecord>(allRecs.Count);

                bool bFound = false;
                foreach (AdminLockRecord aRec in allRecs)
                {
                    if (aRec.LockPath.Equals(lockPath, StringComparison.CurrentCultureIgnoreCase) &&
                       aRec.LockLevel == lockLevel)
                    {
                        if (bFound)
                        {
                            throw new DataStorageAdminLockDBCorruptedException("duplicated records for " + aRec.LockPath);
                        }

                        bFound = true;
                    }
                    else
                    {
                        lstUpdatedRecs.Add(aRec);
                    }
                }

                if (bFound)
                {
                    overwriteDB(lstUpdatedRecs);

                    return true;
                }

                return false;
            }
            catch (DataStorageAdminLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBException("Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// The one FileStream that reader and writer share, set by openDB and cleared by closeDB.
        /// </summary>
        private FileStream LockFileStream { get; set; }
        private StreamReader LockFileReader { get; set; }
        private StreamWriter LockFileWriter { get; set; }

        /// <summary>
        /// Turns one line back into a record. A line without exactly four '|' fields, an unknown
        /// enum name or an unparsable timestamp raises the corruption exception, so a path that
        /// contains '|' cannot round-trip.
        /// </summary>
        private AdminLockRecord deserializeRecord(string strValue)
        {
            try
            {
                string[] strFields = strValue.Split('|');
                if (strFields.Length != 4)
                {
                    throw new DataStorageAdminLockDBCorruptedException("Admin lock record format error.");
                }

                string strLockPath = strFields[0];
                AdminLockOptions enLockOption = (AdminLockOptions)Enum.Parse(typeof(AdminLockOptions), strFields[1]);
                // The timestamp is written and read under the invariant culture, so admins under
                // any regional settings read the same time.
                DateTime oTimeStamp = DateTime.Parse(strFields[2], CultureInfo.InvariantCulture);
                LockStatus enStatus = (LockStatus)Enum.Parse(typeof(LockStatus), strFields[3]);

                // Strips the level marker, so the record holds the bare path: "a/b/" becomes "a/b"
                // at folder level, and "*" becomes an empty path at server level.
                AdminLockLevels enLockLevel = parseLockPathString(ref strLockPath);

                return new AdminLockRecord(strLockPath, enLockLevel, enLockOption, oTimeStamp, enStatus);
            }
            catch (DataStorageAdminLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageAdminLockDBCorruptedException("Admin lock record format error.", ex);
            }
        }

        /// <summary>
        /// Writes enum names and an invariant-culture timestamp, the forms that Enum.Parse and
        /// DateTime.Parse in deserializeRecord read back.
        /// </summary>
        private string serializeRecord(AdminLockRecord rec)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}|{1}|{2}|{3}",
                getStorageStringFromLockPathAndLevel(rec.LockPath, rec.LockLevel),
                Enum.GetName(typeof(AdminLockOptions), rec.LockOption),
                rec.TimeStamp.ToString(CultureInfo.InvariantCulture),
                Enum.GetName(typeof(LockStatus), rec.Status));

            return sb.ToString(0, sb.Length);
        }

        /// <summary>
        /// Replaces the whole file with allRecs. SetLength(0) truncates the file and moves the
        /// stream position back to 0, so the lines start at the beginning. The writer's buffer is
        /// empty here because every earlier write in this class ended with Flush.
        /// </summary>
        private void overwriteDB(ICollection<AdminLockRecord> allRecs)
        {
            LockFileWriter.BaseStream.SetLength(0);

            foreach (AdminLockRecord aRec in allRecs)
            {
                LockFileWriter.WriteLine(serializeRecord(aRec));
            }

            LockFileWriter.Flush();

            return;
        }

        /// <summary>
        /// Markers written into the path field; the folder marker is also what readRecord appends
        /// before its prefix tests.
        /// </summary>
        private static readonly char gCharFolderLevelLock = Path.AltDirectorySeparatorChar;
        private static readonly char gCharModelLevelLock = '\\';
        private const string gstrServerLevelLock = "*";

        /// <summary>
        /// The server marker must be the whole field. TrimEnd removes every trailing marker, so
        /// "a/b//" also becomes "a/b". A path ending in '/' counts as a folder even if a '\' comes
        /// before it, and a path with no marker is corruption.
        /// </summary>
        private AdminLockLevels parseLockPathString(ref string lockPath)
        {
            if (lockPath.Equals(gstrServerLevelLock))
            {
                lockPath = string.Empty;
                return AdminLockLevels.ServerLock;
            }
            else if (lockPath.EndsWith(gCharFolderLevelLock.ToString()))
            {
                lockPath = lockPath.TrimEnd(gCharFolderLevelLock);
                return AdminLockLevels.FolderLock;
            }
            else if (lockPath.EndsWith(gCharModelLevelLock.ToString()))
            {
                lockPath = lockPath.TrimEnd(gCharModelLevelLock);
                return AdminLockLevels.ModelLock;
            }
            else
            {
                throw new DataStorageAdminLockDBCorruptedException("The parameter lockPath is not a valid lock path string.: " + lockPath);
            }
        }

        /// <summary>
        /// Server records store only "*" and drop the path. Folder paths get exactly one trailing
        /// '/'. Model paths get '\' appended as they stand, and parseLockPathString trims every
        /// trailing '\' when reading back.
        /// </summary>
        private string getStorageStringFromLockPathAndLevel(string lockPath, AdminLockLevels lockLevel)
        {
            if (lockLevel == AdminLockLevels.ServerLock)
            {
                return gstrServerLevelLock;
            }
            else if (lockLevel == AdminLockLevels.FolderLock)
            {
                return lockPath.TrimEnd(gCharFolderLevelLock) + gCharFolderLevelLock;
            }
            else
            {
                return lockPath + gCharModelLevelLock;
            }
        }
    }
}
