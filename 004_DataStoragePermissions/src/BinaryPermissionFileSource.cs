using System;
using System.IO;

namespace DataStorage.Permissions
{
	//
	// Abstration of RequestPermissionSource, UserPermissionSource and ElementPermissionSource
	//
	public class BinaryPermissionFileSource : PermissionFileSource
	{
		//
		// Default constructor
		//
        public BinaryPermissionFileSource() { }

		public byte[] readAllBytes()
		{
			// Reading is allowed whether the source was opened read-only or writable.
			checkAccess(true);

			try
			{
				//read into buffer
				byte[] rawData = new byte[mFileStream.Length];

				//Be sure the stream is at head
				mFileStream.Seek(0, SeekOrigin.Begin);
				int cb = 0;
				// A single Read call is used, and a short read counts as a failure rather than
				// being retried.
				cb = mFileStream.Read(rawData, 0, rawData.Length);
				if (cb < rawData.Length)
				{
					//If less bytes read, then fail
					throw new IOException();
				}

				return rawData;
			}
			catch (Exception e)
			{
				// Any error, including the short read, is wrapped with the file path.
				throw new PermissionSourceReadFailedException(mFilePath, e);
			}
		}//end readAllBytes

		public void writeAllBytes(byte[] rawData)
		{
			if (Object.ReferenceEquals(rawData, null))
			{
				// An empty array is allowed and leaves the file empty.
				throw new ArgumentException("rawData is null");
			}

			checkAccess(false);

			try
			{
				mFileStream.beginAtomWrite();
				mFileStream.SetLength(0);
				mFileStream.Write(rawData, 0, rawData.Length);
				// Flush comes before the atomic write ends, so all bytes are written first.
				mFileStream.Flush();
				mFileStream.endAtomWrite();
			}
			catch (Exception e)
			{
				throw new PermissionSourceWriteFailedException(mFilePath, e);
			}
		}
	}//class BinaryPermissionFileSource

}//namespace
