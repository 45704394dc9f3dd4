/*
 * Holds one user account's fields, which the XML-RPC library maps by member name to and from a
 * struct.
 */
using System;
using CookComputing.XmlRpc;

namespace com.garmevan.rpc
{
  /// <summary>
  /// Ignore lets null members be left out of an outgoing struct, and lets members absent from a
  /// received struct stay null.
  /// </summary>
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  public class CreateUserAccessInfo
  {
      /// <summary>
      /// Nullable flags let a caller leave a setting unsent instead of sending false.
      /// </summary>
      public Boolean? admin;
      public String description;
      public String fullName;
      public String[] groups;
      public String password;
      public String userName;
      public String adminGroup;
      public String managedBy;
      public String[] Brands;
      public Boolean? readOnly;
      public String emailAddress;
      public Boolean? storageAdmin;
      public Boolean? disabled;
  }
}
