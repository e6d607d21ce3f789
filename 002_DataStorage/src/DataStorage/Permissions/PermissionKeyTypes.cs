/*
 * Defines two permission key types built on InvariantElementId. KingElementSnapshot pairs a king
 * element id with the id of its owning workset, stores what Clone returns for each, and orders,
 * compares and serializes by the king id first and the workset id second. InvariantElementIdSet is
 * a sorted set of InvariantElementId with no duplicates. It writes itself as a count followed by
 * each id in sorted order, and when read back it either fills completely or ends empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
    /// <summary>
    /// Stores information about a king element and its owning workset
    /// This is typically used for elements whose workset association is determined
    /// by their workset's connection to the model-structure
    /// </summary>
    [DataContract]
    public class KingElementSnapshot : IComparable<KingElementSnapshot>, ISerializableData
    {
        [DataMember]
        private InvariantElementId mKingElementId;
        [DataMember]
        private WorksetElementId mOwningWorksetId;
        /// <summary>
        /// Stores what Clone returns for each argument; for the king id that is a new
        /// InvariantElementId, so later changes to the caller's id do not reach the snapshot.
        /// </summary>
        public KingElementSnapshot(InvariantElementId kingElementId, WorksetElementId worksetId)
        {
            mKingElementId = kingElementId.Clone() as InvariantElementId;
            mOwningWorksetId = worksetId.Clone() as WorksetElementId;
        }
        public KingElementSnapshot(InvariantElementId kingElementId)
        {
            mKingElementId = kingElementId.Clone() as InvariantElementId;
            mOwningWorksetId = new WorksetElementId();
        }
        /// <summary>
        /// deserialize reads into these two instances in place, so they must exist before it is
        /// called.
        /// </summary>
        public KingElementSnapshot()
        {
            mKingElementId = new InvariantElementId();
            mOwningWorksetId = new WorksetElementId();
        }

        /// <summary>
        /// The getter hands out the stored instance itself, while the setter stores a clone of the
        /// value it is given.
        /// </summary>
        public InvariantElementId KingElementId
        {
            get { return mKingElementId; }
            set { mKingElementId = value.Clone() as InvariantElementId; }
        }

        public WorksetElementId WorksetId
        {
            get { return mOwningWorksetId; }
            set { mOwningWorksetId = value.Clone() as WorksetElementId; }
        }

        public override String ToString()
        {
            return String.Format("KingElementSnapshot({0},{1})", mKingElementId.ToString(), mOwningWorksetId.ToString());
        }

        public int CompareTo(KingElementSnapshot other)
        {
            if (Object.ReferenceEquals(other, null))
                return 1;
            int retVal = mKingElementId.CompareTo(other.mKingElementId);
            if (retVal == 0)
                retVal = mOwningWorksetId.CompareTo(other.mOwningWorksetId);
            return retVal;
        }

        public override bool Equals( object obj )
        {
            KingElementSnapshot other = obj as KingElementSnapshot;
            return !Object.ReferenceEquals(other, null) && mKingElementId.Equals(other.mKingElementId) && mOwningWorksetId.Equals(other.mOwningWorksetId);
        }

        /// <summary>
        /// Hashes only the king id; snapshots that are Equal share a king id, so equal objects
        /// still hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return mKingElementId.GetHashCode();
        }
        
        /// <summary>
        /// Write order is king id, then workset id; deserialize reads in that same order.
        /// </summary>
        public void serialize(BinaryWriter writer)
        {
            mKingElementId.serialize(writer);
            mOwningWorksetId.serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            mKingElementId.deserialize(reader);
            mOwningWorksetId.deserialize(reader);
        }
    }

    // Contains a set of invariant element ids
    [CollectionDataContract]
    public class InvariantElementIdSet : Utility.SortedSet<InvariantElementId>, ISerializableData
    {
        public InvariantElementIdSet() { }

        /// <summary>
        /// Accepts only InvariantElementId items and throws ArgumentException at the first item of
        /// another type; a duplicate id also makes Add throw.
        /// </summary>
        public InvariantElementIdSet( ICollection<PermissionElementId> ids )
        {
            foreach (PermissionElementId elem in ids)
            {
                if (!(elem is InvariantElementId))
                    throw new ArgumentException("id is not an InvariantElementId");

                Add((InvariantElementId)elem);
            }
        }

        public InvariantElementIdSet( IEnumerable<InvariantElementId> ids )
        {
            foreach( InvariantElementId elem in ids )
                Add( elem );
        }

        public override String ToString()
        {
            // Builds text such as "InvariantElementIdSet (Count=2) (a, b)"; the trailing ", "
            // after the last item is cut off only when there is at least one item.
            System.Text.StringBuilder outStr = new System.Text.StringBuilder( String.Format( "InvariantElementIdSet (Count={0}) (", Count ) );
            foreach( InvariantElementId elem in this )
                outStr.Append( elem.ToString() ).Append(", ");

            if ( Count > 0 ) 
                outStr.Remove( outStr.Length - 2, 2 );

            return outStr.Append( ")" ).ToString();
        }

        public void serialize( BinaryWriter writer )
        {
            // Format is a four-byte count, then each id in sorted order; each InvariantElementId
            // takes 20 bytes, so three ids take 4 + 60 = 64 bytes.
            int numElements = Count;

            writer.Write(numElements);

            foreach (InvariantElementId elem in this)
            {
                elem.serialize(writer);
            }
        }

        public void deserialize(BinaryReader reader)
        {
            // Earlier contents are dropped first, so the result reflects only what is read from
            // the stream.
            Clear();

            try
            {
                int numElements = reader.ReadInt32();
                for (int i = 0; i < numElements; ++i)
                {
                    InvariantElementId elem = new InvariantElementId();
                    elem.deserialize(reader);
                    this.Add(elem);
                }
            }
            catch (Exception)
            {
                // On a short stream or a duplicate id the set is emptied before rethrowing, so
                // callers never see a partly read set.
                this.Clear();
                throw;
            }
        }
    }
}
