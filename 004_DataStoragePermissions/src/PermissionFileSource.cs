using System;
using System.IO;
using System.Text;

using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
	//
	// Abstration of RequestPermissionSource, UserPermissionSource and ElementPermissionSource
	//
	public abstract class PermissionFileSource : IPermissionSource, IDisposable
	{
		//
		// Actaully we can choose UTF-8 for permission source, but the permission source can be edit by hand so UTF-16(unicode) is better because its easy reading.
		//
		protected static Encoding sPermissionFileEncoding = Encoding.Unicode;

		//
		// Default constructor
		//
		public PermissionFileSource()
		{
		}

		//
		// Open one permission source by path
		//
		public virtual void openPermissionSource(string sourcePath, SourceOption sourceOption, bool bReadOnly)
		{
			// One source instance holds one file; it must be closed before opening another.
			if (mFileStream != null)
			{
				throw new PermissionSourceHasOpenedException(mFilePath, "the file has been opened");
			}

			mFilePath = sourcePath;
			mSourceOption = sourceOption;
			mIsReadOnly = bReadOnly;

			try
			{
				createPermissionSourceIfNeeded();
				openPermissionSource();
			}
			catch (Exception)
			{
				// On failure the state goes back to closed, so another open can be tried.
				mFilePath = string.Empty;
				mFileStream = null;
				throw;
			}
		}//end openPermissionSource

		//
		// Close the permission source which might be a process of flushing
		//
		public virtual void closePermissionSource()
		{
			// The path is cleared even when nothing was open, so closing twice is harmless.
			mFilePath = string.Empty;
			if (mFileStream != null)
			{
				mFileStream.Close();
				mFileStream = null;
			}
		}//end closePermissionSource

		//
		// Return true if openPermissionSource called and not closePermissionSource yet
		// It's a utility function and should be overrided or reimplemented by any sub-class
		//
		public bool IsOpened { get { return null != mFileStream; } }

		//
		// Return true if openPermissionSource called with read-only
		//
		public bool IsReadOnly	{ get { return mIsReadOnly; } }

		//
		// Return the opened file-path - if any
		//
		public string SourcePath { get { return mFilePath; } }

		//
		// Provide the encoding of each file which can be changed by subclass
		//
		public Encoding Encoding { get { return sPermissionFileEncoding; } }

		//
		// Return true if permission source or cache is empty. It's a utility function
		// and should be override or reimplemented by any sub-class
		//
		public virtual bool IsEmpty
		{
			get 
			{
				if (mFileStream == null)
				{
					throw new PermissionSourceNotOpenedException(mFilePath, "the file is not opened");
				}
				// Only an empty file counts as empty; a file holding only a header is not empty
				// here.
				return mFileStream.Length == 0;
			}
		}//end IsEmpty

		public void Dispose ()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}//end Dispose

		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				this.closePermissionSource();
			}
		}//end Dispose

		//
		// If needed, create something to save a series of permission records based on the permissionPath
		//
		protected void createPermissionSourceIfNeeded()
		{
            if (mFilePath == null)
            {
                // An empty path passes this check and fails later in the path and file calls.
                throw new ArgumentNullException("mFilePath is null", (Exception)null);
            }

			bool bCreateEmpty = false;
			switch (mSourceOption)
			{
				case SourceOption.Open:
					if (! File.Exists(mFilePath))
					{
						throw new PermissionSourceNotFoundException(mFilePath, "the file does not exist");
					}
					break;

				case SourceOption.CreateNew:
					// CreateNew always recreates the file, emptying any existing content.
					bCreateEmpty = true;
					break;

				case SourceOption.OpenOrCreate:
					if (! File.Exists(mFilePath))
					{
						bCreateEmpty = true;
					}
					break;

				default:
					throw new ArgumentException("Unknown SourceOption");
			}//end switch

			if (bCreateEmpty)
			{
				//
				// Create base folder on path before creating the new permission file 
				//
				try
				{
					// GetDirectoryName gives an empty string for a bare file name and null for a
					// root path: there is no folder to create, and the file goes in the current
					// folder (a root path then fails in createEmptyPermissionSource).
					string parentFolderPath = Path.GetDirectoryName(mFilePath);
					if (!string.IsNullOrEmpty(parentFolderPath) && !Directory.Exists(parentFolderPath))
					{
						Directory.CreateDirectory(parentFolderPath);
					}
				}
				catch (Exception)
				{
					throw new PermissionSourceCreateFailedException(mFilePath, "failed to create parent's folder");
				}

				//
				// Create the empty permission file
				//
				createEmptyPermissionSource();
			}
		}//end createPermissionSourceIfNeeded

		//
		// Open AtomicStream
		//
		protected void openPermissionSource()
		{
			FileAccess fileAccess;
			FileShare fileShare;
			if (mIsReadOnly)
			{
				fileAccess = FileAccess.Read;
				// Readers allow other readers but no writers; a writer allows no sharing at all.
				fileShare = FileShare.Read;
			}
			else
			{
				fileAccess = FileAccess.ReadWrite;
				fileShare = FileShare.None;
			}

			try
			{
				// A writer keeps the file locked for as long as the source stays open.
				mFileStream = new AtomFileStream(mFilePath, FileMode.Open, fileAccess, fileShare);
			}
			catch (Exception e)
			{
				mFileStream = null;
				// Only the message of the cause is kept, not the exception itself.
				throw new PermissionSourceOpenFailedException(mFilePath, e.Message);
			}
		}//end openPermissionSource

		//
		// Always check lock in this routine
		//
		protected void checkAccess (bool bToReadOnly)
		{
			if (mFileStream == null)
			{
				throw new PermissionSourceNotOpenedException(mFilePath, "the permission file is not opened");
			}

			// Reads are allowed on any open source, but writes need a writable one.
			if (! bToReadOnly && mIsReadOnly)
			{
				throw new PermissionSourceOutOfLockException(mFilePath, "the permission file is opened ONLY with readOnly");
			}
		}

		//
		// Create a empty permission source (clear any content the permission source may have)
		//
		protected virtual void createEmptyPermissionSource()
		{
			try
			{
				// FileMode.Create truncates an existing file to zero length.
				using (FileStream stream = new FileStream(mFilePath, FileMode.Create, FileAccess.Write))
				{
					stream.Close();
				}
			}
			catch (Exception e)
			{
				throw new PermissionSourceCreateFailedException(mFilePath, e.Message);
			}
		}//end createEmptyPermissionSource

		protected SourceOption mSourceOption;
		private bool mIsReadOnly;
		protected AtomFileStream mFileStream;
		protected string mFilePath = string.Empty;
	}//class PermissionFileSource

}//namespace
