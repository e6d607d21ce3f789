/*
 * Keeps the per-user locks on one model in a text file chosen by model path and lock kind, where
 * each user may hold at most one record. openDB opens an existing file, never creating one
 * (createDB does that), with a reader and, when writable, a writer on one shared stream. It also
 * keeps the model path and kind for the exceptions that later calls raise. Every lookup rereads
 * the whole file through readAllRecords; writeRecord appends, while updateRecord and deleteRecord
 * rewrite the file from the full list. closeDB or Dispose releases the streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;

using DataStorage.Permissions;
using DataStorageUtility;

using DataStorageLocks.Exceptions;

namespace DataStorageLocks.LockDatabases
{
    /// <summary>
    /// Holds one text file per model path and lock kind, one line per user as
    /// user|option|timestamp|upgrading. Each user may hold at most one record.
    /// </summary>
    public class ModelLockTextDB : IModelLockDB, IDisposable
    {
        /// <summary>
        /// ModelPath starts empty so that exceptions raised before any successful open still have a
        /// string to report.
        /// </summary>
        public ModelLockTextDB()
        {
            LockFileStream = null;
            LockFileReader = null;
            LockFileWriter = null;
            ModelPath = String.Empty;
        }

        /// <summary>
        /// A missing file is an error here; it is not created. The model path and kind are stored
        /// only after the stream opens, so a failed open leaves those of the previous open in place
        /// for later error messages.
        /// </summary>
        public void openDB(string modelPath, DataStorageUtility.ModelLockKind lockKind, bool bReadOnly)
        {
            closeDB();

            try
            {
                string strFilePath = LockDBUtilities.GetModelLockDBPath(modelPath, lockKind);
                if (!File.Exists(strFilePath))
                {
                    throw new DataStorageModelLockDBMissingException(modelPath, lockKind, string.Empty);
                }

                LockFileStream = DataStorageUtils.openFileWithRetry(strFilePath, bReadOnly);
                LockFileReader = new StreamReader(LockFileStream);
                if (!bReadOnly)
                {
                    LockFileWriter = new StreamWriter(LockFileStream);
                }

                ModelPath = modelPath;
                LockKind = lockKind;
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // I/O, security and access failures are reported as contention; anything else is
                // wrapped as unclassified.
                if ((ex is IOException ||
                    ex is SecurityException ||
                    ex is UnauthorizedAccessException))
                {
                    throw new DataStorageModelLockDBContentionException(modelPath, lockKind, "Fails to open model lock db.", ex);
                }
                else
                {
                    throw new DataStorageModelLockDBException(modelPath, lockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
                }
            }

            return;
        }

        /// <summary>
        /// The writer is flushed before it is disposed so its buffered lines reach the file. Each
        /// field is nulled, so a second call, as openDB makes before opening, does nothing further.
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
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Returns false and leaves an existing file alone unless bOverwrite is set. A StreamWriter
        /// with append false creates the file or empties an existing one, leaving a zero-length
        /// file with no records.
        /// </summary>
        public bool createDB(string modelPath, DataStorageUtility.ModelLockKind lockDBKind, bool bOverwrite)
        {
            try
            {
                string strPath = LockDBUtilities.GetModelLockDBPath(modelPath, lockDBKind);

                if (File.Exists(strPath) && !bOverwrite)
                {
                    return false;
                }

                string LockFolder = Path.GetDirectoryName(strPath);
                Directory.CreateDirectory(LockFolder);

                using (StreamWriter sw = new StreamWriter(strPath, append: false))
                {
                    sw.Close();
                }

                return true;
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBCreationException(modelPath, lockDBKind, string.Empty, ex);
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
        /// Reads from the start of the file on every call, and DiscardBufferedData drops the
        /// reader's stale buffer after the seek. Reading stops at end of file or at the first empty
        /// line. Two lines whose users UserName's equality treats as the same are corruption, which
        /// is what lets readRecord and the update methods expect at most one match.
        /// </summary>
        public ICollection<ModelLockRecord> readAllRecords()
        {
            try
            {
                List<ModelLockRecord> lstRecs = new List<ModelLockRecord>();
                // Used as a set of users already seen; the byte value is unused.
                Dictionary<UserName, byte> oUsernames = new Dictionary<UserName, byte>();
                LockFileReader.BaseStream.Seek(0, SeekOrigin.Begin);
                LockFileReader.DiscardBufferedData();

                string strRecord = LockFileReader.ReadLine();
                while (!string.IsNullOrEmpty(strRecord))
                {
                    ModelLockRecord rec = deserializeRecord(strRecord);

                    if (oUsernames.ContainsKey(rec.UserName))
                    {
                        throw new DataStorageModelLockDBCorruptedException(ModelPath, LockKind, "duplicated records for " + (string)rec.UserName);
                    }

                    lstRecs.Add(rec);
                    oUsernames.Add(rec.UserName, 0);

                    strRecord = LockFileReader.ReadLine();
                }

                return lstRecs;
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Searches a fresh read of the file in order and returns the user's record, or null when
        /// the user holds none.
        /// </summary>
        public ModelLockRecord readRecord(UserName userName)
        {
            try
            {
                ICollection<ModelLockRecord> allRecs = readAllRecords();

                foreach (ModelLockRecord aRec in allRecs)
                {
                    if (aRec.UserName.Equals(userName))
                    {
                        return aRec;
                    }
                }

                return null;
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Appends only when the user has no record yet, and returns false otherwise; other users'
        /// records are not checked here. Needs a writable open, since the writer is null after a
        /// read-only one.
        /// </summary>
        public bool writeRecord(ModelLockRecord rec)
        {
            try
            {
                if (readRecord(rec.UserName) != null)
                {
                    return false;
                }

                // The shared stream's position is wherever the last read left it, so it is moved
                // to the end to append; Flush makes the line visible to the next read.
                LockFileWriter.BaseStream.Seek(0, SeekOrigin.End);
                LockFileWriter.WriteLine(serializeRecord(rec));
                LockFileWriter.Flush();

                return true;
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Replaces the user's record in its place, keeps the other lines in order and rewrites the
        /// file; returns false and writes nothing when the user has no record.
        /// </summary>
        public bool updateRecord(ModelLockRecord rec)
        {
            try
            {
                ICollection<ModelLockRecord> allRecs = readAllRecords();

                List<ModelLockRecord> lstUpdatedRecs = new List<ModelLockRecord>(allRecs.Count);

                bool bFound = false;
                foreach (ModelLockRecord aRec in allRecs)
                {
                    if (aRec.UserName.Equals(rec.UserName))
                    {
                        if (bFound)
                        {
                            throw new DataStorageModelLockDBCorruptedException(ModelPath, LockKind, "duplicated records for " + (string)aRec.UserName);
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
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// wasLockedFor is set before the try, so it stays 0 whenever no record is removed,
        /// including when an exception is thrown. For example, deleting a user whose record has
        /// Option 3 returns true, sets wasLockedFor to 3 and rewrites the file without that line.
        /// </summary>
        public bool deleteRecord(UserName userName, out uint wasLockedFor)
        {
            wasLockedFor = 0;
            try
            {
                ICollection<ModelLockRecord> allRecs = readAllRecords();

                List<ModelLockRecord> lstUpdatedRecs = new List<ModelLockRecord>(allRecs.Count);

                bool bFound = false;
                foreach (ModelLockRecord aRec in allRecs)
                {
                    if (aRec.UserName.Equals(userName))
                    {
                        if (bFound)
                        {
                            throw new DataStorageModelLockDBCorruptedException(ModelPath, LockKind, "duplicated records for " + (string)aRec.UserName);
                        }

                        bFound = true;
                        wasLockedFor = aRec.Option;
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
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBException(ModelPath, LockKind, "Unclassified exception in " + MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        private FileStream LockFileStream { get; set; }
        private StreamReader LockFileReader { get; set; }
        private StreamWriter LockFileWriter { get; set; }
        /// <summary>
        /// These are kept only for exception messages, and they describe the last successful open.
        /// </summary>
        private string ModelPath { get; set; }
        private ModelLockKind LockKind { get; set; }

        /// <summary>
        /// Fields are user, option, timestamp and upgrading flag, in that order. A line without
        /// exactly four fields, or any parse failure, is reported as corruption. bool.Parse accepts
        /// "True" or "False" in any letter case.
        /// </summary>
        private ModelLockRecord deserializeRecord(string strValue)
        {
            try
            {
                string[] strFields = strValue.Split('|');
                if (strFields.Length != 4)
                {
                    throw new DataStorageModelLockDBCorruptedException(ModelPath, LockKind, string.Empty);
                }

                UserName oUsername = new UserName(strFields[0]);
                uint oLockOption = LockUtilities.StringToLockOption(strFields[1]);
                // Parsed under the invariant culture, so users under any regional settings read the
                // same time.
                DateTime oTimeStamp = DateTime.Parse(strFields[2], CultureInfo.InvariantCulture);
                bool bIsUpgrading = bool.Parse(strFields[3]);

                return new ModelLockRecord(oUsername, oLockOption, oTimeStamp, bIsUpgrading);
            }
            catch (DataStorageModelLockDBException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataStorageModelLockDBCorruptedException(ModelPath, LockKind, string.Empty, ex);
            }
        }

        /// <summary>
        /// The line format comes from ModelLockRecord.ToString; deserializeRecord can read back
        /// only lines with four '|'-separated fields that its parsers accept.
        /// </summary>
        private string serializeRecord(ModelLockRecord rec)
        {
            return rec.ToString();
        }

        /// <summary>
        /// Truncating with SetLength(0) moves the position to 0, so the remaining records are
        /// written from the start of the file. Earlier writes all ended with Flush, so the writer
        /// holds no old buffered text.
        /// </summary>
        private void overwriteDB(ICollection<ModelLockRecord> allRecs)
        {
            LockFileWriter.BaseStream.SetLength(0);

            foreach (ModelLockRecord aRec in allRecs)
            {
                LockFileWriter.WriteLine(serializeRecord(aRec));
            }

            LockFileWriter.Flush();

            return;
        }
    }
}
