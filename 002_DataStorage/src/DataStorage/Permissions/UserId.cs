/*
 * Wraps a 16-bit user number in which non-negative values are ordinary users, -1 means no one and
 * -2 means unassigned. isValid accepts ordinary users and no one, and serialization writes the
 * number as two bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  [DataContract]
  public struct UserId : ISerializableData,
    IComparable<UserId>
  {
    const Int16 idNoOne = -1;
    const Int16 idUnassigned = -2;
    public const Int16 firstId = 0;
    #region serializable members
    [DataMember]
    private Int16 mId;
    #endregion

    public UserId(Int16 id)
    {
      mId = id;
    }
    public UserId(UserId userId)
      : this(userId.mId)
    {
    }

    public static UserId Unassigned
    {
      get
      {
        return new UserId(idUnassigned);
      }
    }

    public static UserId NoOne
    {
      get
      {
        return new UserId(idNoOne);
      }
    }

    #region Cast
    public Int16 asShort()
    {
      return mId;
    }
    #endregion

    #region ToString
    public override string ToString()
    {
      // Any negative id other than -1 falls through to here, so -2 and, say, -7 both print as
      // "Unassigned".
      if (mId >= 0)
      {
        return "User" + mId;
      }
      if (mId == idNoOne)
      {
        return "NoOne";
      }
      return "Unassigned";
    }
    #endregion

    #region Equals
    public override bool Equals(object obj)
    {
      if (obj is UserId)
      {
        UserId other = (UserId)obj;
        if (object.ReferenceEquals(other, null))
          return false;

        return mId.Equals(other.mId);
      }
      return false;
    }

    public override int GetHashCode()
    {
      // The Int16 widens to int, so each id hashes to its own numeric value.
      return mId;
    }
    #endregion

    #region Comparer
    public int CompareTo(UserId other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      // Both shorts are promoted to int before the subtraction, so the result cannot overflow; for
      // example, 5 against -2 gives 7, and NoOne (-1) sorts before every ordinary user.
      return mId - other.mId;
    }
    #endregion

    #region IsValid
    public bool isValid()
    {
      return (mId >= 0 || mId == idNoOne);
    }
    #endregion

    #region IsNoOne
    public bool isNoOne()
    {
      return mId == idNoOne;
    }
    #endregion

    #region IsUnassigned
    public bool isUnassigned()
    {
      return mId == idUnassigned;
    }
    #endregion

    #region Serialization
    public void serialize(BinaryWriter writer)
    {
      writer.Write(mId);
    }
    public void deserialize(BinaryReader reader)
    {
      mId = reader.ReadInt16();
    }
    #endregion
  }
}
