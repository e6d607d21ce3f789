/*
 * Keeps workset permission records in a file as serialized id/info pairs in WorksetElementId
 * order, followed by one sentinel record, and caches them in the sorted map mRdMap. Reads and
 * writes call LoadFileIntoMap to fill the map once. Writes change the map, then storeMapIntoFile
 * rewrites the whole file; writeAllRecords starts from an empty map instead of loading. A load or
 * store failure, or a record of the wrong type, sets the map to null, which forces the next call
 * to reload.
 */
using System;
using System.Collections.Generic;

namespace DataStorage.Permissions
{
    public class WorksetPermissionFileSource : PermissionFileSource, IWorksetPermissionSource
    {
        private SortedDictionary<WorksetElementId, WorksetPermissionInfo> mRdMap = null;
        /// <summary>
        /// A default id paired with a default info, written last. The loader requires the final
        /// record it reads to equal it.
        /// </summary>
        private static readonly PermissionRecord sSentinel;
        #region public members
        public WorksetPermissionFileSource()
        {
        }
        public override void closePermissionSource()
        {
            mRdMap = null;
            base.closePermissionSource();
        }
        /// <summary>
        /// Records come back in ascending WorksetElementId order, appended to whatever the
        /// collection already holds.
        /// </summary>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (readPermRecords == null) { throw new ArgumentNullException("readPermRecords"); }
            checkAccess(true);
            LoadFileIntoMap(false);
            int nReadCount = 0;
            foreach (var elem in mRdMap)
            {
                readPermRecords.Add(new PermissionRecord(elem.Key, elem.Value));
                nReadCount++;
            }
            return nReadCount;
        }
        /// <summary>
        /// Each requested id either adds a record and counts toward the result, or has a clone
        /// added to unReadIds.
        /// </summary>
        public int readRecords(ICollection<WorksetElementId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<WorksetElementId> unReadIds)
        {
            if (toReadIds == null) { throw new ArgumentNullException("toReadIds"); }
            if (readPermRecords == null) { throw new ArgumentNullException("readPermRecords"); }
            if (unReadIds == null) { throw new ArgumentNullException("unReadIds"); }
            checkAccess(true);
            LoadFileIntoMap(false);
            int nReadCount = 0;
            foreach (var toReadId in toReadIds)
            {
                if (mRdMap.ContainsKey(toReadId))
                {
                    readPermRecords.Add(new PermissionRecord(toReadId, mRdMap[toReadId]));
                    nReadCount++;
                }
                else
                {
                    unReadIds.Add((WorksetElementId)toReadId.Clone());
                }
            }
            return nReadCount;
        }
        public PermissionRecord readRecord(WorksetElementId toReadId)
        {
            if (toReadId == null) { throw new ArgumentNullException("toReadId"); }
            checkAccess(true);
            LoadFileIntoMap(false);
            return mRdMap.ContainsKey(toReadId) ? new PermissionRecord(toReadId, mRdMap[toReadId]) : null;
        }
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, false/*bOverwrite*/);
        }
        /// <summary>
        /// Ids that are not stored are ignored. The file is rewritten even when nothing was
        /// removed.
        /// </summary>
        public void deleteRecords(ICollection<WorksetElementId> toDeleteIds)
        {
            if (toDeleteIds == null) { throw new ArgumentNullException("toDeleteIds"); }
            checkAccess(false);
            LoadFileIntoMap(false);
            foreach (var toDeleteId in toDeleteIds)
            {
                if (mRdMap.ContainsKey(toDeleteId))
                {
                    mRdMap.Remove(toDeleteId);
                }
            }
            storeMapIntoFile();
        }
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, true);
        }
        #endregion
        #region private members
        /// <summary>
        /// Types are checked one record at a time during insertion, so records before a bad one
        /// have already been placed in the map when it is dropped. The file is not written in that
        /// case.
        /// </summary>
        private void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (toWritePermRecords == null) { throw new ArgumentNullException("toWritePermRecords"); }
            checkAccess(false);
            if (bOverwrite)
            {
                mRdMap = new SortedDictionary<WorksetElementId, WorksetPermissionInfo>();
            }
            else {
                LoadFileIntoMap(false);
            }
            foreach (var rd in toWritePermRecords)
            {
                if (!(rd.PermElementId is WorksetElementId) || !(rd.PermInfo is WorksetPermissionInfo))
                {
                    mRdMap = null;
                    throw new ArgumentException("PermElementId is not a WorksetElementId or PermInfo is not a WorksetPermissionInfo");
                }
                // Records whose user is no-one are skipped without error, and any existing entry
                // for that workset is left as it was. A type error found partway through drops
                // the map, so the next call reads the file again.
                if (!rd.PermInfo.UserId.isNoOne())
                {
                    var wId = rd.PermElementId.Clone() as WorksetElementId;
                    var permInfo = rd.PermInfo.Clone() as WorksetPermissionInfo;
                    if (mRdMap.ContainsKey(wId))
                    {
                        mRdMap[wId] = permInfo;
                    }
                    else
                    {
                        mRdMap.Add(wId, permInfo);
                    }
                }
            }
            storeMapIntoFile();
        }

        /// <summary>
        /// Reads id/info pairs until the end of the stream or the first invalid pair. That last
        /// pair must equal the sentinel and end the file exactly.
        /// </summary>
        private void LoadFileIntoMap(bool bForce)
        {
            if (null != mRdMap && !bForce)
            {
                return;
            }
            mRdMap = new SortedDictionary<WorksetElementId, WorksetPermissionInfo>();
            if (IsEmpty) { return; }
            try
            {
                mFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                var bReader = new System.IO.BinaryReader(mFileStream, sPermissionFileEncoding);
                // Starting from the sentinel's own values means the end check passes when no pair
                // is read at all.
                var checkedId = sSentinel.PermElementId as WorksetElementId;
                var permInfo = sSentinel.PermInfo as WorksetPermissionInfo;
                while (mFileStream.Position < mFileStream.Length)
                {
                    checkedId = new WorksetElementId();
                    permInfo = new WorksetPermissionInfo();
                    checkedId.deserialize(bReader);
                    permInfo.deserialize(bReader);
                    if (!checkedId.isValid() || !permInfo.isValid())
                    {
                        break;
                    }
                    mRdMap.Add(checkedId, permInfo);
                }
                // Corruption covers bytes left after an early invalid pair, and a file whose last
                // pair is valid or differs from the sentinel. Example: [w1,i1][w2,i2][sentinel]
                // loads two entries and passes.
                if ((mFileStream.Position < mFileStream.Length) 
                    || !sSentinel.PermElementId.Equals(checkedId) 
                    || !sSentinel.PermInfo.Equals(permInfo))
                {
                    throw new PermissionSourceCorruptionException(mFilePath,
                        "position " + mFileStream.Position
                        + " length " + mFileStream.Length
                        + " worksetId " + checkedId
                        + " permInfo " + permInfo);
                }
            }
            catch (Exception exc)
            {
                mRdMap = null;
                // Corruption passes through unchanged, and any other error is wrapped as a read
                // failure.
                if (exc is PermissionSourceCorruptionException) { throw; }
                throw new PermissionSourceReadFailedException(mFilePath, exc);
            }
        }
        private void storeMapIntoFile()
        {
            // A null map means nothing is known to write, so the file is left alone.
            if (null == mRdMap)
            {
                return;
            }
            try
            {
                mFileStream.beginAtomWrite();
                // Truncating first keeps bytes from a longer earlier file from sitting after the
                // new sentinel, where the loader would report corruption.
                mFileStream.SetLength(0);
                var bWriter = new System.IO.BinaryWriter(mFileStream, sPermissionFileEncoding);
                foreach (var rd in mRdMap)
                {
                    rd.Key.serialize(bWriter);
                    rd.Value.serialize(bWriter);
                }
                sSentinel.serialize(bWriter);
                bWriter.Flush();
                mFileStream.endAtomWrite();
            }
            catch (Exception exc)
            {
                // After a failed write the map is dropped, so the next call reloads whatever the
                // file now holds.
                mRdMap = null;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
        }
        #endregion
        #region static constructor
        static WorksetPermissionFileSource()
        {
            sSentinel = new PermissionRecord(new WorksetElementId(), new WorksetPermissionInfo());
        }
        #endregion
    }
}
