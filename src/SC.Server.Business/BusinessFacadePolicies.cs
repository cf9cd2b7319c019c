/*
 * Administrative operations that persist settings and policies through DataAccessHelper. A domain
 * query account and a synchronization interval are each kept as a MiscInfo row under a fixed Guid.
 * Policy create, edit, deploy, enable, delete, default and priority changes are stored as
 * PolicyEntity rows. Most writes run inside an ExecutionLog scope and record an admin event
 * through LogAdminEvent, and several wrap the write and its event in one TransactionScope so both
 * commit or neither does. The same fixed Guids link writers to readers: SetDomainAdmin with
 * GetDomainAdmin and RemoveDomainAdmin, SetCheckOUInterval with GetCheckOUInterval, and
 * SetDefaultPolicy with GetPolicyList and UnSetDefaultPolicy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SC.Server.Model;
using System.Xml.Serialization;
using SC.Server.DataAccess;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Net;
using SC.Common;
using System.Transactions;
using System.Security.Principal;
using SC.Common.LINQ2Log4Net;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;


namespace SC.Server.Business
{
    /// <summary>
    /// Provide methods to deal with all admin operations except user logon.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Checks three things in order: this host is in a domain, adminName is in domain-user
        /// form, and the credentials validate against the host's domain. Any failed check throws.
        /// Only after all three pass, and only when isSaveDomainAdmin is true, is the account
        /// stored. A false flag therefore makes the call a pure credential test. GetDomainAdmin
        /// reads the stored value back under the same fixed Guid.
        /// </summary>
        public void SetDomainAdmin(string adminName, string password, bool isSaveDomainAdmin)
        {
            Logger.Instance.Debug("Entering {0}.", "BusinessFacade.SetDomainAdmin");

            if (!ClientHostInfo.IsInDomain())
            {
                Logger.Instance.Debug("Exiting {0}.", "BusinessFacade.SetDomainAdmin");
                throw new Exception(GlobalStrings.SetDomainAccount_Message);
            }

            string userName, domain;
            // IsDomainUser splits adminName into user and domain parts. The domain part is passed
            // to the credential check together with the host's own domain from GetDomain.
            if (!Utility.IsDomainUser(adminName, out userName, out domain))
            {
                Logger.Instance.Debug("Exiting {0}.", "BusinessFacade.SetDomainAdmin");
                throw new Exception(string.Format(GlobalStrings.ValidateDomain_Message, adminName));
            }

            string targetDomain = ClientHostInfo.GetDomain();
            Logger.Instance.Info("Local domain is {0}.", targetDomain);

            try
            {
                // A false result turns into a plain Exception with the invalid-credentials
                // message. COM errors raised by the call itself are handled in the catch below.
                if (!ADHelper.ValidateDomainQueryAccount(targetDomain, adminName, password, domain))
                {
                    throw new Exception(GlobalStrings.DomainUserNameOrPasswordInvalid_Message);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only the server-not-operational code is turned into a message naming the
                // account's domain, and the COM error is kept as the inner exception. Any other
                // COM error is rethrown unchanged with its original stack.
                if (ex.ErrorCode == ADHelper.ServerNotOperational) //0x8007203A
                {
                    throw new Exception(string.Format(GlobalStrings.ValidateNotGroupUser_Message, "domain name", domain), ex);
                }
                throw;
            }
            finally
            {
                Logger.Instance.Debug("Exiting {0}.", "BusinessFacade.SetDomainAdmin");
            }

            if (isSaveDomainAdmin)
            {
                using (ExecutionLog log = new ExecutionLog(string.Format("Set domain administrator: {0}.", adminName)))
                {
                    AESEncryption aes = new AESEncryption();
                    // Name and password are joined with a single '|' before encryption.
                    // GetDomainAdmin splits this text apart again after decrypting it.
                    string content = aes.Encrypt(string.Format("{0}|{1}", adminName, password));

                    // The upsert and the admin event commit together. If LogAdminEvent throws,
                    // Complete is never reached and the stored account is rolled back with it.
                    using (TransactionScope t = new TransactionScope())
                    {
                        MiscInfo misc = new MiscInfo()
                        {
                            ID = new Guid("53047940-f81c-4512-8db2-b2bea0671e8d"),
                            Content = content,
                            ObjectName = "DomainAdmin",
                            LastModificationPerson = this.UserName,
                            LastModificationTime = DateTime.Now
                        };

                        // The row is keyed by the fixed Guid above, which GetDomainAdmin and
                        // RemoveDomainAdmin also use to find it.
                        DataAccessHelper.InsertOrUpdate(misc, LinqQueries.CompiledQuery_GetMiscInfoById, misc.ID);

                        LogAdminEvent(AdminEventCategoryEnum.DomainUser, AdminEventEnum.SetDomainQueryAccount, string.Format("Set domain query account [{0}].", adminName));
                        t.Complete();
                    }
                }
            }

            Logger.Instance.Debug("Exiting {0}.", "BusinessFacade.SetDomainAdmin");
        }

        /// <summary>
        /// Get the domain admin.
        /// </summary>
        /// <param name="adminName">The domain admin.</param>
        /// <param name="password">The password.</param>
        public void GetDomainAdmin(out string adminName, out string password)
        {
            // Both outputs start empty, so callers get empty strings in three cases: no row
            // exists, its content is empty (as after RemoveDomainAdmin), or the decrypted text has
            // no '|'.
            adminName = string.Empty;
            password = string.Empty;

            using (ExecutionLog log = new ExecutionLog("Get domain administrator."))
            {
                MiscInfo misc = DataAccessHelper.GetObject<MiscInfo, Guid>(new Guid("53047940-f81c-4512-8db2-b2bea0671e8d"), LinqQueries.CompiledQuery_GetMiscInfoById);
                if (misc != null && !string.IsNullOrEmpty(misc.Content))
                {
                    AESEncryption aes = new AESEncryption();
                    string content = aes.Decrypt(misc.Content);
                    // A count of 2 splits at the first '|' only, so a password may contain '|' but
                    // a name must not. For example, "DOM\svc|a|b" reads back as name "DOM\svc" and
                    // password "a|b".
                    string[] contentArray = content.Split("|".ToCharArray(), 2);
                    if (contentArray != null && contentArray.Length == 2)
                    {
                        adminName = contentArray[0];
                        password = contentArray[1];
                    }
                }
            }
        }

        /// <summary>
        /// Clear the DomainAdmin content in MiscInfo.
        /// </summary>
        public void RemoveDomainAdmin(string adminName)
        {
            using (ExecutionLog log = new ExecutionLog(string.Format("Remove domain administrator [{0}].", adminName)))
            {
                using (TransactionScope t = new TransactionScope())
                {
                    // Content "1" on the passed object differs from the empty string the delegate
                    // writes; the other Update calls in this file follow the same placeholder
                    // pattern. The row is blanked rather than deleted, so GetDomainAdmin
                    // afterwards returns empty strings.
                    DataAccessHelper.Update(new MiscInfo() { ID = new Guid("53047940-f81c-4512-8db2-b2bea0671e8d"), Content = "1" },
                        delegate (MiscInfo misc)
                        {
                            misc.Content = string.Empty;
                        }
                    );
                    LogAdminEvent(AdminEventCategoryEnum.DomainUser, AdminEventEnum.RemoveDomainQueryAccount, string.Format("Remove domain query account [{0}].", adminName));
                    t.Complete();
                }
            }
        }

        /// <summary>
        /// Stores the interval as its decimal string in a MiscInfo row under a fixed Guid, which
        /// GetCheckOUInterval reads back. The value is not range-checked here, so zero or negative
        /// values are stored as given.
        /// </summary>
        public void SetCheckOUInterval(int interval)
        {
            using (ExecutionLog log = new ExecutionLog(string.Format("Set synchronization interval: {0}.", interval)))
            {
                using (TransactionScope t = new TransactionScope())
                {

                    MiscInfo misc = new MiscInfo()
                    {
                        ID = new Guid("43f0e8b9-5f7d-46c6-ba24-272c7d9c883e"),
                        Content = interval.ToString(),
                        ObjectName = "CheckOUInterval",
                        LastModificationPerson = this.UserName,
                        LastModificationTime = DateTime.Now
                    };

                    DataAccessHelper.InsertOrUpdate(misc, LinqQueries.CompiledQuery_GetMiscInfoById, misc.ID);

                    // The plural suffix is added only when the interval is above 1: an interval of
                    // 1 logs "1 minute" and 5 logs "5 minutes".
                    LogAdminEvent(AdminEventCategoryEnum.DomainUser, AdminEventEnum.SetCheckOUInterval,
                                  string.Format("Set synchronization interval: {0} minute{1}.", interval,
                                                interval > 1 ? "s" : ""));
                    t.Complete();
                }
            }
        }

        public int GetCheckOUInterval()
        {
            // 10 is the value returned when the row is missing or its content is empty.
            int interval = 10;
            using (ExecutionLog log = new ExecutionLog("Get synchronization interval."))
            {
                MiscInfo misc = DataAccessHelper.GetObject<MiscInfo, Guid>(new Guid("43f0e8b9-5f7d-46c6-ba24-272c7d9c883e"), LinqQueries.CompiledQuery_GetMiscInfoById);
                if (misc != null && !string.IsNullOrEmpty(misc.Content))
                {
                    // TryParse writes 0 to interval when the content is not a valid Int32, so an
                    // unparsable stored value yields 0 rather than 10.
                    Int32.TryParse(misc.Content, out interval);
                }
            }
            return interval;
        }

        #region Policy CRUD
        /// <summary>
        /// Rejects a null object or an empty name and checks no other field. CreatePolicy and
        /// ModifyPolicy both call it before touching the database.
        /// </summary>
        private void ValidatePolicy(PolicyContentInfo policyInfo)
        {
            if (policyInfo == null)
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                        "PolicyInfo object"));
            }

            if (string.IsNullOrEmpty(policyInfo.Name))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                      "Policy Name"));
            }

        }

        /// <summary>
        /// Checks each entry of the include list, then each entry of the exclusion list, by its
        /// ClientType. IPRange needs valid IP addresses in both BaseName and ExtensionName. IP
        /// needs an IP address in BaseName plus a valid subnet mask in ExtensionName. Hostname and
        /// Domain need a non-empty BaseName. The first bad entry throws. deploymentInfo and both
        /// lists must be non-null, because their Count is read directly.
        /// </summary>
        private void ValidateDeployment(PolicyDeploymentInfo deploymentInfo)
        {
            if (deploymentInfo.ClientList.Count > 0)
            {
                Guid groupID;
                for (int i = 0; i < deploymentInfo.ClientList.Count; i++)
                {
                    switch (deploymentInfo.ClientList[i].ClientType)
                    {
                        case DeploymentClientEnum.IPRange:
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                    deploymentInfo.ClientList[i].BaseName));
                            }
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ClientList[i].ExtensionName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      deploymentInfo.ClientList[i].ExtensionName));
                            }
                            break;
                        case DeploymentClientEnum.IP:
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                    deploymentInfo.ClientList[i].BaseName));
                            }
                            if (!Common.Validation.IsValidSubnetMask(
                                                deploymentInfo.ClientList[i].ExtensionName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      deploymentInfo.ClientList[i].ExtensionName));
                            }
                            break;
                        case DeploymentClientEnum.Hostname:
                            if (string.IsNullOrEmpty(deploymentInfo.ClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      "MachineName"));
                            }
                            break;
                        case DeploymentClientEnum.Domain:
                            if (string.IsNullOrEmpty(deploymentInfo.ClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                        "DomainUser"));
                            }
                            break;
                        // A group entry must carry a Guid string in BaseName. The parsed groupID
                        // serves only as the TryParse target and is not used afterwards.
                        case DeploymentClientEnum.Group:
                            if(string.IsNullOrEmpty(deploymentInfo.ClientList[i].BaseName) || !Guid.TryParse(deploymentInfo.ClientList[i].BaseName, out groupID))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      "ClientGroup"));
                            }
                            break;
                    }
                }
            }

            // Exclusion entries follow the same per-type rules; any ClientType without a case
            // below passes without checks.
            if (deploymentInfo.ExclusionClientList.Count > 0)
            {
                for (int i = 0; i < deploymentInfo.ExclusionClientList.Count; i++)
                {
                    switch (deploymentInfo.ExclusionClientList[i].ClientType)
                    {
                        case DeploymentClientEnum.IPRange:
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ExclusionClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                    deploymentInfo.ExclusionClientList[i].BaseName));
                            }
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ExclusionClientList[i].ExtensionName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      deploymentInfo.ExclusionClientList[i].ExtensionName));
                            }
                            break;
                        case DeploymentClientEnum.IP:
                            if (!Common.Validation.IsValidIPAddress(
                                                deploymentInfo.ExclusionClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                    deploymentInfo.ExclusionClientList[i].BaseName));
                            }
                            if (!Common.Validation.IsValidSubnetMask(
                                                deploymentInfo.ExclusionClientList[i].ExtensionName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      deploymentInfo.ExclusionClientList[i].ExtensionName));
                            }
                            break;
                        case DeploymentClientEnum.Hostname:
                            if (string.IsNullOrEmpty(deploymentInfo.ExclusionClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                      "MachineName"));
                            }
                            break;
                        case DeploymentClientEnum.Domain:
                            if (string.IsNullOrEmpty(deploymentInfo.ExclusionClientList[i].BaseName))
                            {
                                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message,
                                                                        "DomainUser"));
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets version 1, a fresh Guid and the current time directly on the caller's policyInfo,
        /// so the caller's object carries the new ID afterwards. The policy starts with an empty
        /// PolicyDeploymentInfo, which SetPolicyDeployment can later replace.
        /// </summary>
        public PolicyInfo CreatePolicy(PolicyContentInfo policyInfo)
        {
            ValidatePolicy(policyInfo);

            policyInfo.x_Version = 1;
            policyInfo.x_LastModificationTime = DateTime.Now;

            using (ExecutionLog log = new ExecutionLog("Create policy:" + policyInfo.Name))
            {
                policyInfo.x_ID = Guid.NewGuid();

                PolicyInfo policy = new PolicyInfo() { PolicyContent = policyInfo, PolicyDeployment = new PolicyDeploymentInfo() };

                // The returned PolicyInfo holds the caller's policyInfo object as its content, so
                // later changes made through either reference show in both.
                DataAccessHelper.Insert(policy.ConvertToPolicyEntity());
                LogAdminEvent(AdminEventCategoryEnum.PolicyManagement, AdminEventEnum.AddPolicy, "Create policy [" + policyInfo.Name + "].");
                return policy;
            }

        }

        /// <summary>
        /// Raises the version on the caller's object by one, so a client holding version 3 stores
        /// 4, and stamps the current time. It then writes only the name, enabled flag, version,
        /// content and modification stamp of the row with that ID.
        /// </summary>
        public void ModifyPolicy(PolicyContentInfo policyInfo)
        {
            ValidatePolicy(policyInfo);

            using (ExecutionLog log = new ExecutionLog("Modify policy:" + policyInfo.Name))
            {
                var dateTime = DateTime.Now;

                policyInfo.x_Version = policyInfo.x_Version + 1;
                policyInfo.x_LastModificationTime = dateTime;

                PolicyInfo policy = new PolicyInfo() { PolicyContent = policyInfo };
                // Converting produces the new values in entity form. They are copied into locals
                // before the entity's own fields are overwritten below.
                var changedPolicy = policy.ConvertToPolicyEntity();
                var name = changedPolicy.Name;
                var isEnabled = changedPolicy.IsEnabled;
                var version = changedPolicy.Version;
                var person = changedPolicy.LastModificationPerson;
                XElement newContent = changedPolicy.Content;

                // Each field the delegate will write starts from a placeholder on the passed
                // entity: an empty name, the negated flag, version zero, or nulls. This follows
                // the pattern of the other Update calls in this file.
                changedPolicy.Name = String.Empty;
                changedPolicy.IsEnabled = !isEnabled;
                changedPolicy.Version = 0;
                changedPolicy.Content = null;
                changedPolicy.LastModificationTime = null;
                changedPolicy.LastModificationPerson = string.Empty;
                // The delegate restores the saved values. Because dateTime is the same instant
                // already set on policyInfo, the row and the caller's object carry the same
                // timestamp.
                DataAccessHelper.Update(changedPolicy,
                        delegate(PolicyEntity p)
                        {
                            p.Name = name;
                            p.IsEnabled = isEnabled;
                            p.Version = version;
                            p.Content = newContent;
                            p.LastModificationTime = dateTime;
                            p.LastModificationPerson = person;
                        }
                    );
                LogAdminEvent(AdminEventCategoryEnum.PolicyManagement, AdminEventEnum.EditPolicy, "Edit policy [" + policyInfo.Name + "].");
            }
        }

        /// <summary>
        /// Only policyInfo.x_ID selects the row. A throwaway PolicyInfo pairs that ID with
        /// deploymentInfo just to obtain the deployment XML through ConvertToPolicyEntity.
        /// policyInfo.Name appears only in the admin event text.
        /// </summary>
        public void SetPolicyDeployment(PolicyContentInfo policyInfo, PolicyDeploymentInfo deploymentInfo)
        {
            ValidateDeployment(deploymentInfo);

            using (ExecutionLog log = new ExecutionLog("Set policy deployment:" + policyInfo.x_ID.ToString()))
            {
                PolicyInfo policy = new PolicyInfo() { PolicyContent = new PolicyContentInfo() { x_ID = policyInfo.x_ID }, PolicyDeployment = deploymentInfo };
                var changedPolicy = policy.ConvertToPolicyEntity();
                XElement newDeployment = changedPolicy.Deployment;
                // Deployment is nulled on the passed entity and restored in the delegate, so the
                // delegate writes the deployment column and nothing else.
                changedPolicy.Deployment = null;

                DataAccessHelper.Update(changedPolicy,
                        delegate (PolicyEntity p)
                        {
                            p.Deployment = newDeployment;
                        }
                    );
                LogAdminEvent(AdminEventCategoryEnum.PolicyManagement, AdminEventEnum.DeployPolicy, "Deploy policy [" + policyInfo.Name + "].");
            }
        }

        public void RemovePolicy(PolicyContentInfo policyInfo)
        {
            using (ExecutionLog log = new ExecutionLog("Delete Policy:" + policyInfo.x_ID.ToString()))
            {
                // Deletes the row whose ID matches. Apart from the ID, policyInfo is used only in
                // the log text.
                DataAccessHelper.Delete<PolicyEntity>(policy => policy.ID == policyInfo.x_ID);
            }
        }

        /// <summary>
        /// Combines all PolicyEntity rows with the default policy ID read from a MiscInfo row.
        /// DefaultPolicy keeps its initial value when that row is missing or empty, as it is after
        /// UnSetDefaultPolicy.
        /// </summary>
        public PolicyCollection GetPolicyList()
        {
            using (ExecutionLog log = new ExecutionLog("Get all policy."))
            {
                PolicyCollection policyCollection = new PolicyCollection();

                //Get DefaultPolicyID
                MiscInfo misc = DataAccessHelper.GetObject<MiscInfo, Guid>(new Guid("a901d8df-ba91-4df9-8ad3-effed22e7a8f"), LinqQueries.CompiledQuery_GetMiscInfoById);
                if (misc != null && !string.IsNullOrEmpty(misc.Content))
                {
                    // new Guid throws FormatException if the stored content is not a Guid string.
                    // SetDefaultPolicy writes x_ID.ToString(), which parses back correctly.
                    policyCollection.DefaultPolicy = new Guid(misc.Content);
                }

                policyCollection.PolicyInfoList = DataAccessHelper.GetList<PolicyInfo>(LinqQueries.CompiledQuery_GetAllPolicyEntitys);
                return policyCollection;
            }
        }

        public Dictionary<Guid, PolicyInfo> GetPolicyListEx()
        {
            using (ExecutionLog log = new ExecutionLog("Get all policy."))
            {
                // Returns the same policy rows keyed by policy ID, without the default policy.
                // ToDictionary throws ArgumentException if two rows share an ID.
                return DataAccessHelper.GetList<PolicyInfo>(LinqQueries.CompiledQuery_GetAllPolicyEntitys).ToDictionary(policy => policy.PolicyContent.x_ID);
            }
        }

        public void EnablePolicy(PolicyContentInfo policyInfo, bool isEnable)
        {
            using (ExecutionLog log = new ExecutionLog((isEnable ? "Enable" : "Disable") + " policy:" + policyInfo.Name))
            {
                // Writes only the enabled flag. The passed entity holds the opposite value, so the
                // delegate's assignment is a change from it. There is no version bump here.
                DataAccessHelper.Update(new PolicyEntity() { ID = policyInfo.x_ID, IsEnabled = !isEnable },
                        delegate(PolicyEntity policy)
                        {
                            policy.IsEnabled = isEnable;
                        }
                    );
            }
        }

        public void SetDefaultPolicy(PolicyContentInfo policyInfo)
        {
            using (ExecutionLog log = new ExecutionLog("Set default policy:" + policyInfo.Name))
            {
                // Storing the default ID, enabling that policy and logging the admin event commit
                // together, or none of them does.
                using (TransactionScope t = new TransactionScope())
                {
                    DataAccessHelper.Update(new MiscInfo() { ID = new Guid("a901d8df-ba91-4df9-8ad3-effed22e7a8f") },
                            delegate(MiscInfo misc)
                            {
                                misc.Content = policyInfo.x_ID.ToString();
                            }
                        );

                    // A default policy is always enabled here, even if it was disabled before it
                    // was chosen.
                    DataAccessHelper.Update(new PolicyEntity() { ID = policyInfo.x_ID, IsEnabled = false },
                            delegate(PolicyEntity policy)
                            {
                                policy.IsEnabled = true;
                            }
                        );
                    LogAdminEvent(AdminEventCategoryEnum.PolicyManagement, AdminEventEnum.SetDefaultPolicy, "Set [" + policyInfo.Name + "] as default policy.");
                    t.Complete();
                }
            }
        }

        public void UnSetDefaultPolicy()
        {
            using (ExecutionLog log = new ExecutionLog("UnSet default policy."))
            {
                // Setting Content to null clears the default. GetPolicyList then leaves
                // DefaultPolicy unset, because it tests the content with IsNullOrEmpty.
                DataAccessHelper.Update(new MiscInfo() { ID = new Guid("a901d8df-ba91-4df9-8ad3-effed22e7a8f"), Content = string.Empty },
                        delegate(MiscInfo misc)
                        {
                            misc.Content = null;
                        }
                    );
            }
        }

        public void ResetPolicyPriority(Dictionary<Guid, int> newPolicyPriority, bool needLog = true)
        {
            // Null or empty input returns before any log or write. needLog controls only the admin
            // event; the ExecutionLog scope is entered for every non-empty input.
            if (newPolicyPriority == null || newPolicyPriority.Count == 0)
            {
                return;
            }
            using (ExecutionLog log = new ExecutionLog("Reset policy priority."))
            {
                List<PolicyEntity> updateList = new List<PolicyEntity>();
                foreach (Guid policyId in newPolicyPriority.Keys)
                {
                    // Each entity carries the requested priority plus one, and the delegate
                    // subtracts one. A request of 3 is placed as 4 and lands as 3, so the value on
                    // the passed entity differs from the one written back.
                    updateList.Add(new PolicyEntity { ID = policyId, Priority = newPolicyPriority[policyId] + 1 });
                }

                // All entries go through a single UpdateList call, keyed by policy ID. Whether
                // each ID matches an existing row is not checked here.
                DataAccessHelper.UpdateList(updateList,
                        delegate(PolicyEntity policy)
                        {
                            policy.Priority -= 1;
                        }
                    );

                if (needLog)
                {
                    LogAdminEvent(AdminEventCategoryEnum.PolicyManagement, AdminEventEnum.ChangePolicyPrty, "Change policy priority.");
                }
            }
        }
        #endregion

        #region Client CRUD
        /// <summary>
        /// Requires a non-null object plus non-empty HostName, Domain, CurrentLogonUser and OS.
        /// IPAddress and SubnetMask may be empty but must be well formed when given. The checks run
        /// in this order and the first failure throws, so a client missing both HostName and OS
        /// reports HostName.
        /// </summary>
        private void ValidateClient(ClientInfo clientInfo)
        {
            if (clientInfo == null)
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "ClientInfo object"));
            }

            if (string.IsNullOrEmpty(clientInfo.HostName))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "HostName"));
            }

            if (string.IsNullOrEmpty(clientInfo.Domain))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "Domain"));
            }

            if (!string.IsNullOrEmpty(clientInfo.IPAddress) && !Common.Validation.IsValidIPAddress(clientInfo.IPAddress))
            {
                throw new Exception(string.Format(GlobalStrings.VerifyFormat_Message, "IP"));
            }

            if (!string.IsNullOrEmpty(clientInfo.SubnetMask) && !Common.Validation.IsValidSubnetMask(clientInfo.SubnetMask))
            {
                throw new Exception(string.Format(GlobalStrings.VerifyFormat_Message, "Subnetmask"));
            }

            if (string.IsNullOrEmpty(clientInfo.CurrentLogonUser))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "CurrentLogonUser"));
            }

            if (string.IsNullOrEmpty(clientInfo.OS))
            {
                throw new Exception(string.Format(GlobalStrings.ValidateEmpty_Message, "OS"));
            }
        }
        #endregion
    }
}
