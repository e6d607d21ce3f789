/*
 * Declares the data types exchanged for element and workset permissions: a batch of permission
 * updates and a byte-array form of that batch, per-user permission info with a grant episode,
 * element permission requests, episode and GUID value types, the element id hierarchy, and empty
 * fault types. Each type here that implements ISerializableData writes its fields to a
 * BinaryWriter and reads them back in the same order, building on the writes of its parts. An
 * InvariantElementId, for instance, is its four-byte OriginalElementId followed by its
 * sixteen-byte GUID. Hashes come from one key field that Equals also requires to match, so equal
 * objects hash alike.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Carries one batch of permission changes: updated element and workset records, element and
    /// workset ids listed as nonexistent, pending requests, the user table, new users and a
    /// HasRemovedAll flag. Collections are held by reference, not copied.
    /// </summary>
    [DataContract]
    public class PermissionsUpdates
    {
        [DataMember]
        private ICollection<PermissionRecord> mUpdatedElementPermissionRecords;
        [DataMember]
        private ICollection<InvariantElementId> mNonexistentElementIds;
        [DataMember]
        private ICollection<PermissionRecord> mUpdatedWorksetPermissionRecords;
        [DataMember]
        private ICollection<WorksetElementId> mNonexistentWorksetIds;

        [DataMember]
        private IList<ElementPermissionRequest> mRequestList;

        [DataMember]
        private UserTable mUserTable;

        [DataMember]
        private IList<UserName> mNewUsers;

        [DataMember]
        private bool mHasRemovedAll;

        // Empty required default constructor for serialization
        public PermissionsUpdates()
        {
        }

        /// <summary>
        /// This constructor leaves RequestList and NewUsers null and HasRemovedAll false, so set
        /// them through their properties. The collections passed in are kept as given, so later
        /// changes by the caller show through.
        /// </summary>
        public PermissionsUpdates(ICollection<PermissionRecord> updatedElementPermissionRecords, ICollection<InvariantElementId> nonexistentElementIds, ICollection<PermissionRecord> updatedWorksetPermissionRecords, ICollection<WorksetElementId> nonexistentWorksetIds, UserTable userTable)
        {
            mUpdatedElementPermissionRecords = updatedElementPermissionRecords;
            mNonexistentElementIds = nonexistentElementIds;
            mUpdatedWorksetPermissionRecords = updatedWorksetPermissionRecords;
            mNonexistentWorksetIds = nonexistentWorksetIds;
            mUserTable = userTable;
        }

        public ICollection<PermissionRecord> UpdatedElementPermissionRecords
        {
            get { return mUpdatedElementPermissionRecords; }
            set { mUpdatedElementPermissionRecords = value; }
        }

        public ICollection<InvariantElementId> NonexistentElementIds
        {
            get { return mNonexistentElementIds; }
            set { mNonexistentElementIds = value; }
        }

        public ICollection<PermissionRecord> UpdatedWorksetPermissionRecords
        {
            get { return mUpdatedWorksetPermissionRecords; }
            set { mUpdatedWorksetPermissionRecords = value; }
        }

        public ICollection<WorksetElementId> NonexistentWorksetElementIds
        {
            get { return mNonexistentWorksetIds; }
            set { mNonexistentWorksetIds = value; }
        }

        public IList<ElementPermissionRequest> RequestList
        {
            get { return mRequestList; }
            set { mRequestList = value; }
        }
        
        public UserTable UserTable
        {
            get { return mUserTable; }
            set { mUserTable = value; }
        }

        public IList<UserName> NewUsers
        {
            get { return mNewUsers; }
            set { mNewUsers = value; }
        }
        
        public bool HasRemovedAll
        {
            get { return mHasRemovedAll; }
            set { mHasRemovedAll = value; }
        }
    }
    
    
    /// <summary>
    /// Mirrors PermissionsUpdates, with a byte array in place of each collection and of the user
    /// table, and keeps the same HasRemovedAll flag.
    /// </summary>
    [DataContract]
    public class CompressedPermissionsUpdates
    {
        [DataMember]
        private byte[] mUpdatedElementPermissionRecordsData;
        [DataMember]
        private byte[] mNonexistentElementIdsData;
        [DataMember]
        private byte[] mUpdatedWorksetPermissionRecordsData;
        [DataMember]
        private byte[] mNonexistentWorksetIdsData;

        [DataMember]
        private byte[] mRequestListData;

        [DataMember]
        private byte[] mUserTableData;

        [DataMember]
        private byte[] mNewUsersData;

        [DataMember]
        private bool mHasRemovedAll;

        // Empty required default constructor for serialization
        public CompressedPermissionsUpdates()
        {
        }

        public byte[] UpdatedElementPermissionRecordsData
        {
            get { return mUpdatedElementPermissionRecordsData; }
            set { mUpdatedElementPermissionRecordsData = value; }
        }

        public byte[] NonexistentElementIdsData
        {
            get { return mNonexistentElementIdsData; }
            set { mNonexistentElementIdsData = value; }
        }

        public byte[] UpdatedWorksetPermissionRecordsData
        {
            get { return mUpdatedWorksetPermissionRecordsData; }
            set { mUpdatedWorksetPermissionRecordsData = value; }
        }

        public byte[] NonexistentWorksetElementIdsData
        {
            get { return mNonexistentWorksetIdsData; }
            set { mNonexistentWorksetIdsData = value; }
        }

        public byte[] RequestListData
        {
            get { return mRequestListData; }
            set { mRequestListData = value; }
        }

        public byte[] UserTableData
        {
            get { return mUserTableData; }
            set { mUserTableData = value; }
        }

        public byte[] NewUsersData
        {
            get { return mNewUsersData; }
            set { mNewUsersData = value; }
        }
        
        public bool HasRemovedAll
        {
            get { return mHasRemovedAll; }
            set { mHasRemovedAll = value; }
        }        
    }
    

    /// <summary>
    /// Abstract base for per-user permission data. It supplies the user id, along with equality,
    /// ordering and hashing by that id alone, which subclasses extend.
    /// </summary>
    [DataContract]
    public abstract class PermissionInfo : ISerializableData, IComparable<PermissionInfo>, ICloneable
    {
        // CAVEAT:
        // Do not attempt to rename these data members as the names appear in the serialized in stream format
        // and will not regenerate correctly in this form.
        [DataMember]
        protected UserId mUserId;

        public abstract object Clone();

        protected PermissionInfo( UserId userId )
        {
            mUserId = userId;
        }
        
        protected PermissionInfo( PermissionInfo permInfo )
            : this( permInfo.mUserId )
        { }

        /// <summary>
        /// Starts from UserId.Unassigned; deserialize later reads into this field in place.
        /// </summary>
        protected PermissionInfo()
            : this( UserId.Unassigned )
        { }

        public UserId UserId
        {
            get { return mUserId; }
            set { mUserId = value; }
        }

        public virtual bool isValid()
        {
            return mUserId.isValid();
        }

        /// <summary>
        /// ElementPermissionInfo writes its grant date before calling this, so in its stream the
        /// user id comes last.
        /// </summary>
        public virtual void serialize( BinaryWriter writer )
        {
            mUserId.serialize( writer );
        }

        public virtual void deserialize( BinaryReader reader )
        {
            mUserId.deserialize( reader );
        }

        public virtual int CompareTo( PermissionInfo other )
        {
            if ( Object.ReferenceEquals( other, null ) ) return 1;

            return mUserId.CompareTo( other.mUserId );
        }

        public override bool Equals( object obj )
        {
            PermissionInfo info = obj as PermissionInfo;
            return !Object.ReferenceEquals( info, null ) && mUserId.Equals( info.mUserId );
        }

        public override int GetHashCode()
        {
            return mUserId.GetHashCode();
        }
    }

    /// <summary>
    /// Permission info for one user on an element, extended with a GrantDate episode.
    /// </summary>
    [DataContract]
    public class ElementPermissionInfo : PermissionInfo, IComparable<ElementPermissionInfo>
    {
        [DataMember]
        private EpisodeId mGrantDate;

        public ElementPermissionInfo( UserId userId, EpisodeId grantDate )
            : base( userId )
        {
            mGrantDate = grantDate;
        }
        public ElementPermissionInfo( ElementPermissionInfo permInfo )
            : base( permInfo )
        {
            mGrantDate = permInfo.mGrantDate;
        }
        /// <summary>
        /// The grant date starts at EpisodeId.Invalid (-1), so isValid is false until a grant date
        /// of 0 or more is set.
        /// </summary>
        public ElementPermissionInfo()
        {
            mGrantDate = EpisodeId.Invalid;
        }
        /// <summary>
        /// Overwrites this instance's user id and grant date with those of other, so holders of
        /// this reference see the new values.
        /// </summary>
        public void assign(ElementPermissionInfo other)
        {
            UserId = other.UserId;
            mGrantDate = other.mGrantDate;
        }
        public override bool isValid()
        {
            return base.isValid() && mGrantDate.isValid();
        }
        public override String ToString()
        {
            return String.Format( "ElementPermissionsInfo({0},{1})", mUserId.ToString(), mGrantDate.ToString() );
        }
        public EpisodeId GrantDate
        {
            get { return mGrantDate; }
            set { mGrantDate = value; }
        }
        /// <summary>
        /// Stream order is grant date, then user id; deserialize reads in that same order.
        /// </summary>
        public override void serialize(BinaryWriter writer)
        {
            mGrantDate.serialize(writer);
            base.serialize(writer);
        }
        public override void deserialize(BinaryReader reader)
        {
            mGrantDate.deserialize(reader);
            base.deserialize(reader);
        }
        /// <summary>
        /// Orders by user id first and then by grant date; for the same user, EpisodeId 2 against
        /// EpisodeId 5 gives -3.
        /// </summary>
        public int CompareTo(ElementPermissionInfo other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;
            int retVal = base.CompareTo(other);
            if (retVal != 0)
                return retVal;
            return mGrantDate.CompareTo(other.GrantDate);
        }
        /// <summary>
        /// When other is an ElementPermissionInfo the typed comparison applies; for any other
        /// PermissionInfo only the user ids are compared.
        /// </summary>
        public override int CompareTo(PermissionInfo other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;

            ElementPermissionInfo elemPermInfo = other as ElementPermissionInfo;
            if ( !Object.ReferenceEquals( elemPermInfo, null ) )
                return CompareTo( elemPermInfo );

            return base.CompareTo(other);
        }
        public override bool Equals( object obj )
        {
            ElementPermissionInfo elemPermInfo = obj as ElementPermissionInfo;
            return !Object.ReferenceEquals( elemPermInfo, null ) && base.Equals( elemPermInfo ) && mGrantDate.Equals( elemPermInfo.mGrantDate );
        }

        /// <summary>
        /// Hash uses only the user id; Equals also checks the grant date, so equal objects still
        /// hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override object Clone()
        {
            return new ElementPermissionInfo( this );
        }
    }

    /// <summary>
    /// A user's request for permissions on a set of elements, identified by a request id and
    /// stamped with a creation time.
    /// </summary>
    [DataContract]
    [KnownType( typeof( InvariantElementId ) )]
    public class ElementPermissionRequest : ISerializableData, IComparable<ElementPermissionRequest>, ICloneable
    {
        [DataMember]
        private PermissionRequestId mRequestId;
        [DataMember]
        private TimeStamp mCreationTimeStamp;
        [DataMember]
        private UserId mUserId;
        [DataMember]
        private InvariantElementIdSet mElemIds;

        /// <summary>
        /// Empty request that deserialize and assign fill in place, with timestamp zero, an
        /// unassigned user and an empty id set.
        /// </summary>
        public ElementPermissionRequest()
        {
            mRequestId = new PermissionRequestId();
            mCreationTimeStamp = new TimeStamp(0UL);
            mUserId = UserId.Unassigned;
            mElemIds = new InvariantElementIdSet();
        }

        /// <summary>
        /// Copies elemIds into a new set, so a later Add or Remove on the caller's set does not
        /// change this request. The InvariantElementId objects inside are shared, not cloned.
        /// </summary>
        public ElementPermissionRequest(PermissionRequestId reqId, UserId userId, TimeStamp creationTime, InvariantElementIdSet elemIds)
        {
            mRequestId = reqId.Clone() as PermissionRequestId;
            mCreationTimeStamp = creationTime;
            mUserId = userId;
            mElemIds = new InvariantElementIdSet( elemIds );
        }

        /// <summary>
        /// The element id set is cleared and refilled rather than replaced, so anyone holding
        /// ElementIdSet sees the new contents. As in the constructor, the ids themselves are shared
        /// with other.
        /// </summary>
        public void assign(ElementPermissionRequest other)
        {
            mRequestId = other.mRequestId.Clone() as PermissionRequestId;
            mCreationTimeStamp = other.mCreationTimeStamp;
            mUserId = other.mUserId;
            mElemIds.Clear();
            foreach (InvariantElementId elemId in other.mElemIds)
                mElemIds.Add(elemId);
        }

        public PermissionRequestId RequestId
        {
            get { return mRequestId; }
            set { mRequestId = value; }
        }

        public TimeStamp CreationTimeStamp
        {
            get { return mCreationTimeStamp; }
            set { mCreationTimeStamp = value; }
        }

        public UserId UserId
        {
            get { return mUserId; }
            set { mUserId = value; }
        }

        /// <summary>
        /// Returns the live set, so changes made through it alter this request; the setter stores
        /// the given set without copying it.
        /// </summary>
        public InvariantElementIdSet ElementIdSet
        {
            get { return mElemIds; }
            set { mElemIds = value; }
        }

        /// <summary>
        /// Stream order is request id, creation timestamp, user id, then the count-prefixed element
        /// id set.
        /// </summary>
        public void serialize(BinaryWriter writer)
        {
            mRequestId.serialize(writer);
            mCreationTimeStamp.serialize(writer);
            mUserId.serialize(writer);
            mElemIds.serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            mRequestId.deserialize(reader);
            mCreationTimeStamp.deserialize(reader);
            mUserId.deserialize(reader);
            mElemIds.deserialize(reader);
        }

        /// <summary>
        /// Orders by request id only, while Equals compares all four members, so two requests can
        /// compare as 0 and still be unequal.
        /// </summary>
        public int CompareTo(ElementPermissionRequest other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;

            return mRequestId.CompareTo(other.mRequestId);
        }

        public override bool Equals(object obj)
        {
            ElementPermissionRequest elemPermReq = obj as ElementPermissionRequest;
            return !Object.ReferenceEquals(elemPermReq, null) && mRequestId.Equals(elemPermReq.mRequestId) && mCreationTimeStamp.Equals(elemPermReq.mCreationTimeStamp) && mUserId.Equals(elemPermReq.mUserId) && mElemIds.Equals(elemPermReq.mElemIds);
        }

        /// <summary>
        /// Hashes the request id alone, which Equals requires to match.
        /// </summary>
        public override int GetHashCode()
        {
            return mRequestId.GetHashCode();
        }

        /// <summary>
        /// Builds an empty request and copies into it with assign, giving the clone its own id set.
        /// </summary>
        public object Clone()
        {
            ElementPermissionRequest elemReq = new ElementPermissionRequest();
            elemReq.assign(this);
            return elemReq;
        }
    }

    /// <summary>
    /// Integer episode number; any negative value is invalid, so isValid is false for both
    /// invalidId and deletedId.
    /// </summary>
    [DataContract]
    public struct EpisodeId : ISerializableData, IComparable<EpisodeId>
    {
        public const int firstId = 0;
        public const int invalidId = -1;
        public const int deletedId = -8531;
        [DataMember]
        private int mId;

        public EpisodeId(int id)
        {
            mId = id;
        }

        public EpisodeId(EpisodeId epId)
            : this(epId.mId)
        { }

        public static EpisodeId Invalid
        {
            get { return new EpisodeId(invalidId); }
        }

        public int asInteger()
        {
            return mId;
        }

        public bool isValid()
        {
            return mId >= 0;
        }

        public override string ToString()
        {
            return "EpisodeId" + mId;
        }

        /// <summary>
        /// Marker episode built from the negative deletedId. isValid returns false for it, yet
        /// Equals still tells it apart from Invalid.
        /// </summary>
        public static EpisodeId DeletedFromCentralEpisodeId
        {
            get { return new EpisodeId(deletedId); }
        }

        public void serialize(BinaryWriter writer)
        {
            writer.Write(mId);
        }

        public void deserialize(BinaryReader reader)
        {
            mId = reader.ReadInt32();
        }

        /// <summary>
        /// Difference of the raw ids, so EpisodeId(3) against EpisodeId(8) gives -5; the deleted
        /// marker sorts below Invalid because -8531 is less than -1.
        /// </summary>
        public int CompareTo(EpisodeId other)
        {
            return mId - other.mId;
        }

        public override bool Equals(Object obj)
        {
            if (obj is EpisodeId)
            {
                EpisodeId epId = (EpisodeId)obj;
                return !Object.ReferenceEquals(epId, null) && mId.Equals(epId.mId);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return mId;
        }
    }
    
    // Permission service fault
    [DataContract]
    public class PermissionFault
    {
        public PermissionFault() { }
    }

    /// <summary>
    /// The data fault thrown when an underlying source of permissions could not be found.
    /// This is designed to be caught and translated to a source specific version of this exception written in the client language.
    /// </summary>
    [DataContract]
    public class PermissionSourceNotFoundFault
    {
        public PermissionSourceNotFoundFault() { }
    }

    /// <summary>
    /// The data fault thrown when an underlying source of permissions has been located, but has become corrupted.
    /// This is designed to be caught and translated to a source specific version of this exception written in the client language.
    /// </summary>
    [DataContract]
    public class PermissionSourceCorruptionFault
    {
        public PermissionSourceCorruptionFault() 
        {
        }
    }

    /// <summary>
    /// The data fault thrown when an underlying source of permissions generates a non-specific error.
    /// This is designed to be caught and translated to a source specific version of this exception written in the client language.
    /// </summary>
    [DataContract]
    public class PermissionSourceFault
    {
        public PermissionSourceFault() { }
    }

    /// <summary>
    /// The data fault thrown when an underlying source of permissions generates an error due to a null passed to an argument that cannot be null.
    /// This is designed to be caught and translated to a source specific version of this exception written in the client language.
    /// </summary>
    [DataContract]
    public class NullReferenceFault
    {
        public NullReferenceFault() { }
    }    

                
    /// <summary>
    /// GUID value structure, does not assume the GUID was randomly generated
    /// </summary>
    [DataContract]
    public struct GUIDValue : ISerializableData, IComparable<GUIDValue>
    {
        /// <summary>
        /// Length of the Guid.ToByteArray output; serialize writes exactly this many bytes and
        /// deserialize reads exactly this many.
        /// </summary>
        public const int GUIDBufferLength = 16;

        [DataMember]
        private Guid mGuid;

        public GUIDValue(Guid GUID)
        {
            mGuid = GUID;
        }

        public GUIDValue(GUIDValue guid)
            : this(guid.mGuid)
        { }

        /// <summary>
        /// Only Guid.Empty counts as invalid, which is the value held by Invalid and by a default
        /// PermissionElementId.
        /// </summary>
        public bool isValid()
        {
            return mGuid != Guid.Empty;
        }

        public static GUIDValue Invalid
        {
            get { return new GUIDValue(Guid.Empty); }
        }

        public override String ToString()
        {
            return "GUID" + mGuid.ToString();
        }

        public Guid GUID
        {
            get { return mGuid; }
        }

        public void serialize(BinaryWriter writer)
        {
            // Complication because Guid contains no serialization routines
            Byte[] bytes = mGuid.ToByteArray();
            Debug.Assert(bytes.Length == GUIDBufferLength);
            writer.Write(bytes);
        }

        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes when the stream ends early, so a short read
        /// becomes EndOfStreamException before any Guid is built.
        /// </summary>
        public void deserialize(BinaryReader reader)
        {
            Byte[] bytes = reader.ReadBytes(GUIDBufferLength);
            if ((bytes == null) || (bytes.Length < GUIDBufferLength))
            {
                throw new EndOfStreamException();
            }
            mGuid = new Guid(bytes);
        }

        public override bool Equals(Object obj)
        {
            if (obj is GUIDValue)
            {
                GUIDValue guid = (GUIDValue)obj;
                return !Object.ReferenceEquals(guid, null) && mGuid.Equals(guid.mGuid);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return mGuid.GetHashCode();
        }
        /// <summary>
        /// Compares the 16 bytes from ToByteArray one at a time and returns the difference at the
        /// first mismatch, so 0x10 against 0x0A gives 6. The order follows that byte layout, which
        /// for the first three groups differs from the order of the text form.
        /// </summary>
        public int CompareTo(GUIDValue other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;

            // Perform a bitwise comparison
            Byte[] bytes = mGuid.ToByteArray();
            Byte[] bytesOther = other.GUID.ToByteArray();
            for (int i = 0 ; i < GUIDBufferLength; ++i)
            {
                if (bytes[i] != bytesOther[i])
                    return (bytes[i] - bytesOther[i]);
            }

            return 0;
        }
    }
    /// <summary>
    /// Abstract element id keyed by a GUIDValue. Equality, ordering and hashing here use only the
    /// GUID, and subclasses add further fields.
    /// </summary>
    [DataContract]
    public abstract class PermissionElementId : ISerializableData, IComparable<PermissionElementId>, ICloneable
    {
        [DataMember]
        protected GUIDValue mGuid;

        public abstract object Clone();

        protected PermissionElementId(GUIDValue guid)
        {
            mGuid = guid;
        }

        protected PermissionElementId(PermissionElementId permElemId)
            : this(permElemId.mGuid)
        { }

        /// <summary>
        /// A parameterless id starts with GUIDValue.Invalid, so isValid is false until a GUID is
        /// set or read.
        /// </summary>
        protected PermissionElementId()
            : this(GUIDValue.Invalid)
        { }

        public GUIDValue GUIDValue
        {
            get { return mGuid; }
            set { mGuid = value; }
        }

        public override String ToString()
        {
            return "PermissionElementId" + mGuid.ToString();
        }

        public virtual bool isValid()
        {
            return mGuid.isValid();
        }

        public virtual void serialize(BinaryWriter writer)
        {
            mGuid.serialize(writer);
        }

        public virtual void deserialize(BinaryReader reader)
        {
            mGuid.deserialize(reader);
        }

        public virtual int CompareTo(PermissionElementId other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;

            return mGuid.CompareTo(other.mGuid);
        }

        /// <summary>
        /// Matches any PermissionElementId subtype with the same GUID; InvariantElementId overrides
        /// this to also require the same original element id.
        /// </summary>
        public override bool Equals( object obj )
        {
            PermissionElementId other = obj as PermissionElementId;
            return !Object.ReferenceEquals( other, null ) && mGuid.Equals( other.mGuid );
        }

        public override int GetHashCode()
        {
            return mGuid.GetHashCode();
        }
    }

    /// <summary>
    /// Element id made of an OriginalElementId and the inherited GUID. Both must be valid for
    /// isValid, and both take part in equality and ordering.
    /// </summary>
    [DataContract]
    public class InvariantElementId : PermissionElementId, IComparable<InvariantElementId>
    {
        [DataMember]
        private OriginalElementId mOriginalElementId;

        public InvariantElementId(GUIDValue guid, OriginalElementId originalElementId)
            : base(guid)
        {
            mOriginalElementId = originalElementId;
        }

        public InvariantElementId(InvariantElementId elemId)
            : base(elemId.mGuid)
        {
            mOriginalElementId = elemId.mOriginalElementId;
        }

        /// <summary>
        /// Both parts start invalid; InvariantElementIdSet.deserialize creates ids this way and
        /// then fills them in place.
        /// </summary>
        public InvariantElementId()
            : base(GUIDValue.Invalid)
        {
            mOriginalElementId = OriginalElementId.Invalid;
        }

        public void assign(InvariantElementId other)
        {
            mGuid = other.mGuid;
            mOriginalElementId = other.mOriginalElementId;
        }

        public override bool isValid()
        {
            return base.isValid() && mOriginalElementId.isValid();
        }

        public override String ToString()
        {
            return String.Format("InvariantElementId({0},{1})", mOriginalElementId.ToString(), base.ToString());
        }

        public OriginalElementId OriginalElementId
        {
            get { return mOriginalElementId; }
            set { mOriginalElementId = value; }
        }

        /// <summary>
        /// Writes the four-byte original id before the sixteen-byte GUID, 20 bytes in all;
        /// deserialize reads them back in that order.
        /// </summary>
        public override void serialize(BinaryWriter writer)
        {
            mOriginalElementId.serialize(writer);
            base.serialize(writer);
        }

        public override void deserialize(BinaryReader reader)
        {
            mOriginalElementId.deserialize(reader);
            base.deserialize(reader);
        }

        /// <summary>
        /// Orders by original id first and looks at the GUID only on a tie, so original ids 7 and 9
        /// give -2 whatever the GUIDs are. InvariantElementIdSet keeps its items in this order.
        /// </summary>
        public int CompareTo(InvariantElementId other)
        {
            if (Object.ReferenceEquals(other, null)) return 1;

            int ret = mOriginalElementId.CompareTo(other.mOriginalElementId);
            if (ret != 0)
                return ret;

            return base.CompareTo(other);
        }

        /// <summary>
        /// Another InvariantElementId gets the full comparison; any other PermissionElementId is
        /// compared by GUID alone.
        /// </summary>
        public override int CompareTo(PermissionElementId other)
        {
            if (Object.ReferenceEquals(other, null)) return 1;

            InvariantElementId iid = other as InvariantElementId;
            if (!Object.ReferenceEquals(iid, null))
                return CompareTo(iid);

            return base.CompareTo(other);
        }

        public override bool Equals(Object obj)
        {
            InvariantElementId elem = obj as InvariantElementId;
            return !Object.ReferenceEquals(elem, null) && mOriginalElementId.Equals(elem.mOriginalElementId) && base.Equals(elem);
        }

        /// <summary>
        /// A GUID-only hash stays consistent with Equals, which requires equal GUIDs.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns a new instance holding copies of the two value-type parts, so changes to the
        /// clone do not touch this id.
        /// </summary>
        public override object Clone()
        {
            return new InvariantElementId(this);
        }
    }
}
