/*
 * Defines the exceptions raised by the permission file sources: a base that records the failing
 * source path and logs itself, and one subclass per kind of failure. The file-source code throws
 * them as each step fails. HasOpened comes from a second open, NotFound from SourceOption.Open
 * with no file, and NotOpened and OutOfLock from access checks. OpenFailed and CreateFailed come
 * from opening, and the internal Read and Write failure types wrap any error in a whole-file read
 * or write. Catching PermissionSourceException covers every type declared here.
 */
using System;
using System.Runtime.Serialization;

using DataStorage.Permissions.Utility;
using DataStorageUtility.Logging;

namespace DataStorage.Permissions
{
	/// <summary>
	/// Carries the path of the failing source in PermissionSourcePath; code outside this assembly
	/// can only catch the internal read and write failures through this type.
	/// </summary>
	[Serializable]
	public class PermissionSourceException : Exception
	{
		/// <summary>
		/// Only this constructor and the one taking an inner exception log, and they do it as soon
		/// as the object is built, so the failure is logged even if nobody catches it; the
		/// parameterless, message-only and serialization constructors leave the path null and log
		/// nothing.
		/// </summary>
		public PermissionSourceException (string permSrcPath, string errMsg)
			: base(errMsg)
		{
			mPermSrcPath = permSrcPath;
			LogUtility.logException(this);
		}

		/// <summary>
		/// Message is read from innerException, so innerException must not be null; the original
		/// error stays reachable through InnerException.
		/// </summary>
		public PermissionSourceException (string permSrcPath, Exception innerException)
			: base(innerException.Message, innerException) 
		{
			mPermSrcPath = permSrcPath;
			LogUtility.logException(this);
		}

		public PermissionSourceException ()
			: base() 
		{
		}

		public PermissionSourceException (string message) 
			: base(message) 
		{
		}

		protected PermissionSourceException (SerializationInfo info, StreamingContext context) 
			: base(info, context) 
		{
		}

		public string PermissionSourcePath { get { return mPermSrcPath; } }
		/// <summary>
		/// Reports only path and message, e.g. "FilePath: perm.bin, ErrMsg: the file is not
		/// opened", so the type name, stack trace and inner exception are left out of this text.
		/// </summary>
		public override string ToString()
		{
			return String.Format ("FilePath: {0}, ErrMsg: {1}", mPermSrcPath, Message);
		}

		/// <summary>
		/// Can be empty when thrown by a source that was never opened or was closed, because
		/// mFilePath starts empty and closePermissionSource resets it to an empty string.
		/// </summary>
		protected string mPermSrcPath;
	}//PermissionSourceException

	//
	// Corruption check failed on reading database
	//
	[Serializable]
	public class PermissionSourceCorruptionException : PermissionSourceException
	{
		/// <summary>
		/// The one-argument form uses the class name itself as the message.
		/// </summary>
		public PermissionSourceCorruptionException (string permSrcPath)
			: base(permSrcPath, "PermissionSourceCorruptionException") 
		{}

		public PermissionSourceCorruptionException (string permSrcPath, string errMsg)
			: base(permSrcPath, errMsg) 
		{}

		public PermissionSourceCorruptionException ()
			: base() 
		{}

		/// <summary>
		/// This binds to the base constructor taking a path and an inner exception, so the first
		/// argument is stored in PermissionSourcePath and Message comes from innerException; the
		/// matching constructor of each sibling below works the same way.
		/// </summary>
		public PermissionSourceCorruptionException (string message, Exception innerException)
			: base(message, innerException) 
		{}

		protected PermissionSourceCorruptionException (SerializationInfo info, StreamingContext context)
			: base(info, context) 
		{}
	}//end PermissionSourceCorruptionException

	//
    // Create permission source failed e.g. no-right-to-write folder
    //
	[Serializable]
	public class PermissionSourceCreateFailedException : PermissionSourceException
	{
		/// <summary>
		/// Raised when the parent folder or the empty file cannot be made; the folder case replaces
		/// the original error with a fixed message, and the file case keeps only its message text.
		/// </summary>
		public PermissionSourceCreateFailedException (string permSrcPath)
			: base(permSrcPath, "PermissionSourceCreateFailedException") 
		{}

		public PermissionSourceCreateFailedException (string permSrcPath, string errMsg)
			: base(permSrcPath, errMsg) 
		{}

		public PermissionSourceCreateFailedException ()
			: base() 
		{}

		public PermissionSourceCreateFailedException (string message, Exception innerException)
			: base(message, innerException) 
		{}

		protected PermissionSourceCreateFailedException (SerializationInfo info, StreamingContext context)
			: base(info, context) 
		{}
	}//end PermissionSourceCreateFailedException

	//
	// Double open is not allowed
	//
	[Serializable]
	public class PermissionSourceHasOpenedException : PermissionSourceException
	{
		/// <summary>
		/// Raised when openPermissionSource runs while a stream is still open; call
		/// closePermissionSource first to reopen.
		/// </summary>
		public PermissionSourceHasOpenedException (string permSrcPath)
			: base(permSrcPath, "PermissionSourceHasOpenedException") 
		{}

		public PermissionSourceHasOpenedException (string permSrcPath, string errMsg)
			: base(permSrcPath, errMsg) 
		{}

		public PermissionSourceHasOpenedException ()
			: base() 
		{}

		public PermissionSourceHasOpenedException (string message, Exception innerException)
			: base(message, innerException) 
		{}

		protected PermissionSourceHasOpenedException (SerializationInfo info, StreamingContext context)
			: base(info, context) 
		{}
	}//class PermissionSourceHasOpenedException

	//
    // Required PermissionSource does NOT exist at specified path
	//
	[Serializable]
	public class PermissionSourceNotFoundException : PermissionSourceException
	{
		public PermissionSourceNotFoundException (string permSrcPath)
			: base (permSrcPath, "PermissionSourceNotFoundException") 
		{}

		public PermissionSourceNotFoundException (string permSrcPath, string errMsg)
			: base (permSrcPath, errMsg) 
		{}

		public PermissionSourceNotFoundException ()
			: base() 
		{}

		public PermissionSourceNotFoundException (string message, Exception innerException)
			: base (message, innerException) 
		{}

		protected PermissionSourceNotFoundException (SerializationInfo info, StreamingContext context) 
			: base (info, context) 
		{}
	}//end PermissionSourceNotFoundException

	//
    // Any operation on a NOT-openned PermissionSource
    //
	[Serializable]
	public class PermissionSourceNotOpenedException : PermissionSourceException
	{
		/// <summary>
		/// Raised by checkAccess and IsEmpty when no stream is open, either before
		/// openPermissionSource or after closePermissionSource.
		/// </summary>
		public PermissionSourceNotOpenedException (string permSrcPath)
			: base(permSrcPath, "PermissionSourceNotOpenedException") 
		{}

		public PermissionSourceNotOpenedException (string permSrcPath, string errMsg)
			: base(permSrcPath, errMsg) 
		{}

		public PermissionSourceNotOpenedException ()
			: base() 
		{}

		public PermissionSourceNotOpenedException (string message, Exception innerException)
			: base(message, innerException) 
		{}

		protected PermissionSourceNotOpenedException (SerializationInfo info, StreamingContext context)
			: base(info, context) 
		{}
	}//end PermissionSourceNotOpenedException

	//
	// Something wrong but no specific exception 
    //
	[Serializable]
	public class PermissionSourceOpenFailedException : PermissionSourceException
	{
		/// <summary>
		/// Raised when the AtomFileStream cannot be opened; only the inner error's message text is
		/// kept, not the exception object.
		/// </summary>
		public PermissionSourceOpenFailedException (string permSrcPath)
			: base(permSrcPath, "PermissionSourceOpenFailedException") 
		{}

		public PermissionSourceOpenFailedException (string permSrcPath, string errMsg)
			: base(permSrcPath, errMsg) 
		{}

		public PermissionSourceOpenFailedException ()
			: base() 
		{}

		public PermissionSourceOpenFailedException (string message, Exception innerException)
			: base(message, innerException) 
		{}

		protected PermissionSourceOpenFailedException (SerializationInfo info, StreamingContext context)
			: base(info, context) 
		{}
	}//end PermissionSourceOpenFailedException

	//
	// Lock one PermissionSource in exclusive manner
	// 
	[Serializable]
	public class PermissionSourceOutOfLockException : PermissionSourceException
	{
		/// <summary>
		/// Raised when a write is attempted on a source opened read-only; read-only opens share
		/// reads, while writable opens use FileShare.None.
		/// </summary>
		public PermissionSourceOutOfLockException (string permSrcPath)
			: base (permSrcPath, "PermissionSourceOutOfLockException") 
		{}

		public PermissionSourceOutOfLockException (string permSrcPath, string errMsg)
			: base (permSrcPath, errMsg) 
		{}

		public PermissionSourceOutOfLockException ()
			: base() 
		{}

		public PermissionSourceOutOfLockException (string message, Exception innerException)
			: base (message, innerException) 
		{}

		protected PermissionSourceOutOfLockException (SerializationInfo info, StreamingContext context)
			: base (info, context) 
		{}
	}//end PermissionSourceOutOfLockException

	//
	// Database exception wrapper
	//
	[Serializable]
	internal class PermissionSourceReadFailedException : PermissionSourceException
	{
		/// <summary>
		/// Wraps any failure of a whole-file read, including a short read where fewer bytes arrive
		/// than the stream length reports.
		/// </summary>
		public PermissionSourceReadFailedException (string permSrcPath, Exception innerException) 
			: base (permSrcPath, innerException)
		{}

		public PermissionSourceReadFailedException () 
			: base() 
		{}

		public PermissionSourceReadFailedException (string message) 
			: base(message) 
		{}

		protected PermissionSourceReadFailedException (SerializationInfo info, StreamingContext context)
			: base (info, context) 
		{}
	}//end PermissionSourceReadFailedException

	/// <summary>
	/// Wraps any failure while the file content is replaced between beginAtomWrite and
	/// endAtomWrite; a null buffer is rejected earlier with ArgumentException instead.
	/// </summary>
	[Serializable]
	internal class PermissionSourceWriteFailedException : PermissionSourceException
	{
		public PermissionSourceWriteFailedException (string permSrcPath, Exception innerException) 
			: base (permSrcPath, innerException)
		{}

		public PermissionSourceWriteFailedException () 
			: base() 
		{}

		public PermissionSourceWriteFailedException (string message) 
			: base(message) 
		{}

		protected PermissionSourceWriteFailedException (SerializationInfo info, StreamingContext context)
			: base (info, context) 
		{}
	}//end PermissionSourceWriteFailedException

}//namespace
