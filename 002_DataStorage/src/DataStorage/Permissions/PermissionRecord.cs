/*
 * Pairs a permission element id with the permission info held on it, and keeps private clones of
 * both. Binary serialization writes the id and then the info. Ordering and hashing key on the id
 * alone, while equality also requires matching info.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  /// <summary>
  /// These attributes let the data contract serializer accept the listed derived types in the
  /// base-typed fields below.
  /// </summary>
  [KnownType(typeof(InvariantElementId))]
  [KnownType(typeof(WorksetElementId))]
  [KnownType(typeof(WorksetPermissionInfo))]
  [KnownType(typeof(ElementPermissionInfo))]
  [DataContract]
  public class PermissionRecord : ISerializableData,
    IComparable<PermissionRecord>,
    ICloneable
  {
    [DataMember]
    private PermissionElementId mPermElemId;
    [DataMember]
    private PermissionInfo mPermInfo;

    /// <summary>
    /// The inputs are cloned, so later changes to the caller's objects do not reach this record; a
    /// null argument throws when Clone is called on it.
    /// </summary>
    public PermissionRecord(PermissionElementId permElemId, PermissionInfo permInfo)
    {
      mPermElemId = permElemId.Clone() as PermissionElementId;
      mPermInfo = permInfo.Clone() as PermissionInfo;
    }
    public PermissionRecord(PermissionRecord permRd)
    {
      mPermElemId = permRd.mPermElemId.Clone() as PermissionElementId;
      mPermInfo = permRd.mPermInfo.Clone() as PermissionInfo;
    }

    public PermissionElementId PermElementId
    {
      set
      {
        mPermElemId = value.Clone() as PermissionElementId;
      }
      // The getter hands out the stored instance rather than a copy, so changing that object
      // changes this record.
      get
      {
        return mPermElemId;
      }
    }

    public PermissionInfo PermInfo
    {
      set
      {
        mPermInfo = value.Clone() as PermissionInfo;
      }
      get
      {
        return mPermInfo;
      }
    }

    #region IsValid
    public bool isValid()
    {
      return mPermElemId.isValid() && mPermInfo.isValid();
    }
    #endregion

    #region ToString

    public override string ToString()
    {
      return String.Format("PermissionRecord({0},{1})", mPermElemId.ToString(), mPermInfo.ToString());
    }

    #endregion

    #region Serialization

    public void serialize(BinaryWriter writer)
    {
      mPermElemId.serialize(writer);
      mPermInfo.serialize(writer);
    }
    /// <summary>
    /// Reads into the existing id and info objects in place, in the same order that serialize wrote
    /// them.
    /// </summary>
    public void deserialize(BinaryReader reader)
    {
      mPermElemId.deserialize(reader);
      mPermInfo.deserialize(reader);
    }

    #endregion

    #region Comparer (primary key is by permElemId)
    /// <summary>
    /// Two records with the same element id compare as 0 even when their infos differ.
    /// </summary>
    public int CompareTo(PermissionRecord other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      return mPermElemId.CompareTo(other.PermElementId);
    }
    #endregion

    #region Equals
    public override bool Equals(object obj)
    {
      PermissionRecord other = obj as PermissionRecord;
      if (object.ReferenceEquals(other, null))
        return false;
      return mPermElemId.Equals(other.mPermElemId) && mPermInfo.Equals(other.mPermInfo);
    }

    /// <summary>
    /// Hashing only the id agrees with Equals, because equal records always have equal ids.
    /// </summary>
    public override int GetHashCode()
    {
      return mPermElemId.GetHashCode();
    }
    #endregion

    #region Cloning

    public object Clone()
    {
      return new PermissionRecord(this);
    }
    #endregion

  }

}
