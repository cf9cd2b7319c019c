/*
 * Holds the user-facing message texts as constants, most of them composite format strings whose
 * {0} and {1} slots a caller fills in with string.Format.
 */
namespace SC.Common
{
    public static class GlobalStrings
    {
        /// <summary>
        /// {0} is the name of the field left empty.
        /// </summary>
        public const string ValidateEmpty_Message = "{0} cannot be empty.";
        public const string VerifyFormat_Message = "The format of {0} is invalid.";
        /// <summary>
        /// {0} is the kind of account and {1} its name, which appears in quotes.
        /// </summary>
        public const string ValidateNotGroupUser_Message = "The {0} \"{1}\" does not exist or cannot be reached.";
        public const string ValidateGroupUser_Message = "The {0} does not exist in the domain.";
        public const string ExistsUser_Message = "An administrator with this user name already exists.";
        public const string DomainIDMissing_Message = "The domain account \"{0}\" has no domain ID.";
        public const string NotDomain_Message = "\"{0}\" is not a domain account.";
        /// <summary>
        /// {1} sits between the two sentences, so the caller supplies the separator, such as a line
        /// break.
        /// </summary>
        public const string ExistsDomain_Message = "The domain account \"{0}\" already exists.{1}Remove it from the list and try again.";
        public const string UserOrGroupRemove_Message = "The user or group has been removed.";
        public const string ServerNotInDomain_Message = "The server is not in a domain, so domain accounts cannot log on.";
        public const string UserNotExist_Message = "The user does not exist.";
        public const string OldPasswordInvalid_Message = "The old password is incorrect.";
        public const string DisabledAccount_Message = "The account \"{0}\" is disabled.";
        public const string SetDomainAccount_Message = "The server is not in a domain, so a domain query account cannot be set.";
        public const string ValidateDomain_Message = "\"{0}\" is not a valid domain account. Use the form DOMAIN\\user or user@domain.";
        public const string DomainUserNameOrPasswordInvalid_Message = "The domain user name or password is invalid.";
        public const string DataBaseUsed_Message = "The database is already used by the server \"{0}\".";
        public const string DataBaseVersionNotMatch_Message = "The database version does not match the server version.";
        public const string DataBaseAddress_Message = "The database server address is invalid or cannot be reached.";
        public const string UserNameAndPasswordCheck_Message = "Check the database user name and password.";
        public const string DataBaseNotExist_Message = "The database does not exist.";
        public const string DataBaseNotMatchServer_Message = "The database does not belong to this server.";
        public const string ConnectDataBaseFailed_Message = "Failed to connect to the database.";
        public const string ClientNotExist_Message = "The client \"{0}\" does not exist.";
        public const string FilterEmpty_Message = "The filter cannot be empty.";
        public const string GroupCannotCreate_Message = "A group cannot be created here.";
        public const string GroupNameReserved_Message = "The group name is reserved.";
        public const string ParentGroupRemoved_Message = "The parent group has been removed.";
        public const string GroupNameExists_Message = "A group named \"{0}\" already exists.";
        /// <summary>
        /// {0} is the verb that completes the sentence, for example delete.
        /// </summary>
        public const string DefaultGroupCannotOperation_Message = "You cannot {0} a default group.";
        public const string GroupRemoved_Message = "The group \"{0}\" has been removed.";
        public const string GroupNotExsits_Message = "The group \"{0}\" does not exist.";
        public const string AllClientsCannotMove_Message = "Clients cannot be moved into the group \"All Clients\".";
        /// <summary>
        /// {0} is the group being placed and {1} the group that already holds it.
        /// </summary>
        public const string ChildGroupInParent_Message = "The group \"{0}\" is already in the group \"{1}\".";
        public const string SameGroupName_Message = "A group named \"{0}\" already exists in \"{1}\".";
        /// <summary>
        /// The slots run in reverse: {1} is the group being moved and {0} its subgroup, so the
        /// arguments are passed subgroup first.
        /// </summary>
        public const string ParentGroupInChild_Message = "The group \"{1}\" cannot be moved into its own subgroup \"{0}\".";
    }
}
