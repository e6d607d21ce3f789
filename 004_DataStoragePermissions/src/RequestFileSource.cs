/*
 * Stores a list of element permission requests in a file: a 32-bit request count followed by that
 * many serialized requests. After the first load the list is cached in mMapReqList. Reads go
 * through loadFileIntoMap and hand out clones. writeAll replaces both the cache and the file,
 * while appendRequest patches the count at the start and adds one request at the end. writeAll and
 * the loader check lists with RequestPermissionSourceUtility.checkRequests, and any failure while
 * reading or writing clears the cache so the next call reloads from the file.
 */
using System;
using System.Collections.Generic;

namespace DataStorage.Permissions
{
    public class RequestFileSource : PermissionFileSource, IRequestPermissionSource
    {
        #region public members
        public RequestFileSource()
        {
        }
        /// <summary>
        /// The cached list is dropped so a later open reads its own file.
        /// </summary>
        public override void closePermissionSource()
        {
            mMapReqList = null;
            base.closePermissionSource();
        }
        /// <summary>
        /// Appends clones in file order, so callers cannot change the cached requests, and returns
        /// the cached count.
        /// </summary>
        public int readAll(IList<ElementPermissionRequest> readEPermReqs)
        {
            if (readEPermReqs == null) { throw new ArgumentNullException("readEPermReqs"); }
            checkAccess(true);
            loadFileIntoMap(false);
            for (int i = 0; i < mMapReqList.Count; i++)
            {
                readEPermReqs.Add(mMapReqList[i].Clone() as ElementPermissionRequest);
            }
            return mMapReqList.Count;
        }
        /// <summary>
        /// The list is validated before the cache is touched, so a null entry or a repeated
        /// RequestId throws with cache and file unchanged.
        /// </summary>
        public void writeAll(IList<ElementPermissionRequest> toWriteEPermReqs)
        {
            if (toWriteEPermReqs == null) { throw new ArgumentNullException("toWriteEPermReqs"); }
            checkAccess(false);
            if (!RequestPermissionSourceUtility.checkRequests(toWriteEPermReqs))
            {
                throw new ArgumentException("toWriteEPermReqs is not a valid request list");
            }
            // The cache takes clones, while the file is written from the caller's own objects.
            mMapReqList = new List<ElementPermissionRequest>(toWriteEPermReqs.Count);
            for (int i = 0; i < toWriteEPermReqs.Count; i++)
            {
                this.mMapReqList.Add(toWriteEPermReqs[i].Clone() as ElementPermissionRequest);
            }
            try
            {
                mFileStream.beginAtomWrite();
                // Truncating first removes any requests from an older, longer list.
                mFileStream.SetLength(0);
                var bWriter = new System.IO.BinaryWriter(mFileStream, sPermissionFileEncoding);
                int nRequestCount = toWriteEPermReqs.Count;
                // The count goes first, as the 4 bytes that loadFileIntoMap reads before the
                // requests.
                bWriter.Write(nRequestCount);
                for (int i = 0; i < toWriteEPermReqs.Count; i++)
                {
                    toWriteEPermReqs[i].serialize(bWriter);
                }
                mFileStream.Flush();
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                mMapReqList = null;
                throw;
            }
            catch (Exception exc)
            {
                mMapReqList = null;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
        }

        /// <summary>
        /// Returns false, writing nothing, when an equal request is already cached. Otherwise it
        /// updates the cache and the file and returns true.
        /// </summary>
        public bool appendRequest(ElementPermissionRequest toWriteOneEPermReq)
        {
            if (toWriteOneEPermReq == null) { throw new ArgumentNullException("toWriteOneEPermReq"); }
            checkAccess(false);
            loadFileIntoMap(false);
            if (mMapReqList.Contains(toWriteOneEPermReq))
            {
                return false;
            }
            // A clone is stored, as in writeAll.
            mMapReqList.Add(toWriteOneEPermReq.Clone() as ElementPermissionRequest);
            try
            {
                mFileStream.beginAtomWrite();
                var bWriter = new System.IO.BinaryWriter(mFileStream, sPermissionFileEncoding);
                // Only the leading count is rewritten in place. Example: with two requests stored,
                // the first 4 bytes change from 2 to 3, and the new request is then written after
                // the existing ones.
                mFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                var nRequestCount = mMapReqList.Count;
                bWriter.Write(nRequestCount);
                // Moving to the end after rewriting the count keeps the earlier requests intact.
                mFileStream.Seek(0, System.IO.SeekOrigin.End);
                toWriteOneEPermReq.serialize(bWriter);
                mFileStream.Flush();
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                mMapReqList = null;
                throw;
            }
            catch (Exception exc)
            {
                mMapReqList = null;
                throw new PermissionSourceWriteFailedException(mFilePath, exc);
            }
            return true;
        }
        #endregion
        #region private members
        /// <summary>
        /// Fills mMapReqList from the file unless it is already cached and bForce is false.
        /// </summary>
        private void loadFileIntoMap(bool bForce)
        {
            if (null != mMapReqList && !bForce)
            {
                return;
            }
            this.mMapReqList = new List<ElementPermissionRequest>();
            if (!IsEmpty)
            {
                try
                {
                    var bReader = new System.IO.BinaryReader(mFileStream, sPermissionFileEncoding);
                    mFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                    int nRequestCount = -1;
                    // A file of 1 to 3 bytes leaves the count at -1. That case, like a negative
                    // stored count, is reported as corruption.
                    if (mFileStream.Length >= mBytesForRequestCount)
                    {
                        nRequestCount = bReader.ReadInt32();
                    }
                    else if (mFileStream.Length == 0)
                    {
                        nRequestCount = 0;
                    }
                    if (nRequestCount < 0)
                    {
                        throw new PermissionSourceCorruptionException(mFilePath, "request count is negative or missing");
                    }
                    ElementPermissionRequest eReq = null;
                    int i = 0;
                    // Reading stops at the stored count or at end of file, whichever comes first.
                    for (; i < nRequestCount && mFileStream.Position < mFileStream.Length; i++)
                    {
                        eReq = new ElementPermissionRequest();
                        eReq.deserialize(bReader);
                        mMapReqList.Add(eReq);
                    }
                    // The file must end exactly after the counted requests, and they must pass
                    // checkRequests. Example: a count of 3 with bytes for only two requests ends
                    // the loop at i = 2 and is reported as corruption.
                    if ((mFileStream.Position < mFileStream.Length)
                        || (i < nRequestCount)
                        || !RequestPermissionSourceUtility.checkRequests(mMapReqList))
                    {
                        throw new PermissionSourceCorruptionException(mFilePath, "more requests, less requests, or invalid requests");
                    }
                }
                catch (PermissionSourceException)
                {
                    // Permission exceptions pass through unchanged. Any other error, such as a
                    // failed deserialize, becomes a read failure. Both paths drop the partial
                    // list.
                    mMapReqList = null;
                    throw;
                }
                catch (Exception exc)
                {
                    mMapReqList = null;
                    throw new PermissionSourceReadFailedException(mFilePath, exc);
                }
            }
        }
        #endregion
        #region private members
        /// <summary>
        /// Matches the size of the Int32 count that BinaryWriter.Write(int) puts at the start of
        /// the file.
        /// </summary>
        private const int mBytesForRequestCount = 4;
        /// <summary>
        /// Null until the first load, and again after close or any read or write failure.
        /// </summary>
        private List<ElementPermissionRequest> mMapReqList = null;
        #endregion
    }
}
