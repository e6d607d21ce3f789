/*
 * Marks a permission element id that names a workset by GUID. Comparison and equality defer to the
 * base id, but Equals first requires the other side to be a workset id. Clone keeps the workset
 * type.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  [DataContract]
  public class WorksetElementId
    : PermissionElementId,
    IComparable<WorksetElementId>
  {
    public WorksetElementId(GUIDValue guid)
      : base(guid) { }
    public WorksetElementId(WorksetElementId elemId)
      : base(elemId.mGuid) { }
    public WorksetElementId()
      : base() { }

    #region Assignment
    public void assign(WorksetElementId other)
    {
      this.GUIDValue = other.GUIDValue;
    }
    #endregion

    #region Comparer
    public int CompareTo(WorksetElementId other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      return base.CompareTo(other);
    }

    /// <summary>
    /// A workset other goes to the typed overload, and any other subtype goes straight to the base
    /// comparison; the base calls are non-virtual, so neither path loops back here.
    /// </summary>
    public override int CompareTo(PermissionElementId other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      WorksetElementId wsEVOther = other as WorksetElementId;
      if (!object.ReferenceEquals(wsEVOther, null))
        return this.CompareTo(wsEVOther);
      return base.CompareTo(other);
    }
    #endregion

    #region Equals

    public override bool Equals(object obj)
    {
      WorksetElementId other = obj as WorksetElementId;
      if (object.ReferenceEquals(other, null))
        return false;

      return base.Equals(other);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion

    #region ToString

    public override string ToString()
    {
      return String.Format("WorksetElementId({0})", base.ToString());
    }
    #endregion

    #region Cloning

    /// <summary>
    /// Returning this subtype lets a holder's cast to PermissionElementId keep the workset kind.
    /// </summary>
    override public object Clone()
    {
      return new WorksetElementId(this);
    }
    #endregion
  }
}
