/*
 * Outcomes a model lock or unlock request can report; the serializer writes each one by its member
 * name, so renaming a member changes the contract.
 */
using System.Runtime.Serialization;

namespace DataStorageDataContract
{
  /// <summary>
  /// Result of model lock/unlock request.
  /// </summary>
  [DataContract]
  public enum LockStatus
  {
    [EnumMember] Unknown = 0,
    [EnumMember] Locked = 1,
    [EnumMember] Unlocked = 2,
    [EnumMember] Busy = 3,
    [EnumMember] Missing = 4,
    [EnumMember] GaveUp = 5,
    [EnumMember] WasLocked = 6,
    [EnumMember] WasNotLocked = 7
  }
}
