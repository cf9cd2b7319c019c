/*
 * Manages administrator accounts, which are either local accounts with a BCrypt-hashed password or
 * Active Directory users and groups checked through ADHelper. Each public method validates its
 * input where needed, reads or writes AdminEntity rows through DataAccessHelper and its compiled
 * LINQ queries, and records the change with LogAdminEvent inside an ExecutionLog scope. Many
 * updates pass an entity with placeholder values to DataAccessHelper.Update and then set the real
 * values in a callback. AdminLogon authenticates a user and merges the user's own record with the
 * records of the AD groups the user belongs to, producing one effective AdminInfo. The caller
 * identity set in the constructors is kept for the instance's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

using SC.Common;
using SC.Common.LINQ2Log4Net;
using SC.Server.Model;
using SC.Server.DataAccess;

namespace SC.Server.Business
{
    public partial class BusinessFacade
    {
        #region Private properties
        /// <summary>
        /// Caller identity given to the constructor; AdminLogon writes it into its logon event
        /// message instead of the login name.
        /// </summary>
        private string UserName { get; set; }

        private string UserIPAddress { get; set; }

        private string ServerComputerName { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a facade with no caller name or IP, tagged with the local machine name.
        /// </summary>
        public BusinessFacade()
            : this(string.Empty, string.Empty, Environment.MachineName)
        { }

        /// <summary>
        /// Builds a facade for a named caller with an empty IP, tagged with the local machine name.
        /// </summary>
        public BusinessFacade(string userName)
            : this(userName, string.Empty, Environment.MachineName)
        { }

        /// <summary>
        /// Builds a facade for a named caller and IP, tagged with the local machine name.
        /// </summary>
        public BusinessFacade(string userName, string userIP)
            : this(userName, userIP, Environment.MachineName)
        { }

        #endregion

        #region Other Members

        /// <summary>
        /// Turns a ClientGroup into a Guid by constructing the Guid from the group's ID.
        /// </summary>
        private Converter<ClientGroup, Guid> convert = (group) => { return new Guid(group.ID); };

        /// <summary>
        /// Instance-level lock object, so any lock on it only serializes callers that share this
        /// facade instance.
        /// </summary>
        private object lockRegisterClient = new object();

        /// <summary>
        /// Every shorter constructor chains here; the three values stay fixed for the instance.
        /// </summary>
        public BusinessFacade(string userName, string userIP, string serverName)
        {
            UserName = userName;
            UserIPAddress = userIP;
            ServerComputerName = serverName;
        }

        /// <summary>
        /// Rejects admin data that cannot be stored. Names with '@' or '\' are treated as domain
        /// accounts and skip the local-account checks, so the FullName and Password rules apply
        /// only to plain local names.
        /// </summary>
        private void ValidateAdmin(AdminInfo adminInfo)
        {
            if (adminInfo == null)
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "AdminInfo object"));
            }

            if (string.IsNullOrEmpty(adminInfo.UserName))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "UserName"));
            }

            // Positions of '@' and '\' decide whether the name is in a domain format; -1 means the
            // character is absent.
            int len = adminInfo.UserName.Length;
            int idxAt = adminInfo.UserName.IndexOf("@");
            int idxBackslash = adminInfo.UserName.IndexOf("\\");
            // Rejects a name that mixes both separators or starts or ends with one. For example,
            // "a@b\c" has both, "@bob" has '@' at 0, and "bob@" has '@' at len - 1, and each
            // throws here.
            if ((idxAt > -1 && idxBackslash > -1) || idxAt == 0 || idxBackslash == 0 || idxAt == len - 1 || idxBackslash == len - 1)
            {
                throw new Exception(string.Format(GlobalStrings.VerifyFormat_Message, "User name"));
            }

            // A separator strictly inside the name, as in "CORP\bob" (backslash at 4), marks a
            // domain account, whose full name and password come from the directory, so validation
            // stops here.
            if (idxAt > 0 || idxBackslash > 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(adminInfo.FullName))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "FullName"));
            }

            if (string.IsNullOrEmpty(adminInfo.Password))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "Password"));
            }

            // Email is optional; only a non-empty value is checked for format.
            if (!string.IsNullOrEmpty(adminInfo.EMail))
            {
                if (!Validation.IsValidEmail(adminInfo.EMail))
                {
                    throw new Exception(string.Format(GlobalStrings.VerifyFormat_Message, "Email"));
                }
            }
        }

        #endregion

        #region Admin Management

        /// <summary>
        /// Creates an admin and returns its ID. For a domain account it first confirms in AD that
        /// the user or group exists, taking its directory ID and display name from AD. For a local
        /// account it hashes the password and issues a new Guid. It throws on invalid data, an
        /// unreachable domain or an existing duplicate.
        /// </summary>
        public Guid CreateAdmin(AdminInfo adminInfo, string domainAdminName, string domainAdminPass)
        {
            // Checked before logging, because the log line below reads FullName.
            if (adminInfo == null)
            {
                throw new ArgumentNullException("adminInfo");
            }

            Logger.Instance.Info("Attempting to create admin \"{0}\"", adminInfo.FullName);

            Logger.Instance.Debug("Validating admin info");
            ValidateAdmin(adminInfo);

            string adminDomain = null;
            string domainUserNameOrGroupName = string.Empty;
            string domain = null;
            string domainUserName = null;
            bool isGroup;

            Guid userID = Guid.Empty;

            // Splits the user name into its parts and reports whether it names a domain account.
            // The out values used later are adminDomain, which picks the domain to query, and
            // isGroup.
            bool isDomainUser = Utility.IsDomainUser(adminInfo.UserName, out domain, out adminDomain, out isGroup);
            if (isDomainUser)
            {
                Logger.Instance.Debug("Admin user is a domain user");

                #region Verify User Existence
                try
                {
                    // Connects to the domain with the supplied domain admin credentials. Whether a
                    // user or a group is looked up depends on the caller's IsADGroup flag, not on
                    // the isGroup value parsed from the name.
                    using (ADHelper adHelper = new ADHelper(adminDomain, domainAdminName, domainAdminPass))
                    {
                        if (!adminInfo.IsADGroup)
                        {
                            // On success this fills the directory user name, the AD object ID that
                            // becomes the admin's ID, and the display name stored as FullName.
                            if (!adHelper.UserExists(adminInfo.UserName, out domainUserName, out userID, out domainUserNameOrGroupName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "user name", adminInfo.UserName));
                            }
                        }
                        else
                        {
                            if (!adHelper.GroupExists(adminInfo.UserName, domainAdminName, domainAdminPass, adminDomain, out domainUserName, out userID, out domainUserNameOrGroupName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateGroupUser_Message, "group name"));
                            }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // Only the "server not operational" COM error becomes a message naming the
                    // domain. Every other COM error is rethrown unchanged with its original stack.
                    if (e.ErrorCode == ADHelper.ServerNotOperational)
                    {
                        throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "domain name", adminDomain), e);
                    }
                    else
                        throw;
                }
                catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException e)
                {
                    // An unreachable directory server from the AccountManagement API is reported
                    // with the same domain-name message as the COM case.
                    throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "domain name", adminDomain), e);
                }
                #endregion
            }

            using (new ExecutionLog("Add admin:" + adminInfo.UserName, LogLevelType.INFO))
            {
                int iCount;

                // Duplicates are found differently for each kind of account: local admins by user
                // name, domain admins by AD ID, name and directory user name together.
                if (!isDomainUser)
                {
                    iCount = DataAccessHelper.GetCount(adminInfo.UserName, LinqQueries.CompiledQuery_GetSameAdminNameCountAtInsert);
                }
                else
                {
                    iCount = DataAccessHelper.GetCount(userID, adminInfo.UserName, domainUserName, LinqQueries.CompiledQuery_GetSameDomainAccountCountAtInsert);
                }

                if (iCount > 0)
                {
                    throw new Exception(GlobalStrings.ExistsUser_Message);
                }

                if (!isDomainUser)
                {
                    // A local admin with no password gets the hash of "Admin" as its password, the
                    // same value ResetAdminPassword writes.
                    if (string.IsNullOrEmpty(adminInfo.Password))
                    {
                        adminInfo.Password = Hash.BCryptWithSalt("Admin");
                    }
                    else
                    {
                        adminInfo.Password = Hash.BCryptWithSalt(adminInfo.Password);
                    }

                    // Local admins get a fresh random ID, while domain admins reuse their AD
                    // object ID. That lets AdminLogon find a domain admin's record by the ID AD
                    // returns at logon.
                    adminInfo.x_ID = Guid.NewGuid();
                }
                else
                {
                    // Domain accounts keep no password or contact data of their own, since AD
                    // authenticates them.
                    adminInfo.Password = string.Empty;
                    adminInfo.EMail = string.Empty;
                    adminInfo.Phone = string.Empty;

                    adminInfo.x_ID = userID;
                    adminInfo.FullName = domainUserNameOrGroupName;
                }

                // A new account starts with no logon or password-change history.
                adminInfo.x_LastLogon = null;
                adminInfo.x_LastLogonIP = null;
                adminInfo.x_LastPasswordChange = null;

                DataAccessHelper.Insert(adminInfo.ConvertToAdminEntity());

                if (!isDomainUser)
                {
                    // The event text differs for local users, domain groups and domain users so
                    // the audit trail shows which kind was created.
                    LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.CreateAdmin, string.Format("Create user [{0}].", adminInfo.UserName));
                }
                else
                {
                    if (adminInfo.IsADGroup)
                    {
                        LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.CreateAdmin, string.Format("Create user with domain user group [{0}].", adminInfo.UserName));
                    }
                    else
                    {
                        LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.CreateAdmin, string.Format("Create user with domain user [{0}].", adminInfo.UserName));
                    }
                }

                return adminInfo.x_ID;
            }
        }

        /// <summary>
        /// Imports domain accounts and returns true only when all were inserted. It returns false
        /// as soon as cancelEvent is signalled. It throws if any entry lacks an ID, is not in
        /// domain format or already exists. Every entry is validated and converted before any
        /// insert, so a bad entry stops the import before anything is written.
        /// </summary>
        public bool BatchCreateAdmin(List<AdminInfo> adminInfoList, System.Threading.ManualResetEvent cancelEvent)
        {
            using (new ExecutionLog("Batch add domain account.", LogLevelType.INFO))
            {
                // WaitOne(0) only polls the event without blocking, so cancellation is checked
                // between steps rather than waited on.
                if (cancelEvent.WaitOne(0, false))
                {
                    return false;
                }

                List<AdminEntity> adminEntityList = new List<AdminEntity>();

                if (cancelEvent.WaitOne(0, false))
                {
                    return false;
                }

                string domain;
                string adminDomain;
                int iCount = adminInfoList.Count;

                StringBuilder sbUserNames = new StringBuilder();

                for (int i = 0; i < iCount; i++)
                {
                    if (cancelEvent.WaitOne(0, false))
                    {
                        return false;
                    }

                    // Each entry must already carry its AD object ID, because unlike CreateAdmin
                    // nothing here queries the directory.
                    if (adminInfoList[i].x_ID == Guid.Empty)
                    {
                        throw new Exception(string.Format(GlobalStrings.DomainIDMissing_Message, adminInfoList[i].UserName));
                    }

                    // The three-argument overload only decides whether the name is a domain
                    // account. Its out values are not used afterwards.
                    if (!Utility.IsDomainUser(adminInfoList[i].UserName, out adminDomain, out domain))
                    {//CheckDonainAccount
                        throw new Exception(string.Format(GlobalStrings.NotDomain_Message, adminInfoList[i].UserName));
                    }

                    // Uses AnotherName as the directory user name in the duplicate check, where
                    // CreateAdmin passes the name returned by AD.
                    if (DataAccessHelper.GetCount(adminInfoList[i].x_ID, adminInfoList[i].UserName, adminInfoList[i].AnotherName, LinqQueries.CompiledQuery_GetSameDomainAccountCountAtInsert) > 0)
                    {
                        throw new Exception(string.Format(GlobalStrings.ExistsDomain_Message, adminInfoList[i].UserName, Environment.NewLine + Environment.NewLine));
                    }

                    if (cancelEvent.WaitOne(0, false))
                    {
                        return false;
                    }

                    // Permission equal to the PowerUser template is stored as -1, which AdminLogon
                    // reads as unlimited permission instead of a bit set.
                    if (adminInfoList[i].Permission == (long)SCHelper.AdminPermissionTemplate.PowerUser.Permission)
                    {
                        adminInfoList[i].Permission = -1L;
                    }

                    //Escape pass to database.
                    adminInfoList[i].Password = string.Empty;
                    // Domain accounts keep no password or contact data, matching the domain branch
                    // of CreateAdmin.
                    adminInfoList[i].EMail = string.Empty;
                    adminInfoList[i].Phone = string.Empty;

                    adminInfoList[i].x_LastLogon = null;
                    adminInfoList[i].x_LastLogonIP = null;
                    adminInfoList[i].x_LastPasswordChange = null;

                    adminEntityList.Add(adminInfoList[i].ConvertToAdminEntity());

                    // Only the first ten names go into the audit message. Each is followed by a
                    // comma that is trimmed after the loop.
                    if (i < 10)
                    {
                        sbUserNames.AppendFormat("{0},", adminInfoList[i].UserName);
                    }

                    if (cancelEvent.WaitOne(0, false))
                    {
                        return false;
                    }
                }

                if (sbUserNames.Length > 0)
                {
                    // Drops the final comma; with more than ten entries "..." follows directly.
                    // For example, 12 accounts give "u1,u2,...,u10...".
                    sbUserNames.Length--;

                    if (iCount > 10)
                    {
                        sbUserNames.Append("...");
                    }
                }

                if (cancelEvent.WaitOne(0, false))
                {
                    return false;
                }

                // All inserts share one transaction. Returning false before Complete leaves the
                // scope uncompleted, so disposing it rolls back work enlisted in it, including the
                // event already logged inside.
                using (TransactionScope tc = new TransactionScope())
                {
                    if (cancelEvent.WaitOne(0, false))
                    {
                        return false;
                    }

                    LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.CreateAdmin,
                        string.Format("Import domain account{0} [{1}].", iCount > 1 ? "s" : "", sbUserNames.ToString()));

                    // Recounted from the converted list, which has the same length as the input
                    // once the loop above finished without returning.
                    iCount = adminEntityList.Count;
                    for (int i = 0; i < iCount; i++)
                    {
                        if (cancelEvent.WaitOne(0, false))
                        {
                            return false;
                        }

                        DataAccessHelper.Insert(adminEntityList[i]);

                        if (cancelEvent.WaitOne(0, false))
                        {
                            return false;
                        }
                    }

                    if (cancelEvent.WaitOne(0, false))
                    {
                        return false;
                    }

                    tc.Complete();
                }

                return true;
            }
        }

        /// <summary>
        /// Rewrites an admin's user name, enabled flag and XML content, and returns the permission
        /// the stored record had before the change. The record must still exist. It is looked up by
        /// x_ID, so renaming through here works because the ID, not the name, identifies the row.
        /// </summary>
        public long ModifyAdmin(AdminInfo adminInfo)
        {
            ValidateAdmin(adminInfo);

            using (new ExecutionLog("Modify admin:" + adminInfo.UserName, LogLevelType.INFO))
            {
                AdminEntity adminOld = DataAccessHelper.GetObject<AdminEntity, Guid>(adminInfo.x_ID, LinqQueries.CompiledQuery_GetAdminEntityById);
                if (adminOld == null)
                {
                    throw new Exception(GlobalStrings.UserOrGroupRemove_Message);
                }

                // Reads the old permission through AdminInfo, which derives it from the stored
                // entity; the caller gets this value back.
                long oldPermission = new AdminInfo(adminOld).Permission;

                AdminEntity _adminEntity = adminInfo.ConvertToAdminEntity();
                string newUserName = _adminEntity.UserName;
                bool isEnabled = _adminEntity.IsEnabled;
                XElement newContent = _adminEntity.Content;

                // The entity handed to Update carries placeholder values that all differ from the
                // ones the callback assigns: an empty name, the opposite enabled flag and null
                // content. Each of the three properties therefore changes inside the callback.
                // Password is not among them.
                _adminEntity.UserName = string.Empty;
                _adminEntity.IsEnabled = !isEnabled;
                _adminEntity.Content = null;

                DataAccessHelper.Update(_adminEntity, admin =>
                {
                    admin.UserName = newUserName;
                    admin.IsEnabled = isEnabled;
                    admin.Content = newContent;
                });

                LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.ModifyAdmin, "Edit user [" + adminInfo.UserName + "].");

                return oldPermission;
            }
        }

        /// <summary>
        /// Deletes the admin row whose ID matches. The logged name comes from the argument, not
        /// from the deleted row.
        /// </summary>
        public void RemoveAdmin(AdminInfo adminInfo)
        {
            using (new ExecutionLog("Remove admin:" + adminInfo.x_ID.ToString(), LogLevelType.INFO))
            {
                DataAccessHelper.Delete<AdminEntity>(admin => admin.ID == adminInfo.x_ID);

                LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.RemoveAdmin, "Remove user [" + adminInfo.UserName + "].");
            }
        }

        /// <summary>
        /// Deletes all listed admins in one transaction and logs one combined event. Any entry
        /// named "Admin", compared case-insensitively, is skipped and kept.
        /// </summary>
        public void BatchRemoveAdmin(List<AdminInfo> adminInfoList)
        {
            using (new ExecutionLog("Batch Remove admin.", LogLevelType.INFO))
            {
                int iCount = adminInfoList.Count;

                StringBuilder sbUserNames = new StringBuilder();

                using (TransactionScope tc = new TransactionScope())
                {
                    for (int i = 0; i < iCount; i++)
                    {
                        // For example, "ADMIN" and "admin" both match and are not deleted.
                        if (string.Compare(adminInfoList[i].UserName, "Admin", true) == 0)
                        {
                            continue;
                        }

                        DataAccessHelper.Delete<AdminEntity>(admin => admin.ID == adminInfoList[i].x_ID);

                        // Limited by list position, not by names written, so skipped "Admin"
                        // entries still use one of the ten slots.
                        if (i < 10)
                        {
                            sbUserNames.AppendFormat("{0},", adminInfoList[i].UserName);
                        }
                    }

                    if (sbUserNames.Length > 0)
                    {
                        sbUserNames.Length--;

                        if (iCount > 10)
                        {
                            sbUserNames.Append("...");
                        }
                    }

                    // The event is written inside the transaction, so it is rolled back together
                    // with the deletes if Complete is not reached.
                    LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.RemoveAdmin, string.Format("Remove user{0} [{1}].", iCount > 1 ? "s" : "", sbUserNames.ToString()));
                    tc.Complete();
                }
            }
        }

        /// <summary>
        /// Returns the admin with this ID, as the compiled query yields it when no row matches.
        /// </summary>
        public AdminInfo GetAdminByUserID(Guid userID)
        {
            using (new ExecutionLog("Get admin info by ID.", LogLevelType.INFO))
            {
                return DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);
            }
        }

        /// <summary>
        /// Reports Administrator if the user's own record or any record for the given group IDs has
        /// the Administrator group role. Otherwise it reports User, including when no record is
        /// found at all.
        /// </summary>
        public GroupRoleEnum GetGroupRoleByID(Guid userID, List<Guid> groupIDs)
        {
            using (new ExecutionLog("Get admin info by ID.", LogLevelType.INFO))
            {
                AdminInfo adminInfo = DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);
                if (adminInfo != null && adminInfo.GroupRole == GroupRoleEnum.Administrator)
                {
                    return GroupRoleEnum.Administrator;
                }

                // A null or empty group list skips the group query, so only the user's own record
                // counts.
                if (groupIDs != null && groupIDs.Count > 0)
                {
                    List<AdminInfo> adminGroupInfoList = DataAccessHelper.GetList<AdminInfo, Guid[]>(groupIDs.ToArray(), LinqQueries.CompiledQuery_GetAdminInfoByGroupID);

                    foreach (AdminInfo groupInfo in adminGroupInfoList)
                    {
                        if (groupInfo.GroupRole == GroupRoleEnum.Administrator)
                        {
                            return GroupRoleEnum.Administrator;
                        }
                    }
                }

                return GroupRoleEnum.User;
            }
        }

        public List<AdminInfo> GetAdminList()
        {
            Logger.Instance.Debug("Get all admin.");

            // Loads every admin row, local and domain, with no filtering.
            return DataAccessHelper.GetList<AdminInfo>(LinqQueries.CompiledQuery_GetAllAdminEntitys);
        }

        /// <summary>
        /// Sets the enabled flag. The placeholder starts with the opposite value so the callback
        /// always changes it.
        /// </summary>
        public void EnableAdmin(AdminInfo adminInfo, bool isEnable)
        {
            using (new ExecutionLog((isEnable ? "Enable" : "Disable") + " admin:" + adminInfo.x_ID, LogLevelType.INFO))
            {
                DataAccessHelper.Update(new AdminEntity { ID = adminInfo.x_ID, IsEnabled = !isEnable }, admin =>
                {
                    admin.IsEnabled = isEnable;
                });

                LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.EnableAdmin,
                    (isEnable ? "Enable" : "Disable") + " user [" + adminInfo.UserName + "].");
            }
        }

        /// <summary>
        /// Authenticates a login and returns one effective AdminInfo. A local login is checked
        /// against its stored BCrypt hash. A domain login is checked against AD, and then its own
        /// record and the records of its AD groups are merged. With isRealLogon false, password
        /// checks and logon-time updates of the user's record are skipped, but group records still
        /// get logon-time updates.
        /// </summary>
        public AdminInfo AdminLogon(string loginName, string pasword, string ip, bool isRealLogon = true)
        {
            Logger.Instance.Debug("Entering AdminLogon logon function in BusinessFacade");

            string adminDomain = null;
            string domainUserName = null;
            bool bIsGroup = false;
            Guid userID = Guid.Empty;
            Guid[] userGroupIDs = null;

            // Splits the login into domain parts; adminDomain selects the domain to bind to.
            bool isDomainUser = Utility.IsDomainUser(loginName, out domainUserName, out adminDomain, out bIsGroup);
            if (isDomainUser)
            {
                Logger.Instance.Debug("User {0} is a domain user", loginName);

                // Domain logins are refused outright when this server is not in a domain.
                if (!ClientHostInfo.IsInDomain())
                {
                    throw new Exception(GlobalStrings.ServerNotInDomain_Message);
                }

                if (isRealLogon)
                {
                    // For a real logon, a domain password arrives AES-encrypted and is decrypted
                    // before being passed to AD. Local passwords are used as received.
                    pasword = new AESEncryption().Decrypt(pasword);

                    #region Verify User Validation

                    try
                    {
                        // Binds with the user's own credentials. On success this yields the user's
                        // AD object ID and the IDs of the user's AD groups.
                        using (ADHelper adHelper = new ADHelper(adminDomain, loginName, pasword))
                        {
                            if (!adHelper.ValidateUserAndGetUserInfo(loginName, pasword, out userID, out userGroupIDs))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "user name", loginName));
                            }
                            Logger.Instance.Debug("User \"{0}\" is valid and is in {1} AD groups", loginName, userGroupIDs.Count());
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // Only "server not operational" is converted to a domain-name message;
                        // other COM errors propagate as they are.
                        if (e.ErrorCode == ADHelper.ServerNotOperational)
                        {
                            throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "domain name", adminDomain), e);
                        }
                        else
                            throw;
                    }
                    catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException e)
                    {
                        throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "domain name", adminDomain), e);
                    }

                    #endregion
                }
            }

            using (new ExecutionLog("Admin logon: " + loginName, LogLevelType.INFO))
            {
                AdminInfo adminInfo = null;
                AdminInfo groupAdminInfo = null;

                List<AdminInfo> groupInfo = null;

                if (!isDomainUser)
                {
                    adminInfo = DataAccessHelper.GetObject<AdminInfo, string>(loginName, LinqQueries.CompiledQuery_GetAdminEntityByUserName);
                    // A wrong password is treated the same as an unknown user, so both end in the
                    // same "user does not exist" error below.
                    if (adminInfo != null && isRealLogon && !BCrypt.Net.BCrypt.Verify(pasword, adminInfo.Password))
                    {
                        adminInfo = null;
                    }
                }
                else
                {
                    // A domain user may have no record of its own and still get in through records
                    // stored for its AD groups.
                    adminInfo = DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);
                    if (userGroupIDs != null && userGroupIDs.Count() > 0)
                    {
                        groupInfo = DataAccessHelper.GetList<AdminInfo, Guid[]>(userGroupIDs, LinqQueries.CompiledQuery_GetAdminInfoByGroupID);
                    }
                }

                // Fails only when neither a personal record nor any group record was found.
                if (adminInfo == null)
                {
                    if (groupInfo == null || groupInfo.Count <= 0)
                    {
                        Logger.Instance.Debug("Admin info is {0}", adminInfo == null ? "null" : "not null");
                        if (groupInfo == null) { Logger.Instance.Debug("Group info is null"); }
                        else { Logger.Instance.Debug("Group info count {0}", groupInfo.Count); }

                        throw new Exception(GlobalStrings.UserNotExist_Message);
                    }
                }

                //new get method, merge admin and group admin not exist
                string finalUserName = string.Empty;
                Guid finalUserID = Guid.Empty;
                AdminRoleEnum finalRole;
                GroupRoleEnum finalGroupRole = default(GroupRoleEnum);
                List<ClientGroup> finalMangedClientGroups;

                bool finalIsEnabled = false;
                bool finalIsInfinity = false;

                SCHelper.FunctionEnum finalPremission = 0;

                // A disabled personal record blocks logon at once, even if an enabled group record
                // would have allowed it.
                if (adminInfo != null)
                {
                    Logger.Instance.Debug("We have admin info");
                    finalUserID = adminInfo.x_ID;
                    finalUserName = adminInfo.UserName;
                    finalRole = adminInfo.Role;
                    finalGroupRole = adminInfo.GroupRole;
                    finalMangedClientGroups = adminInfo.ManagedClientGroups;
                    if (!adminInfo.IsEnabled)
                    {
                        throw new Exception(string.Format(GlobalStrings.DisabledAccount_Message, loginName));
                    }
                    Logger.Instance.Debug("Account is enabled");
                    finalIsEnabled = adminInfo.IsEnabled;

                    // -1 marks unlimited permission; it sets the infinity flag instead of being
                    // cast to a function set.
                    if (adminInfo.Permission != -1L)
                    {
                        finalPremission = (SCHelper.FunctionEnum)adminInfo.Permission;
                    }
                    else
                    {
                        finalIsInfinity = true;
                    }
                }
                else
                {
                    // With only group records, identity comes from AD. Role starts at None, group
                    // role at User and managed groups at empty, and the enabled state must come
                    // from a group.
                    finalUserID = userID;
                    finalUserName = loginName;
                    finalRole = AdminRoleEnum.None;
                    finalGroupRole = GroupRoleEnum.User;
                    finalMangedClientGroups = new List<ClientGroup>();
                }


                if (groupInfo != null)
                {
                    // Only enabled groups add anything. A user with no personal record and only
                    // disabled groups ends with finalIsEnabled false and is refused below.
                    for (int i = 0; i < groupInfo.Count; i++)
                    {
                        if (groupInfo[i].IsEnabled)
                        {
                            finalIsEnabled = finalIsEnabled || groupInfo[i].IsEnabled;

                            // Each enabled group's role overwrites the current one until
                            // Department is reached, which then sticks. For example, groups with
                            // roles [Department, X] give Department, and [X, Y] give Y.
                            if (finalRole != AdminRoleEnum.Department)
                            {
                                finalRole = groupInfo[i].Role;
                            }

                            // Permissions accumulate through AddPermission until one source is -1.
                            // After that, unlimited wins and further group permissions are
                            // ignored.
                            if (!finalIsInfinity)
                            {
                                if (groupInfo[i].Permission != -1L)
                                {
                                    finalPremission = (SCHelper.AdminPermission.AddPermission(finalPremission, (SCHelper.FunctionEnum)groupInfo[i].Permission));
                                }
                                else
                                {
                                    finalIsInfinity = true;
                                }
                            }

                            // Group role follows each enabled group in turn until one sets
                            // Administrator, which then cannot be lowered.
                            if (finalGroupRole != GroupRoleEnum.Administrator)
                            {
                                finalGroupRole = groupInfo[i].GroupRole;
                            }

                            // Managed client groups are unioned by ID, so a client group reachable
                            // through several sources appears once.
                            foreach (ClientGroup clientGroup in groupInfo[i].ManagedClientGroups)
                            {
                                ClientGroup existGroup = finalMangedClientGroups.FirstOrDefault(gp => gp.ID == clientGroup.ID);
                                if (existGroup == null)
                                {
                                    finalMangedClientGroups.Add(clientGroup);
                                }
                            }
                        }
                    }
                }

                if (!finalIsEnabled)
                {
                    throw new Exception(string.Format(GlobalStrings.DisabledAccount_Message, loginName));
                }

                // The returned object is built fresh, so the stored AdminInfo records are not
                // handed to the caller. IsEnabled is always true, since a disabled result throws
                // above.
                groupAdminInfo = new AdminInfo();
                groupAdminInfo.x_ID = finalUserID;
                groupAdminInfo.UserName = finalUserName;
                // The infinity flag wins over any accumulated permission and is returned as -1.
                groupAdminInfo.Permission = finalIsInfinity ? -1L : (long)finalPremission;
                groupAdminInfo.IsEnabled = true;
                groupAdminInfo.Role = finalRole;
                groupAdminInfo.GroupRole = finalGroupRole;
                groupAdminInfo.ManagedClientGroups = finalMangedClientGroups;

                // Groups lists the IDs of all matched group records, enabled or disabled.
                if (groupInfo != null)
                {
                    groupAdminInfo.Groups = groupInfo.ConvertAll(a => a.x_ID);
                }


                // One timestamp is shared by the user's record and every group record updated in
                // this logon.
                DateTime lastLogonTime = DateTime.Now;

                if (adminInfo != null && isRealLogon)
                {
                    //log admin last logon info
                    if (!isDomainUser || adminInfo.x_ID == userID)
                    {
                        // Only the Content XML is written. The last-logon time and IP are set on
                        // adminInfo inside the callback, and its content is regenerated from that
                        // object.
                        DataAccessHelper.Update(new AdminEntity
                                                {
                                                    ID = adminInfo.x_ID,
                                                    Content = null
                                                },
                                            admin =>
                                            {
                                                adminInfo.x_LastLogon = lastLogonTime;
                                                adminInfo.x_LastLogonIP = ip;

                                                admin.Content = adminInfo.ConvertToAdminEntity().Content;
                                            });
                    }
                    else
                    {
                        //admin id not group id
                        DataAccessHelper.Update(new AdminEntity
                                    {
                                        ID = adminInfo.x_ID,
                                        Content = null
                                    },
                                admin =>
                                {
                                    // Writes the AD user ID into adminInfo before its content is
                                    // regenerated, so the stored content carries the ID returned
                                    // by AD.
                                    adminInfo.x_ID = userID;
                                    adminInfo.x_LastLogon = lastLogonTime;
                                    adminInfo.x_LastLogonIP = ip;

                                    admin.Content = adminInfo.ConvertToAdminEntity().Content;
                                });
                    }
                }


                //log group last logon info
                if (isDomainUser && groupInfo != null)
                {
                    // Every matched group record gets the logon time and IP, enabled or not, and
                    // regardless of isRealLogon.
                    for (int i = 0; i < groupInfo.Count; i++)
                    {
                        DataAccessHelper.Update(new AdminEntity
                        {
                            ID = groupInfo[i].x_ID,
                            Content = null
                        },
                                            admin =>
                                            {
                                                groupInfo[i].x_LastLogon = lastLogonTime;
                                                groupInfo[i].x_LastLogonIP = ip;

                                                admin.Content = groupInfo[i].ConvertToAdminEntity().Content;
                                            });
                    }
                }

                // The event names the facade's caller from the constructor, not the login name
                // being authenticated.
                LogAdminEvent(AdminEventCategoryEnum.SystemLogon, AdminEventEnum.Logon, string.Format("Admin logon. User name: {0}.", this.UserName));

                Logger.Instance.Debug("Exiting the AdminLogon in the business facade layer for userName: {0}", UserName);

                return groupAdminInfo;

            }
        }

        /// <summary>
        /// Changes a local admin's password after checking the old one against the stored BCrypt
        /// hash. It throws if the admin is gone or the old password does not match. It returns the
        /// admin with its new last-password-change time.
        /// </summary>
        public AdminInfo ModifyAdminPassword(Guid adminID, string oldPassword, string newPassword)
        {
            using (new ExecutionLog("Reset admin password:" + adminID, LogLevelType.INFO))
            {
                AdminEntity adminEntity = DataAccessHelper.GetObject<AdminEntity, Guid>(adminID, LinqQueries.CompiledQuery_GetAdminEntityById);

                if (adminEntity == null)
                {
                    throw new Exception(GlobalStrings.UserOrGroupRemove_Message);
                }

                if (!BCrypt.Net.BCrypt.Verify(oldPassword, adminEntity.Password))
                {
                    throw new Exception(GlobalStrings.OldPasswordInvalid_Message);
                }

                // The change time lives in the Content XML, so the content is rebuilt from
                // AdminInfo before the update and written together with the new hash.
                AdminInfo adminInfo = new AdminInfo(adminEntity);
                adminInfo.x_LastPasswordChange = DateTime.Now;
                XElement content = adminInfo.ConvertToAdminEntity().Content;

                DataAccessHelper.Update(adminEntity, (admin) =>
                {
                    // A fresh salted hash is computed for each change, so setting the same
                    // password again still stores a different hash.
                    admin.Password = Hash.BCryptWithSalt(newPassword);

                    admin.Content = content;
                });

                LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.ModifyAdminPassword, "Change user [" + adminEntity.UserName + "] password.");

                return adminInfo;
            }
        }

        /// <summary>
        /// Resets an admin's password to the hash of "Admin", the same default CreateAdmin uses,
        /// and stamps the password-change time in the content. It throws if the admin no longer
        /// exists.
        /// </summary>
        public void ResetAdminPassword(Guid adminID)
        {
            using (new ExecutionLog("Reset admin password:" + adminID, LogLevelType.INFO))
            {
                AdminEntity adminEntity = DataAccessHelper.GetObject<AdminEntity, Guid>(adminID, LinqQueries.CompiledQuery_GetAdminEntityById);
                if (adminEntity == null)
                {
                    throw new Exception(GlobalStrings.UserOrGroupRemove_Message);
                }

                AdminInfo adminInfo = new AdminInfo(adminEntity);
                adminInfo.x_LastPasswordChange = DateTime.Now;

                XElement content = adminInfo.ConvertToAdminEntity().Content;

                DataAccessHelper.Update(adminEntity, (admin) =>
                {
                    admin.Password = Hash.BCryptWithSalt("Admin");

                    admin.Content = content;
                });
            }
        }


        /// <summary>
        /// Sets only the user name of the row with this ID. The entity starts with an empty name as
        /// a placeholder before the callback writes the new one.
        /// </summary>
        public void RenameAdmin(Guid adminID, string userName)
        {
            using (new ExecutionLog("Rename admin:" + adminID, LogLevelType.INFO))
            {
                DataAccessHelper.Update(new AdminEntity
                {
                    ID = adminID,
                    UserName = string.Empty
                }, (admin) =>
                {
                    admin.UserName = userName;
                });
            }
        }

        #endregion
    }
}
