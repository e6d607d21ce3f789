/*
 * Provides a sorted set of distinct items on top of a SortedDictionary that maps each item to
 * itself. Items are ordered by a given comparer, or else by their own CompareTo. Enumeration,
 * CopyTo and the hash all follow that sorted order, and the nested Enumerator forwards to the
 * dictionary's key enumerator. Equality and hashing go by contents, so two sets holding equal
 * items in the same order are equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;

namespace DataStorage.Permissions.Utility
{
    [CollectionDataContract]
    public class SortedSet<T> : ICollection<T> where T : IComparable<T>
    {
        /// <summary>
        /// Key and value are the same item; storing it as the value lets TryGet return the instance
        /// already held for an equal probe.
        /// </summary>
        [DataMember]
        SortedDictionary<T,T> m_set;

        public SortedSet()
        {
            m_set = new SortedDictionary<T, T>();
        }

        /// <summary>
        /// Copies the entries, but a SortedDictionary built from a dictionary alone uses the
        /// default comparer of T, not any comparer the source set was given.
        /// </summary>
        public SortedSet( SortedSet<T> otherSet )
        {
            m_set = new SortedDictionary<T, T>(otherSet.m_set);
        }

        public SortedSet( IComparer<T> comparer )
        {
            m_set = new SortedDictionary<T, T>( comparer );
        }

        public SortedSet( SortedSet<T> otherSet, IComparer<T> comparer )
        {
            m_set = new SortedDictionary<T,T>( otherSet.m_set, comparer );
        }

        #region IEnumerable Members
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return new SortedSet<T>.Enumerator( m_set.Keys.GetEnumerator() );
        }
        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new SortedSet<T>.Enumerator(m_set.Keys.GetEnumerator());
        }

        #endregion

        #region ICollection<T> Members

        public int Count
        {
	        get 
	        { 
		        return m_set.Count;
	        }
        }

        public bool IsReadOnly
        {
	        get 
	        { 
		        return false;
	        }
        }

        /// <summary>
        /// Throws ArgumentException when an item that compares as equal is already present, and
        /// ArgumentNullException for a null item; Insert skips duplicates instead.
        /// </summary>
        public void Add( T item )
        {
            m_set.Add( item, item );
        }

        /// <summary>
        /// Returns true only when the item was absent and has now been added; an existing equal
        /// item is left in place.
        /// </summary>
        public bool Insert( T item )
        {
            bool inserted = !Contains(item);
            if (inserted)
                Add(item);
            return inserted;
        }

        /// <summary>
        /// Returns the stored instance equal to item, or default(T) (null for reference types) when
        /// none is found.
        /// </summary>
        public T TryGet( T item )
        {
            T ret;
            m_set.TryGetValue( item, out ret );
            return ret;
        }

        public void Clear()
        {
            m_set.Clear();
        }

        public bool Contains( T item )
        {
            return m_set.ContainsKey( item );
        }

        /// <summary>
        /// Copies in sorted order; the library call throws when the array has too little room from
        /// arrayIndex on.
        /// </summary>
        public void CopyTo( T[] array, int arrayIndex )
        {
            m_set.Keys.CopyTo( array, arrayIndex);
        }

        public bool Remove( T item )
        {
            return m_set.Remove( item );
        }

        #endregion

        /// <summary>
        /// Two sets are equal only when they have the same count and their items are pairwise Equal
        /// in sorted order, where a null item matches only a null item.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ( Object.ReferenceEquals( obj, this ) )
                return true;

            SortedSet<T> other = obj as SortedSet<T>;
            if ( !Object.ReferenceEquals( other, null ) && Count == other.Count )
            {
                IEnumerator<T> thisEnum = ((IEnumerable<T>)this).GetEnumerator();
                IEnumerator<T> otherEnum = ((IEnumerable<T>)other).GetEnumerator();
                do {
                    T thisItem = thisEnum.Current;
                    T otherItem = otherEnum.Current;

                    if ( !Object.ReferenceEquals( thisItem, null ) )
                    {
                        if ( !thisItem.Equals( otherItem ) )
                            return false;
                    }
                    else if ( !Object.ReferenceEquals( otherItem, null ) )
                    {
                        return false;
                    }
                } while( thisEnum.MoveNext() && otherEnum.MoveNext() );
                return true;
            }
                
            return false;
        }

        /// <summary>
        /// Hash is by contents, as Equals compares contents.
        /// </summary>
        public override int GetHashCode()
        {
            // Starts from the count and folds in each item's hash in sorted order; two items with
            // hashes 5 and 7 give 2*31+5 = 67, then 67*31+7 = 2084.
            int hash = Count;
            foreach ( T item in m_set.Keys )
                hash = hash * 31 + item.GetHashCode();
            return hash;
        }


        /// <summary>
        /// This is a typesafe enumerator derived from SortedDictionary<T>.KeyCollection.Enumerator
        /// </summary>
        public struct Enumerator: IEnumerator<T>, IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// The wrapped key enumerator is a struct held by value, so MoveNext advances this
            /// field's own copy.
            /// </summary>
            SortedDictionary<T, T>.KeyCollection.Enumerator mEnumerator;

            public Enumerator(SortedDictionary<T, T>.KeyCollection.Enumerator enumerator)
	        {
                mEnumerator = enumerator;
	        }

            #region IEnumerator Members

            Object System.Collections.IEnumerator.Current
            {
                get 
	            { 
		            return mEnumerator.Current;
	            }
            }

            #endregion

            #region IEnumerator<T> Members

            public T Current
            {
                get
                {
                    return mEnumerator.Current;
                }
            }

            #endregion

            #region IEnumerator Members

            public bool MoveNext()
            {
                return mEnumerator.MoveNext();
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                mEnumerator.Dispose();
            }

            #endregion


            #region IEnumerator Members

            /// <summary>
            /// Resetting goes through a boxed copy of the wrapped struct enumerator, so the reset copy
            /// is stored back into the wrapped field.
            /// </summary>
            public void Reset()
            {
                System.Collections.IEnumerator enumerator = mEnumerator as System.Collections.IEnumerator;
                enumerator.Reset();
                mEnumerator = (SortedDictionary<T, T>.KeyCollection.Enumerator)enumerator;
            }

            #endregion
        }
    }
}
