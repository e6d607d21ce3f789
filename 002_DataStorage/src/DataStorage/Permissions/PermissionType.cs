/*
 * Lists the permission kinds carried over the data contract.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  /// <summary>
  /// Type of permission
  /// </summary>
  [DataContract]
  public enum PermissionType
  {
    [EnumMember]
    Unspecified = 0,
    [EnumMember]
    User = 1,
    [EnumMember]
    Element = 2,
    [EnumMember]
    Workset = 3,
    [EnumMember]
    Request = 4,

    /// <summary>
    /// These aliases mark the range User..Request and have no EnumMember, so they are not separate
    /// contract members.
    /// </summary>
    FirstPermissionType = User,
    LastPermissionType = Request
  }
}
