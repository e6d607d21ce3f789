/*
 * Carries who made a service call: a user name, the client machine and an operation GUID. Tokens
 * are identified and ordered by user name alone, ignoring case. Static helpers rebuild this data
 * from text that writes the fields as "label > value" pairs separated by ':', as ToString does,
 * including text carried after the first '|' of a file transfer id.
 */
using DataStorage.Permissions;
using System;            // for ArgumentNullException
using System.Runtime.Serialization; // for DataContract and DataMember

namespace DataStorageDataContract
{
  /// <summary>
  /// Request for Session Token to the Service Host Application.
  /// </summary>
  [DataContract]
  public class ServiceSessionToken : IComparable<ServiceSessionToken>
  {
    /// <summary>
    /// The UserName constructor throws for a null name or for one longer than 255 characters.
    /// </summary>
    public ServiceSessionToken(string strUserName, string machineName, string operationGUID)
    {
      UserName = new UserName(strUserName);
      ClientMachineName = machineName;
      OperationGUID = operationGUID;
    }

    #region Public Properties
    [DataMember(Name = "UserName")]
    public UserName UserName { get; set; }

    [DataMember(Name = "ClientMachineName")]
    public string ClientMachineName { get; set; }

    [DataMember(Name = "OperationGUID")]
    public string OperationGUID { get; set; }
    #endregion

    #region Comparer (primary key is by UserName)
    public int CompareTo(ServiceSessionToken other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      return UserName.CompareTo(other.UserName);
    }
    #endregion

    #region Equals
    public override bool Equals(object obj)
    {
      ServiceSessionToken other = obj as ServiceSessionToken;
      if (object.ReferenceEquals(other, null))
        return false;

      return UserName.Equals(other.UserName);
    }

    public override int GetHashCode()
    {
      return UserName.GetHashCode();
    }
    #endregion

    #region ToString

    public override string ToString()
    {
      return string.Format("ServiceSessionToken(User Name > {0} : Client's machine name > {1} : Operation GUID > {2})",
        UserName, ClientMachineName, OperationGUID);
    }
    #endregion

    #region Static Utilities

    /// <summary>
    /// Returns the trimmed text between the first and second '&gt;' of the first ':'-separated
    /// segment, or null when the input is empty or that segment has no '&gt;'; for example, "User
    /// Name &gt; u1 : Client's machine name &gt; m1" gives "u1".
    /// </summary>
    public static string UserNameFromContentString(string strSessionTokenContentString)
    {
      if (string.IsNullOrEmpty(strSessionTokenContentString))
      {
        return null;
      }

      string usernameValue = null;
      try
      {
        string[] rawPropertyValues = strSessionTokenContentString.Split(new char[] { ':' });
        if (rawPropertyValues.Length > 0 && !string.IsNullOrEmpty(rawPropertyValues[0]))
        {
          // Property name must be "UserName"
          string[] propertyToValue = rawPropertyValues[0].Split(new char[] { '>' });
          if (propertyToValue.Length > 1)
          {
            usernameValue = propertyToValue[1].Trim();
          }
        }
      }
      catch (System.Exception)
      {
        return null;
      }
      return usernameValue;
    }

    public static ServiceSessionToken SesssionTokenFromFileUploadOrDownloadString(string strId)
    {
      const int kNumPropThreeElements = 3;
      // For example, "f|User Name > u1 : Client's machine name > m1 : Operation GUID > g1" yields
      // the text after the '|', and its three segments give "u1", "m1" and "g1"; segments past the
      // third are parsed but not used.
      string strSessionTokenContent = SessionTokenContentStringFromFileUploadOrDownloadString(strId);
      if (string.IsNullOrEmpty(strSessionTokenContent))
      {
        throw new ArgumentNullException("Missing session Token during File Upload");
      }
      string[] rawPropertyValues = strSessionTokenContent.Split(new char[] { ':' });

      int numProp = rawPropertyValues.Length;
      if (numProp < kNumPropThreeElements)
      {
        throw new InvalidOperationException("Invalid Session Token During File Upload");
      }

      // We expect three properties, given in this order: UserName, ClientMachineName, OperationGUID
      string[] propertyValues = new string[numProp];

      for (int ii = 0; ii < numProp; ii++)
      {
        string rawPropValue = rawPropertyValues[ii];
        string[] propertyToValue = rawPropValue.Split('>');
        // A segment without '>' leaves its slot null, and a null user name then fails in the
        // constructor below.
        if (propertyToValue.Length > 1)
        {
          propertyValues[ii] = propertyToValue[1].Trim();
        }
      }

      ServiceSessionToken serviceToken = null;
      try
      {
        serviceToken = new ServiceSessionToken(
          propertyValues[0], propertyValues[1], propertyValues[2]);
      }
      catch (System.Exception)
      {
        // Any constructor failure, such as a null or over-long user name, is reported as the same
        // invalid-token error.
        throw new InvalidOperationException("Invalid Session Token During File Upload");
      }
      return serviceToken;
    }

    public static string SessionTokenContentStringFromFileUploadOrDownloadString(string strId)
    {
      // strId must be non-null. Everything after the first '|' is joined with no separator, so
      // "a|b|c" gives "bc", and a string without any '|' gives null.
      string[] propValues = strId.Split('|');
      if (propValues.Length > 1)
      {
        string strReturn = string.Empty;
        for (int ii = 1; ii < propValues.Length; ii++)
        {
          strReturn += propValues[ii];
        }
        return strReturn;
      }
      return null;
    }
    #endregion
  }
}
