/*
 * Holds a user name of at most 255 characters, in which the empty string stands for no one. Names
 * compare, match and hash ignoring case. A name serializes as a one-byte character count followed
 * by its characters, and no one serializes as a single zero byte.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace DataStorage.Permissions
{
  [DataContract]
  public class UserName : ISerializableData,
    IComparable<UserName>,
    ICloneable
  {
    #region serializable members
    [DataMember]
    private string mName;
    #endregion

    public UserName()
    {
      mName = string.Copy(string.Empty);
    }
    public UserName(string name)
    {
      if (object.ReferenceEquals(name, null))
      {
        throw new ArgumentNullException("name");
      }
      // The limit keeps the length within the single byte that serialize writes before the
      // characters.
      if (name.Length > byte.MaxValue)
      {
        throw new ArgumentException("name length exceeds 255");
      }
      mName = string.Copy(name);
    }
    public UserName(UserName other)
      : this(other.mName)
    {
    }

    #region Cast
    public string asString()
    {
      return mName;
    }
    /// <summary>
    /// Yields the raw name, so the no-one name stays empty here while ToString shows "NoOne".
    /// </summary>
    public static implicit operator String(UserName userName)
    {
      return userName.asString();
    }
    #endregion

    #region ToString
    public override string ToString()
    {
      if (string.IsNullOrEmpty(mName))
      {
        return ("NoOne");
      }
      return mName;
    }
    #endregion

    #region SerializationBytesCount
    public int serializationByteCount(Encoding encoding)
    {
      // The 1 counts the length byte; for example, "abc" in a one-byte-per-character encoding
      // needs 4 bytes, and no one needs just 1.
      return 1 + (string.IsNullOrEmpty(mName) ? 0 : encoding.GetByteCount(mName));
    }
    #endregion

    #region IsNoOne
    public bool isNoOne()
    {
      return string.IsNullOrEmpty(mName);
    }
    #endregion

    #region Serialization
    public void serialize(BinaryWriter writer)
    {
      if (isNoOne())
      {
        writer.Write((byte)0);
      }
      else
      {
        char[] name = mName.ToCharArray();
        // The prefix counts characters rather than encoded bytes, and deserialize reads back by
        // the same character count.
        writer.Write((byte)name.Length);
        writer.Write(name);
      }
    }
    public void deserialize(BinaryReader reader)
    {
      byte length = reader.ReadByte();
      if (length > 0)
      {
        char[] chars = reader.ReadChars(length);
        // Getting fewer characters than the prefix promised means the stream ended inside the
        // name.
        if ((chars == null) || (chars.Length != length))
        {
          throw new EndOfStreamException();
        }
        mName = new string(chars);
      }
      else
      {
        mName = string.Copy(string.Empty);
      }
    }
    #endregion

    #region Comparer (case insensitive)
    public int CompareTo(UserName other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      // Both sides are lowered first, so "Abc" and "abc" compare as 0.
      return mName.ToLower().CompareTo(other.mName.ToLower());
    }
    #endregion

    #region Equals (case insensitive)
    public override bool Equals(object obj)
    {
      UserName other = obj as UserName;
      if (object.ReferenceEquals(other, null))
        return false;

      return mName.Equals(other.mName, StringComparison.CurrentCultureIgnoreCase);
    }

    public override int GetHashCode()
    {
      return mName.ToLower().GetHashCode();
    }
    #endregion

    #region Cloning

    public object Clone()
    {
      return new UserName(this);
    }
    #endregion
  }
}
