using System.Runtime.Serialization; // for EnumMember and DataContract

namespace DataStorage.Data
{
  /// <summary>
  /// Model validation status.
  /// </summary>
  [DataContract]
  public enum ValidationStatus
  {
    /// <summary>
    /// These numeric values travel over the wire, so members must keep their current numbers.
    /// </summary>
    [EnumMember]
    Unknown = 0,
    [EnumMember]
    Success = 1,
    [EnumMember]
    ModelDoesNotExist = 2,
    [EnumMember]
    ModelInUse = 3,
    /// <summary>
    /// ModelCorrupt is a separate outcome from ModelDoesNotExist and ModelInUse.
    /// </summary>
    [EnumMember]
    ModelCorrupt = 4
  }
}
