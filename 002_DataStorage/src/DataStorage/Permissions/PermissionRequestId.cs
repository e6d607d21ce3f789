/*
 * Identifies a permission request by a single GUIDValue, and a new instance starts from
 * GUIDValue.Invalid. Equality, hashing, ordering and binary serialization all delegate to that
 * GUID.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  [DataContract]
  public class PermissionRequestId : ISerializableData,
    IComparable<PermissionRequestId>,
    ICloneable
  {
    [DataMember]
    private GUIDValue mGUID;

    public PermissionRequestId()
      : this(GUIDValue.Invalid) { }

    public PermissionRequestId(GUIDValue guid)
    {
      mGUID = guid;
    }

    public PermissionRequestId(PermissionRequestId permReqId)
      : this(permReqId.mGUID) { }

    /// <summary>
    /// Takes the other request's GUID, so this request then Equals other; other must be non-null.
    /// </summary>
    public void assign(PermissionRequestId other)
    {
      mGUID = other.mGUID;
    }

    public GUIDValue GUID
    {
      set
      {
        mGUID = value;
      }
      get
      {
        return mGUID;
      }
    }

    #region ToString

    public override string ToString()
    {
      return String.Format("PermissionRequestId({0})", mGUID.ToString());
    }

    #endregion

    #region IsValid
    public bool isValid()
    {
      return mGUID.isValid();
    }
    #endregion

    #region Serialization
    public void serialize(BinaryWriter writer)
    {
      mGUID.serialize(writer);
    }

    /// <summary>
    /// Overwrites the stored GUID with what the reader yields, in the format that serialize writes.
    /// </summary>
    public void deserialize(BinaryReader reader)
    {
      mGUID.deserialize(reader);
    }
    #endregion

    #region Comparer (primary key is by mGUID)
    /// <summary>
    /// A null other sorts before this instance, since any non-null request compares greater than
    /// it.
    /// </summary>
    public int CompareTo(PermissionRequestId other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      return mGUID.CompareTo(other.mGUID);
    }
    #endregion

    #region Equals
    public override bool Equals(object obj)
    {
      PermissionRequestId other = obj as PermissionRequestId;
      if (object.ReferenceEquals(other, null))
        return false;

      return mGUID.Equals(other.mGUID);
    }

    public override int GetHashCode()
    {
      return mGUID.GetHashCode();
    }
    #endregion

    #region Cloning

    /// <summary>
    /// The clone wraps the same GUID, so it Equals the original.
    /// </summary>
    public object Clone()
    {
      return new PermissionRequestId(this);
    }
    #endregion

  }

}
