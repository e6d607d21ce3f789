/*
 * Wraps one integer as an element identifier that can be written to and read from a binary stream,
 * and that is compared, ordered and hashed by that integer alone. Negative values, including the
 * -1 held by Invalid, count as invalid, and serialize and deserialize move exactly four bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Type-definition of an OriginalElement identifier past a certain point
    /// </summary>
    [DataContract]
    public struct OriginalElementId : ISerializableData, IComparable<OriginalElementId>
    {
        [DataMember]
        private int mId;

        public const int invalidId = -1;
        public const int firstId = 0;

        public OriginalElementId(int id)
        {
            mId = id;
        }

        public OriginalElementId(OriginalElementId elemId) 
            : this(elemId.mId)
        { }

        public static OriginalElementId Invalid
        {
            get { return new OriginalElementId(invalidId); }
        }

        public int asInteger()
        {
            return mId;
        }

        /// <summary>
        /// Any negative value is invalid, not just invalidId; firstId, 0, is the smallest valid id.
        /// </summary>
        public bool isValid()
        {
            return mId >= 0;
        }

        public override string ToString()
        {
            return "OriginalElementId" + mId;
        }

        public void serialize(BinaryWriter writer)
        {
            writer.Write(mId);
        }

        public void deserialize(BinaryReader reader)
        {
            mId = reader.ReadInt32();
        }

        public override bool Equals(Object obj)
        {
            if (obj is OriginalElementId)
            {
                OriginalElementId elem = (OriginalElementId)obj;
                return !Object.ReferenceEquals( elem, null ) && mId.Equals(elem.mId);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The id itself is the hash, which matches Equals because Equals compares only mId.
            return mId;
        }

        /// <summary>
        /// Orders by subtracting the raw integers, so 3 against 7 gives -4; only the sign of the
        /// result carries meaning for callers.
        /// </summary>
        public int CompareTo(OriginalElementId other)
        {
            if ( Object.ReferenceEquals( other, null ) )
                return 1;
            return mId - other.mId;
        }
    }

}
