/*
 * Extends the session token with the path of the model a request targets. Ordering, equality and
 * hashing combine that path with the base comparison by user name. ToString writes all four fields
 * in the same "label > value" layout that the base token uses.
 */
using System.Runtime.Serialization; // for DataContract and DataMember

namespace DataStorageDataContract
{
  /// <summary>
  /// Session token for Models, which adds the model path.
  /// </summary>
  [DataContract]
  public class ServiceModelSessionToken : ServiceSessionToken
  {
    public ServiceModelSessionToken(string strModelPath,
      string strUserName, string machineName, string operationGUID)
      : base(strUserName, machineName, operationGUID)
    {
      ModelPath = strModelPath;
    }

    #region Public Properties
    [DataMember(Name = "ModelPath")]
    public string ModelPath { get; set; }
    #endregion

    #region Comparer (primary key is by ModelPath, then by UserName)
    /// <summary>
    /// This overload is chosen only when both static types are ServiceModelSessionToken; through
    /// IComparable&lt;ServiceSessionToken&gt;, the base comparison runs instead, and it ignores
    /// ModelPath.
    /// </summary>
    public int CompareTo(ServiceModelSessionToken other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      int retVal = ModelPath.CompareTo(other.ModelPath);
      if (retVal == 0)
      {
        retVal = base.CompareTo(other);
      }
      return retVal;
    }
    #endregion

    #region Equals
    public override bool Equals(object obj)
    {
      ServiceModelSessionToken other = obj as ServiceModelSessionToken;
      if (object.ReferenceEquals(other, null))
        return false;

      return ModelPath.Equals(other.ModelPath) &&
        base.Equals(other);
    }

    public override int GetHashCode()
    {
      // Multiplying the path hash by 99 before adding the user-name hash mixes both parts;
      // ModelPath must be non-null here, as in CompareTo and Equals.
      return ModelPath.GetHashCode() * 99 + base.GetHashCode();
    }
    #endregion

    #region ToString

    public override string ToString()
    {
      return string.Format("ServiceModelSessionToken(User Name > {0} : Model Path > {1} : Client's machine name > {2} : Operation GUID > {3})",
        UserName, ModelPath, ClientMachineName, OperationGUID);
    }
    #endregion
  }
}
