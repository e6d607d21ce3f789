/*
 * Permission info for worksets, carrying a UserId through the base class. Comparison and equality
 * defer to the base info, with Equals first requiring the other side to be a workset info. Clone
 * keeps this type.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  [DataContract]
  public class WorksetPermissionInfo : PermissionInfo,
    IComparable<WorksetPermissionInfo>
  {
    public WorksetPermissionInfo(UserId userId)
      : base(userId)
    {
    }
    public WorksetPermissionInfo(WorksetPermissionInfo permInfo)
      : base(permInfo)
    {
    }
    public WorksetPermissionInfo()
      : base()
    {
    }

    public void assign(WorksetPermissionInfo other)
    {
      this.UserId = other.UserId;
    }

    public override string ToString()
    {
      // No separator is added, so user 3 prints as "WorksetPermissionInfoUser3" and no one prints
      // as "WorksetPermissionInfoNoOne".
      return ("WorksetPermissionInfo" + mUserId.ToString());
    }

    #region Comparer
    public int CompareTo(WorksetPermissionInfo other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      return base.CompareTo(other);
    }

    /// <summary>
    /// Dispatches workset infos to the typed overload and everything else to the base; the base
    /// calls are non-virtual, so neither path recurses.
    /// </summary>
    public override int CompareTo(PermissionInfo other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      WorksetPermissionInfo wsPIOther = other as WorksetPermissionInfo;
      if (!object.ReferenceEquals(wsPIOther, null))
        return this.CompareTo(wsPIOther);
      return base.CompareTo(other);
    }
    #endregion

    #region Equals

    public override bool Equals(object obj)
    {
      WorksetPermissionInfo other = obj as WorksetPermissionInfo;
      if (object.ReferenceEquals(other, null))
        return false;

      return base.Equals(other);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion

    #region Cloning

    override public object Clone()
    {
      return new WorksetPermissionInfo(this);
    }
    #endregion
  }
}
