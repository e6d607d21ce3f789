using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  /// <summary>
  /// The UserTable is a bijective in memory relationship between UserIds <-> UserNames
  /// </summary>
  [DataContract]
  public class UserTable : ISerializableData
  {
    #region serializable members
    /// <summary>
    /// A name's position in this list is its UserId, so entries are only ever appended and never
    /// removed one at a time.
    /// </summary>
    [DataMember]
    private List<UserName> mIdToNameList = null;
    #endregion

    #region constructors
    /// <summary>
    /// Initializes a new instance of UserTable class.
    /// </summary>
    public UserTable()
    {
      mIdToNameList = new List<UserName>();
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    public UserTable(UserTable other)
    {
      // Copies the list, but the UserName objects inside it are shared with the other table.
      mIdToNameList = new List<UserName>(other.mIdToNameList);
    }
    #endregion

    #region operations


    /// <summary>
    /// Clear the entire UserTable.
    /// </summary>
    public int clear()
    {
      int retVal = mIdToNameList.Count;
      mIdToNameList.Clear();
      return retVal;
    }

    public int Size
    {
      get
      {
        return mIdToNameList.Count;
      }
    }

    /// <summary>
    /// Obtain all the UserName entries in the UserTable.
    /// </summary>
    /// <returns></returns>
    public UserName[] getAllNames()
    {
      return mIdToNameList.ToArray();
    }

    /// <summary>
    /// Check whether the specified UserId is in the UserTable.
    /// </summary>
    /// <param name="userId">specifed UserId.</param>
    /// <returns></returns>
    public bool has(UserId userId)
    {
      // UserId is a struct, so it can never be null here.
      if (object.ReferenceEquals(userId, null))
        throw new ArgumentNullException("userId");
      // NoOne (-1) passes the validity check and then gives true, since -1 is less than Count.
      if (!userId.isValid())
        throw new ArithmeticException(); 
      return (userId.asShort() < mIdToNameList.Count);
    }

    /// <summary>
    /// Check whether the specified UserName is in the UserTable.
    /// </summary>
    /// <param name="userName">specifed UserName.</param>
    /// <returns></returns>
    public bool has(UserName userName)
    {
      if (object.ReferenceEquals(userName, null))
        throw new ArgumentNullException("userName");
      // Empty names are rejected because an empty name ends the serialized table.
      if (userName.isNoOne())
        throw new ArgumentException("userName is null or empty");
      return mIdToNameList.Contains(userName);
    }

    /// <summary>
    /// Obtain the UserName in the UserTable for the specified UserId.
    /// </summary>
    /// <param name="userId">Specified UserId</param>
    /// <param name="userName">returned Username</param>
    /// <returns></returns>
    public bool getName(UserId userId, out UserName userName)
    {
      if (object.ReferenceEquals(userId, null))
        throw new ArgumentNullException("userId");
      if (!userId.isValid())
        throw new ArgumentException("userId is not valid");
      userName = null;
      if (userId.asShort() >= 0 && userId.asShort() < mIdToNameList.Count)
      {
        // Returns a copy, so callers cannot change the name stored in the table.
        userName = new UserName(mIdToNameList[userId.asShort()]);
        return true;
      }
      return false;

    }

    /// <summary>
    /// Obtain the UserId in the UserTable for the specified UserName.
    /// </summary>
    /// <param name="userName">Specified UserName</param>
    /// <param name="userId">returned UserId</param>
    /// <returns></returns>
    public bool getId(UserName userName, out UserId userId)
    {
      if (object.ReferenceEquals(userName, null))
        throw new ArgumentNullException("userName");
      if (userName.isNoOne())
        throw new ArgumentException("userName is null or empty");

      // IndexOf uses UserName.Equals, so the lookup ignores case.
      int id = mIdToNameList.IndexOf(userName);
      if (id == -1)
      {
        userId = UserId.Unassigned;
        return false;
      }

      userId = new UserId(((Int16)id));
      return true;
    }

    /// <summary>
    /// Add an association between the specified UserName and a distinct ordinal UserId to the UserTable.
    /// </summary>
    /// <param name="userName">specified UserName, to be added to the UserTable.</param>
    /// <returns>ordinal UserId inside the UserTable interval</returns>
    public UserId addName(UserName userName)
    {
      if (object.ReferenceEquals(userName, null))
        throw new ArgumentNullException("userName");
      if (userName.isNoOne())
        throw new ArgumentException("userName is null or empty");

      UserId userId = UserId.Unassigned;
      // Adding a duplicate returns the existing id, which keeps the table one-to-one.
      if (mIdToNameList.Contains(userName))
      {
        // To be optimally performant: This clause should never be executed, since the
        // calling interface has to check whether it's already registered.
        this.getId(userName, out userId);
        return userId;
      }

      int id = mIdToNameList.Count;
      mIdToNameList.Add(userName);
      // Ids are narrowed to Int16, so a table larger than 32767 entries would wrap to negative
      // ids.
      userId = new UserId(((Int16)id));

      return userId;
    }
    #endregion

    #region serialization

    /// <summary>
    /// Serialize the UserTable to BinaryWriter
    /// </summary>
    /// <param name="writer"></param>
    public void serialize(BinaryWriter writer)
    {
      // The table is written as names in id order, ended by an empty name, with no count prefix.
      var nullUser = new UserName();
      for (int i = 0; i < mIdToNameList.Count; ++i)
      {
        mIdToNameList[i].serialize(writer);
      }
      nullUser.serialize(writer);
    }

    /// <summary>
    /// Deserialize the UserTable from BinaryReader
    /// </summary>
    /// <param name="reader"></param>
    public void deserialize(BinaryReader reader)
    {
      var nullUser = new UserName();
      // Rebuilding through addName gives ids in stream order, so they match the ids that were
      // serialized.
      clear();
      UserName userName = null;
      for (;;)
      {
        userName = new UserName();
        userName.deserialize(reader);
        // An empty name is the terminator, and a stream that ends without one throws from
        // ReadByte.
        if (nullUser.Equals(userName))
        {
          break;
        }
        addName(userName);
      }
    }

    #endregion
  }
}
