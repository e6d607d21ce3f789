/*
 * Keeps a file of element permission records in memory as a dictionary sorted by
 * InvariantElementId, loaded on first use and written back whole after each change. Most public
 * methods call checkAccess, then loadFileIntoMemory, which fills mPermRdDict once and caches it
 * behind mHaveLoad. Writes change the dictionary, set mIsDirty and call syncMemoryFileToDisk,
 * which rewrites the entire file. The file holds a fixed header record, then one serialized
 * id/info pair per entry in key order, then a sentinel record that must end the file. A load or
 * write failure drops the dictionary, so the next call reads the file again.
 */
using System;
using System.Collections.Generic;
namespace DataStorage.Permissions
{
    public class ElementPermissionFileSource : PermissionFileSource, IElementPermissionSource
    {
        /// <summary>
        /// Set when the dictionary holds changes not yet on disk. While it is false,
        /// syncMemoryFileToDisk skips writing unless forced or the file is empty, and it clears the
        /// flag after a successful rewrite.
        /// </summary>
        private bool mIsDirty = false;
        /// <summary>
        /// Set only at the end of a complete, successful load. Together with a non-null dictionary,
        /// it lets loadFileIntoMemory skip reading the file again.
        /// </summary>
        private bool mHaveLoad = false;
        /// <summary>
        /// Null means not loaded yet, closed, or dropped after a failure. Sorting makes readAll and
        /// the written file follow key order.
        /// </summary>
        private SortedDictionary<InvariantElementId, ElementPermissionInfo> mPermRdDict = null;
        /// <summary>
        /// Parsed in the static constructor and used only as the original id inside the header
        /// record.
        /// </summary>
        internal readonly static int headerMagicNumber;
        /// <summary>
        /// The first record of every file must equal this record exactly, or loading fails with
        /// "bad header magic".
        /// </summary>
        private static readonly PermissionRecord standardHeaderPermRd;
        /// <summary>
        /// Made of a default id and a default info. It is written after the last entry, and a load
        /// ends cleanly only when the first invalid record it reads equals this one and sits at the
        /// very end of the file.
        /// </summary>
        private static readonly PermissionRecord standardSentinelPermRd;
        #region pubilc members
        public ElementPermissionFileSource()
        {
        }
        /// <summary>
        /// Clearing the cache and flags before the base close means a later open reads its file
        /// afresh instead of reusing stale entries.
        /// </summary>
        public override void closePermissionSource()
        {
            mIsDirty = false;
            mHaveLoad = false;
            mPermRdDict = null;
            base.closePermissionSource();
        }
        /// <summary>
        /// Appends one record per stored entry, in ascending key order, without clearing what the
        /// collection already holds, and returns how many were added.
        /// </summary>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (Object.ReferenceEquals(readPermRecords, null)) { throw new ArgumentNullException("readPermRecords"); }
            checkAccess(true);
            loadFileIntoMemory(false);
            int nReadCount = 0;
            foreach (InvariantElementId eId in mPermRdDict.Keys)
            {
                readPermRecords.Add(new PermissionRecord(eId, mPermRdDict[eId]));
                nReadCount++;
            }
            return nReadCount;
        }
        /// <summary>
        /// Each requested id ends up in exactly one of two places: a found id adds a record and
        /// counts toward the result, and a missing id is cloned into unReadIds. Example: toReadIds
        /// {A, B} with only A stored gives one record, B in unReadIds, and a return of 1.
        /// </summary>
        public int readRecords(ICollection<InvariantElementId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<InvariantElementId> unReadIds)
        {
            if (Object.ReferenceEquals(toReadIds, null)) { throw new ArgumentNullException("toReadIds"); }
            if (Object.ReferenceEquals(readPermRecords, null)) { throw new ArgumentNullException("readPermRecords"); }
            if (Object.ReferenceEquals(unReadIds, null)) { throw new ArgumentNullException("unReadIds"); }
            checkAccess(true);
            loadFileIntoMemory(false);
            int nReadCount = 0;
            foreach (InvariantElementId toReadId in toReadIds)
            {
                if (mPermRdDict.ContainsKey(toReadId))
                {
                    readPermRecords.Add(new PermissionRecord(toReadId, mPermRdDict[toReadId]));
                    nReadCount++;
                }
                else
                {
                    unReadIds.Add(toReadId.Clone() as InvariantElementId);
                }
            }
            return nReadCount;
        }
        /// <summary>
        /// An absent id returns null rather than throwing.
        /// </summary>
        public PermissionRecord readRecord(InvariantElementId toReadId)
        {
            if (Object.ReferenceEquals(toReadId, null)) { throw new ArgumentNullException("toReadId"); }
            checkAccess(true);
            loadFileIntoMemory(false);
            return mPermRdDict.ContainsKey(toReadId) ? new PermissionRecord(toReadId, mPermRdDict[toReadId]) : null;
        }
        /// <summary>
        /// Sorts stored records into two groups. A record held by an actual user, neither no-one
        /// nor unassigned, goes to checkedOutElements. Any other record goes to updatedElements
        /// only if its GrantDate compares after lastCommonEpisodeId.
        /// </summary>
        public void readUpdatedRecords(EpisodeId lastCommonEpisodeId, ICollection<PermissionRecord> checkedOutElements, ICollection<PermissionRecord> updatedElements, ICollection<InvariantElementId> deletedElements)
        {
            if (Object.ReferenceEquals(checkedOutElements, null)) { throw new ArgumentNullException("checkedOutElements"); }
            if (Object.ReferenceEquals(deletedElements, null)) { throw new ArgumentNullException("deletedElements"); }
            if (Object.ReferenceEquals(updatedElements, null)) { throw new ArgumentNullException("updatedElements"); }
            checkAccess(true);
            loadFileIntoMemory(false);
            foreach (InvariantElementId eId in mPermRdDict.Keys)
            {
                var pInfo = mPermRdDict[eId] as PermissionInfo;
                if (!pInfo.UserId.isNoOne() && !pInfo.UserId.isUnassigned())
                {
                    checkedOutElements.Add(new PermissionRecord(eId, pInfo));
                }
                else if (pInfo is ElementPermissionInfo)
                {
                    // The test is strictly greater, so a grant date equal to lastCommonEpisodeId
                    // is not reported as updated.
                    if ((pInfo as ElementPermissionInfo).GrantDate.CompareTo(lastCommonEpisodeId) > 0)
                    {
                        updatedElements.Add(new PermissionRecord(eId, pInfo));
                    }
                }
            }
        }
        public void writeUpdatedRecords(ICollection<PermissionRecord> modifiedRecordsList, ICollection<PermissionRecord> newRecordsList, ICollection<PermissionRecord> deletedRecordsList)
        {
            throw new NotImplementedException();
        }
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, false/*bOverwrite*/);
        }
        /// <summary>
        /// Only an actual removal marks the dictionary dirty, so deleting ids that are not stored
        /// leaves a non-empty file unwritten.
        /// </summary>
        public void deleteRecords(ICollection<PermissionRecord> toDeleteRecords)
        {
            if (Object.ReferenceEquals(toDeleteRecords, null)) { throw new ArgumentNullException("toDeleteRecords"); }
            checkAccess(false);
            loadFileIntoMemory(false);
            foreach (var rd in toDeleteRecords)
            {
                if (mPermRdDict.Remove(rd.PermElementId as InvariantElementId))
                {
                    mIsDirty = true;
                }
            }
            syncMemoryFileToDisk(false);
        }
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, true);
        }
        #endregion
        #region private members
        /// <summary>
        /// Every record is type-checked and validated before the access check or any change. One
        /// bad record therefore throws with both the dictionary and the file unchanged.
        /// </summary>
        private void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (Object.ReferenceEquals(toWritePermRecords, null)) { throw new ArgumentNullException("toWritePermRecords"); }
            foreach (PermissionRecord rd in toWritePermRecords)
            {
                if (!(rd.PermElementId is InvariantElementId) || !(rd.PermInfo is ElementPermissionInfo))
                {
                    throw new ArgumentException("PermElementId is not an InvariantElementId or PermInfo is not an ElementPermissionInfo");
                }
                if (!rd.PermElementId.isValid() || !rd.PermInfo.isValid())
                {
                    throw new ArgumentException("PermElementId or PermInfo is not valid");
                }
            }
            checkAccess(false);
            // Overwrite starts from an empty dictionary without reading the file. Otherwise the
            // stored entries are loaded first, and incoming records replace any entry with the
            // same id.
            if (bOverwrite)
            {
                mPermRdDict = new SortedDictionary<InvariantElementId, ElementPermissionInfo>();
            }
            else
            {
                loadFileIntoMemory(false);
            }
            foreach (var rd in toWritePermRecords)
            {
                // Clones of the id and info are stored, not the caller's own objects.
                var eId = rd.PermElementId.Clone() as InvariantElementId;
                var pInfo = rd.PermInfo.Clone() as ElementPermissionInfo;
                mPermRdDict[eId] = pInfo;
                mIsDirty = true;
            }
            syncMemoryFileToDisk(false);
        }
        /// <summary>
        /// Copies every record into a newly created file at strFileName through a second, writable
        /// source instance. The finally block closes that instance on success and on failure, and
        /// any exception is rethrown after setting bStatus.
        /// </summary>
        public bool writeAllRecordsToFile(string strFileName)
        {
            bool bStatus = true;
            List<PermissionRecord> allRds = new List<PermissionRecord>();
            readAll(allRds);
            ElementPermissionFileSource destSource = new ElementPermissionFileSource();
            try
            {
                destSource.openPermissionSource(strFileName, SourceOption.CreateNew, false/*bReadOnly*/);
                destSource.writeAllRecords(allRds);
            }
            catch (Exception)
            {
                bStatus = false;
                throw;
            }
            finally
            {
                destSource.closePermissionSource();
            }
            return bStatus;
        }
        /// <summary>
        /// Builds mPermRdDict from the file, or returns at once when it is already loaded and
        /// bForce is false. Every failure leaves the dictionary null and throws either a corruption
        /// or a read-failed exception.
        /// </summary>
        private void loadFileIntoMemory(bool bForce)
        {
            if (mHaveLoad && null != mPermRdDict && !bForce)
            {
                return;
            }
            // An empty file yields an empty dictionary. This early return skips setting mHaveLoad,
            // so the next call builds it again.
            mPermRdDict = new SortedDictionary<InvariantElementId, ElementPermissionInfo>();
            if (this.IsEmpty)
            {
                return;
            }
            // The shared stream may sit anywhere after earlier writes, so reading starts from
            // offset 0.
            mFileStream.Seek(0, System.IO.SeekOrigin.Begin);
            var binaryReader = new System.IO.BinaryReader(mFileStream, sPermissionFileEncoding);
            InvariantElementId toReadId = new InvariantElementId();
            ElementPermissionInfo permInfo = new ElementPermissionInfo();
            try
            {
                toReadId.deserialize(binaryReader);
                permInfo.deserialize(binaryReader);
                PermissionRecord rd = new PermissionRecord(toReadId, permInfo);
                // The header must match the standard record completely. Its id carries
                // headerMagicNumber, so any other opening record is rejected.
                if (!rd.Equals(standardHeaderPermRd))
                {
                    throw new PermissionSourceCorruptionException(mFilePath, "bad header magic");
                }
                // The loop exits only through the break for a sentinel at end of file, or through
                // an exception.
                while (true)
                {
                    toReadId = new InvariantElementId();
                    permInfo = new ElementPermissionInfo();
                    toReadId.deserialize(binaryReader);
                    permInfo.deserialize(binaryReader);
                    // Ordinary entries must be valid. The first invalid record is treated as the
                    // candidate end marker, which relies on the sentinel itself failing isValid.
                    if (!toReadId.isValid() || !permInfo.isValid())
                    {
                        PermissionRecord rdInvalid = new PermissionRecord(toReadId, permInfo);
                        // The two flags give four outcomes. A sentinel at the end stops the loop.
                        // A sentinel before the end is "premature". Another invalid record at the
                        // end means a missing or corrupt sentinel. Anything else is an invalid
                        // entry.
                        bool bIsSentinel = (rdInvalid.Equals(standardSentinelPermRd));
                        bool bIsEndingOfFile = (binaryReader.BaseStream.Position == binaryReader.BaseStream.Length);
                        if (bIsSentinel && bIsEndingOfFile) { break; }
                        if (bIsSentinel && !bIsEndingOfFile)
                        {
                            throw new PermissionSourceCorruptionException(mFilePath, "premature sentinel");
                        }
                        if (!bIsSentinel && bIsEndingOfFile)
                        {
                            throw new PermissionSourceCorruptionException(mFilePath, "missing or corrupt sentinel");
                        }
                        throw new PermissionSourceCorruptionException(mFilePath, "invalid element checkout record");
                    }
                    // Add throws on an id that appears twice in the file. The catch below then
                    // classifies that failure by how far the reader got.
                    mPermRdDict.Add(toReadId, permInfo);
                }
            }
            catch (Exception exc)
            {
                // A partial dictionary is never kept.
                mPermRdDict = null;
                if (exc is PermissionSourceCorruptionException) { throw; }
                // A failure of another kind is classified by stream position. With unread bytes
                // left it becomes a read failure wrapping the original exception. Once the reader
                // has reached the end, for example inside a truncated record, it becomes
                // corruption carrying the original message.
                if (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    throw new PermissionSourceReadFailedException(mFilePath, exc);
                }
                else
                {
                    throw new PermissionSourceCorruptionException(mFilePath, exc.Message);
                }
            }
            mHaveLoad = true;
        }
        /// <summary>
        /// Rewrites the whole file from mPermRdDict: the header, each entry in key order, then the
        /// sentinel.
        /// </summary>
        private void syncMemoryFileToDisk(bool bForceSync)
        {
            // The write is skipped only when nothing changed, no sync is forced, and the file is
            // not empty. An empty file therefore always gets at least a header and a sentinel.
            if (!mIsDirty && !bForceSync && !IsEmpty)
            {
                return;
            }
            try
            {
                // The truncate and rewrite are bracketed by beginAtomWrite and endAtomWrite on the
                // shared stream.
                mFileStream.beginAtomWrite();
                // Truncating first ensures a shorter dictionary leaves no old bytes after the new
                // sentinel, where they would trip the end-of-file check when loading.
                mFileStream.SetLength(0);
                mFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                var binaryWriter = new System.IO.BinaryWriter(mFileStream, sPermissionFileEncoding);
                standardHeaderPermRd.serialize(binaryWriter);
                foreach (InvariantElementId toWriteEId in mPermRdDict.Keys)
                {
                    toWriteEId.serialize(binaryWriter);
                    mPermRdDict[toWriteEId].serialize(binaryWriter);
                }
                standardSentinelPermRd.serialize(binaryWriter);
                binaryWriter.Flush();
                mIsDirty = false;
                mFileStream.endAtomWrite();
            }
            catch (Exception exc)
            {
                // After a failed write the file contents are unknown, so the cache and the loaded
                // flag are dropped and the next call reloads.
                mPermRdDict = null;
                mHaveLoad = false;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
        }
        #endregion
        #region private members
        static ElementPermissionFileSource()
        {
            // The eight hex digits are parsed as base 16 into the int used for the header record's
            // original id.
            headerMagicNumber = Convert.ToInt32("CEFAEDFE", 16);
            InvariantElementId headerId = new InvariantElementId(new GUIDValue(),
                new OriginalElementId(headerMagicNumber));
            standardHeaderPermRd = new PermissionRecord(headerId, new ElementPermissionInfo());
            // Both parts are default-constructed, which is what loadFileIntoMemory compares the
            // first invalid record against.
            standardSentinelPermRd = new PermissionRecord(new InvariantElementId(), new ElementPermissionInfo());
        }
        #endregion        
    }
}
