/*
 * Provides the business-layer operations for the admin log, the remote-install computer list, the
 * stored computer-scan range and the client-group tree, each wrapped in an ExecutionLog scope and
 * carried out through DataAccessHelper with compiled queries or operations from LinqQueries.
 * Writes that must stay paired with an audit entry run DataAccessHelper and LogAdminEvent inside
 * one TransactionScope, so the change and its log entry commit together. Batch operations turn
 * their Guid lists into XML and hand an XElement to a single database operation. The group methods
 * work as a chain: GetAllAccessGroups yields the groups a user may reach, DisableInaccessibleGroup
 * masks the others and adds their ancestors, and GetClientGroupInfo builds the tree from the flat,
 * level-tagged group list.
 */
using SC.Common;
using SC.Common.LINQ2Log4Net;
using SC.Server.DataAccess;
using SC.Server.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace SC.Server.Business
{
    public partial class BusinessFacade
    {

        #region Admin Log

        /// <summary>
        /// Get Admin Log List.
        /// </summary>
        /// <param name="filter">Filter Info</param>
        /// <param name="sortBy">Sorted By Columns</param>
        /// <param name="indexPage">Index Page</param>
        /// <param name="pageRows">Page Size</param>
        public List<AdminLogInfo> GetAdminLogList(AdminLogSearchFilter filter, string sortBy, int indexPage, int pageRows)
        {
            using (new ExecutionLog("Get admin log list", LogLevelType.Debug))
            {
                // Filtering, sorting and paging are all passed through to the query; indexPage and
                // pageRows are not checked here.
                return AdvancedQueries.GetAdminLogListByCondition(filter, sortBy, indexPage, pageRows);
            }
        }

        /// <summary>
        /// Get the count of Admin Log.
        /// </summary>
        /// <param name="filter">Search Filter Info</param>
        /// <returns>The count of Admin Log.</returns>
        public int GetAdminLogCount(AdminLogSearchFilter filter)
        {
            using (new ExecutionLog("Get admin log count", LogLevelType.Debug))
            {
                return AdvancedQueries.GetAdminLogCountByCondition(filter);
            }
        }

        /// <summary>
        /// Remove admin log.
        /// </summary>
        public void ClearAdminLog()
        {
            using (new ExecutionLog("Clear admin log", LogLevelType.Debug))
            {
                // Complete is reached only after both the delete and the audit entry succeed; if
                // either throws, disposing the scope rolls both back.
                using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
                {
                    DataAccessHelper.DeleteAll<AdminLogInfo>();
                    // LogAdminEvent runs after DeleteAll, so anything it writes is not removed by
                    // the purge.
                    this.LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.AdminPurgedTheAdminLog, "Clear the admin logs.");

                    transactionScope.Complete();
                }
            }
        }

        #endregion

        #region CreateClientGroup
        public void UpdateClientNewPolicy(bool isOverWrite, IList<Guid> clientIDList, Guid newPolicyId)
        {
            using (new ExecutionLog("Update client new policy", LogLevelType.Debug))
            {
                // The ID list goes to the operation as one XML element rather than one call per
                // client; isOverWrite and the policy ID are passed unchanged.
                string clientIDString = ParseObjectHelper.XMLSerializeObject(clientIDList);
                DataAccessHelper.DoAction<bool, Guid, XElement>(isOverWrite, newPolicyId, XElement.Parse(clientIDString), LinqQueries.Operation_UpdateClientNewPolicy);
            }
        }

        public void UpdateComputerScanTask(ComputerScanTaskInfo taskInfo)
        {
            using (new ExecutionLog(string.Format("Finish computer scan task: {0}-{1}", taskInfo.StartIP, taskInfo.EndIP), LogLevelType.Debug))
            {
                MiscInfo misc = new MiscInfo();
                // This fixed ID names the single MiscInfo row that holds the last scan range;
                // GetComputerScanTaskInfo reads the same ID, so both must keep it in step.
                misc.ID = Guid.Parse("6fb392b8-a314-434a-bc67-1b8808dfc945");

                // Stored as four pipe-separated fields: start IP, end IP, start time, finish time.
                // The times use en-US formatting so GetComputerScanTaskInfo can parse them back
                // with the same culture whatever the server culture is.
                string strScanTask = string.Format("{0}|{1}|{2}|{3}", taskInfo.StartIP, taskInfo.EndIP, taskInfo.StartTaskTime.ToString(CultureInfo.GetCultureInfo("en-US")), taskInfo.FinishTaskTime.ToString(CultureInfo.GetCultureInfo("en-US")));

                // misc is only the object handed to Update with the fixed ID; the delegate below
                // supplies the content, time and person that are written.
                misc.Content = String.Empty;
                misc.LastModificationPerson = null;
                misc.LastModificationTime = null;

                DataAccessHelper.Update<MiscInfo>(misc, delegate(MiscInfo m)
                {
                    m.Content = strScanTask;
                    m.LastModificationTime = DateTime.Now;
                    m.LastModificationPerson = "System";
                });
            }
        }

        public ComputerScanTaskInfo GetComputerScanTaskInfo()
        {
            using (new ExecutionLog("Get computer scan task", LogLevelType.Debug))
            {
                // The row is read without a null check, so it must already exist; only empty
                // content is treated as "no scan recorded".
                MiscInfo misc = DataAccessHelper.GetObject<MiscInfo, Guid>(Guid.Parse("6fb392b8-a314-434a-bc67-1b8808dfc945"), LinqQueries.CompiledQuery_GetMiscInfoById);
                if (!String.IsNullOrEmpty(misc.Content))
                {
                    // Field positions follow the format written by UpdateComputerScanTask: 0 and 1
                    // are the IPs, 2 and 3 the times, so an IP that contains a pipe would shift
                    // every later field.
                    string[] timerInfo = misc.Content.Split("|".ToCharArray());

                    DateTime startTaskTime = DateTime.Now;
                    DateTime finishTaskTime = DateTime.Now;

                    // Only a FormatException is caught; a bad time falls back to the current time
                    // and is logged, so the caller still gets an object.
                    try
                    {
                        startTaskTime = DateTime.Parse(timerInfo[2], CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None);
                    }
                    catch (FormatException ex)
                    {
                        startTaskTime = DateTime.Now;
                        Logger.Instance.Error(ex, "Failed to parse start time, using current time. str: {0}, error: {1}", timerInfo[2], ex);
                    }

                    try
                    {
                        finishTaskTime = DateTime.Parse(timerInfo[3], CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None);
                    }
                    catch (FormatException ex)
                    {
                        finishTaskTime = DateTime.Now;
                        Logger.Instance.Error(ex, "Failed to parse finish time, using current time. str: {0}, error: {1}", timerInfo[3], ex);
                    }

                    return new ComputerScanTaskInfo {
                        StartIP = timerInfo[0],
                        EndIP = timerInfo[1],
                        StartTaskTime = startTaskTime,
                        FinishTaskTime = finishTaskTime
                    };
                }
                else
                {
                    // Null means no scan range has been stored, or it has been set back to empty
                    // content.
                    return null;
                }
            }
        }

        public void CreateRemoteInstallClient(RemoteInstallClientInfo clientInfo)
        {
            using (new ExecutionLog(string.Format("Create remotely install client: {0}", clientInfo.HostName), LogLevelType.Debug))
            {
                // Any ID the caller set is replaced, and the caller's object keeps the new ID
                // after the call.
                clientInfo.ID = Guid.NewGuid();
                using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
                {
                    DataAccessHelper.Insert<RemoteInstallClientInfo>(clientInfo);

                    // Only this status produces an audit entry on creation, and it is logged as an
                    // installation completion in the form "host" [ip]: result.
                    if (clientInfo.Status == (byte)RemoteComputerStatusEnum.Succeeded_Removal)
                    {
                        this.LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.RemoteInstallComputers_InstallationCompleted,
                               string.Format("\"{0}\" [{1}]: {2}", clientInfo.HostName, clientInfo.IPAddress, clientInfo.ExecutionResult));
                    }

                    transactionScope.Complete();
                }
            }
        }

        public void ModifyRemoteInstallClient(bool? isScan, RemoteInstallClientInfo clientInfo)
        {
            using (new ExecutionLog(string.Format("Modify remotely install client: {0}", clientInfo.HostName), LogLevelType.Debug))
            {
                // The new values are copied into locals first so the Update delegate writes them
                // regardless of what the filter object below is given.
                string hostName = clientInfo.HostName;
                string domain = clientInfo.Domain;
                string ip = clientInfo.IPAddress;
                string coreclientVersion = clientInfo.MbamVersion;
                string mbaeVersion = clientInfo.MbaeVersion;
                string sccommVersion = clientInfo.ManagedClientVersion;
                string serverAddress = clientInfo.ServerAddress;
                bool clientInstalled = clientInfo.IsManagedClient;
                string installResult = clientInfo.ExecutionResult;
                byte status = clientInfo.Status;
                DateTime detectionTime = clientInfo.LastDetectionTime;

                // The filter carries the client ID plus fixed placeholder values; the three
                // branches below differ only in which of HostName, Domain, IPAddress,
                // LastDetectionTime, ExecutionResult and Status come from clientInfo and which are
                // set to empty or default values.
                RemoteInstallClientInfo filter = new RemoteInstallClientInfo();
                filter.ID = clientInfo.ID;
                filter.MbamVersion = "0";
                filter.MbaeVersion = "0";
                filter.ManagedClientVersion = "0";
                filter.ServerAddress = " ";
                filter.IsManagedClient = !clientInstalled;
                if (!isScan.HasValue)
                {
                    filter.HostName = string.Empty;
                    filter.Domain = string.Empty;
                    filter.IPAddress = string.Empty;
                    filter.LastDetectionTime = DateTime.MinValue;
                    filter.ExecutionResult = string.Empty;
                    filter.Status = (byte)RemoteComputerStatusEnum.None;
                }
                else if (isScan.Value)
                {
                    // Scan update: the execution result and status are taken from clientInfo,
                    // while the name, domain, IP and detection time are set to empty or minimum
                    // values.
                    filter.HostName = string.Empty;
                    filter.Domain = string.Empty;
                    filter.IPAddress = string.Empty;
                    filter.ExecutionResult = clientInfo.ExecutionResult;
                    filter.Status = clientInfo.Status;
                    filter.LastDetectionTime = DateTime.MinValue;
                }
                else {
                    // Install or uninstall update: the identity fields and detection time are
                    // taken from clientInfo, while the result and status are set to empty and
                    // None.
                    filter.HostName = clientInfo.HostName;
                    filter.Domain = clientInfo.Domain;
                    filter.IPAddress = clientInfo.IPAddress;
                    filter.LastDetectionTime = clientInfo.LastDetectionTime;
                    filter.ExecutionResult = string.Empty;
                    filter.Status = (byte)RemoteComputerStatusEnum.None;
                }


                using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
                {
                    // The delegate writes every captured value, so all eleven fields are set on
                    // the updated record in every branch.
                    DataAccessHelper.Update<RemoteInstallClientInfo>(filter, delegate(RemoteInstallClientInfo updateClient)
                    {
                        updateClient.HostName = hostName;
                        updateClient.Domain = domain;
                        updateClient.IPAddress = ip;
                        updateClient.MbamVersion = coreclientVersion;
                        updateClient.MbaeVersion = mbaeVersion;
                        updateClient.ManagedClientVersion = sccommVersion;
                        updateClient.ServerAddress = serverAddress;
                        updateClient.IsManagedClient = clientInstalled;
                        updateClient.ExecutionResult = installResult;
                        updateClient.Status = status;
                        updateClient.LastDetectionTime = detectionTime;
                    });

                    #region Log

                    // Scan updates (isScan true) are never audited; only null and false reach the
                    // event selection below.
                    if (!isScan.HasValue || !(bool)isScan)
                    {
                        AdminEventEnum? adminEvent = null;

                        if (status == (byte)RemoteComputerStatusEnum.Succeeded_Removal)
                        {
                            // Succeeded_Removal maps to uninstall completion when isScan is false
                            // and to install completion when isScan is null; Skipped and Failed
                            // map the same way in both cases, and any other status logs nothing.
                            adminEvent = isScan.HasValue ? AdminEventEnum.RemoteInstallComputers_UninstallationCompleted : AdminEventEnum.RemoteInstallComputers_InstallationCompleted;
                        }
                        else if (status == (byte)RemoteComputerStatusEnum.Skipped)
                        {
                            adminEvent = AdminEventEnum.RemoteInstallComputers_Skipping;
                        }
                        else if (status == (byte)RemoteComputerStatusEnum.Failed)
                        {
                            adminEvent = AdminEventEnum.RemoteInstallComputers_Failure;
                        }

                        if (adminEvent.HasValue)
                        {
                            // The message has the form "host" [ip]: result, using the captured new
                            // values rather than the filter.
                            this.LogAdminEvent(AdminEventCategoryEnum.Admin, adminEvent.Value, string.Format("\"{0}\" [{1}]: {2}", hostName, ip, installResult));
                        }
                    }

                    #endregion

                    transactionScope.Complete();
                }
            }
        }

        public List<RemoteInstallClientInfo> GetRemoteInstallClientInfo()
        {
            using (new ExecutionLog("Get all remote install clients", LogLevelType.Debug))
            {
                return DataAccessHelper.GetList<RemoteInstallClientInfo>(LinqQueries.CompiledQuery_GetAllRemoteInstallClientInfo);
            }
        }

        public void SetRemoteInstallClientAsIgnoreObject(Guid clientID, bool isIgnore, byte status)
        {
            // isIgnore only picks the verb in the log text; the stored effect is just the status
            // the caller passes.
            using (new ExecutionLog(string.Format("{0} remotely install client: {1}", isIgnore ? "Ignore" : "Restore", clientID), LogLevelType.Debug))
            {
                UpdateRemoteInstallComputerStatus(clientID, status);
            }
        }

        public void ResetRemoteInstallClientStatus()
        { 
            using (new ExecutionLog("Reset remote install clients status", LogLevelType.Debug))
            {
                DataAccessHelper.DoAction(LinqQueries.Operation_InitRemoteInstallComputerStatus);
            }
        }

        private void UpdateRemoteInstallComputerStatus(Guid clientID, byte status, string result = null)
        { 
            // The filter carries the client ID, a null result and status 0xFF; the delegate then
            // writes the new status and result.
            RemoteInstallClientInfo filter = new RemoteInstallClientInfo();
            filter.ID = clientID;
            filter.ExecutionResult = null;
            filter.Status = 0xFF;

            DataAccessHelper.Update<RemoteInstallClientInfo>(filter, delegate(RemoteInstallClientInfo client)
            {
                // result defaults to null, so callers that omit it (Start and Ignore/Restore) pass
                // null as the execution result, while CancelComputerAction passes its description.
                client.ExecutionResult = result;
                client.Status = status;
            });
        }

        public void BatchUpdateRemoteInstallComputerStatus(List<Guid> clientIDList, RemoteComputerStatusEnum status)
        {
            using (new ExecutionLog("Update remote install computer status", LogLevelType.Debug))
            {
                // Same XML hand-off as UpdateClientNewPolicy: one operation updates every listed
                // client to the given status.
                string clientIDString = ParseObjectHelper.XMLSerializeObject<IList<Guid>>(clientIDList);
                DataAccessHelper.DoAction<XElement, byte>(XElement.Parse(clientIDString), (byte)status, LinqQueries.Operation_ModifyRemoteInstallComputerStatus);
            }
        }

        public void BatchDeleteRemoteInstallComputer(List<Guid> clientIDList)
        {
            using (new ExecutionLog("Delete remote install computer", LogLevelType.Debug))
            {
                string clientIDString = ParseObjectHelper.XMLSerializeObject<IList<Guid>>(clientIDList);

                using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
                {
                    // Only the listed computers are deleted, yet the audit entry below uses the
                    // same event and text as ClearScanResult.
                    DataAccessHelper.DoAction<XElement>(XElement.Parse(clientIDString), LinqQueries.Operation_DeleteRemoteInstallComputer);
                    this.LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.RemoteInstallComputers_ClearScanResult, "Clear scan result.");

                    transactionScope.Complete();
                }
            }
        }

        public void StartComputerAction(Guid clientID, RemoteComputerActionEnum action)
        {
            string actionString = string.Empty;
            byte status = (byte)RemoteComputerStatusEnum.None;

            // Each action moves the computer into its matching in-progress status; an action
            // outside these three leaves the log text empty and writes status None.
            switch (action)
            {
                case RemoteComputerActionEnum.Check: actionString = "test";
                    status = (byte)RemoteComputerStatusEnum.In_Test;
                    break;
                case RemoteComputerActionEnum.Install: actionString = "install";
                    status = (byte)RemoteComputerStatusEnum.In_Installation;
                    break;
                case RemoteComputerActionEnum.Uninstall: actionString = "uninstall";
                    status = (byte)RemoteComputerStatusEnum.In_Removal;
                    break;
            }
            using (new ExecutionLog(string.Format("Start remote computer {0}", actionString), LogLevelType.Debug))
            {
                UpdateRemoteInstallComputerStatus(clientID, status);
            }
        }

        public void CancelComputerAction(Guid clientID, RemoteComputerActionEnum action, string description)
        {
            string actionString = string.Empty;
            byte status = (byte)RemoteComputerStatusEnum.None;

            // Cancelling a test records Canceled, while cancelling an install or uninstall records
            // Aborted; the description is stored as the execution result.
            switch (action)
            {
                case RemoteComputerActionEnum.Check: actionString = "test";
                    status = (byte)RemoteComputerStatusEnum.Canceled;
                    break;
                case RemoteComputerActionEnum.Install: actionString = "install";
                    status = (byte)RemoteComputerStatusEnum.Aborted;
                    break;
                case RemoteComputerActionEnum.Uninstall: actionString = "uninstall";
                    status = (byte)RemoteComputerStatusEnum.Aborted;
                    break;
            }
            using (new ExecutionLog(string.Format("Cancel remote computer {0}.", actionString), LogLevelType.Debug))
            {
                UpdateRemoteInstallComputerStatus(clientID, status, description);
            }
        }

        public void ClearScanResult()
        {
            using (new ExecutionLog("Clear scan result.", LogLevelType.Debug))
            {
                // Deletes every remote-install record and writes the audit entry in one
                // transaction, so a failed log write rolls back the delete.
                using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
                {
                    DataAccessHelper.DeleteAll<RemoteInstallClientInfo>();
                    this.LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.RemoteInstallComputers_ClearScanResult, "Clear scan result.");

                    transactionScope.Complete();
                }
            }
        }

        public AdminRoleEnum GetUserRole(Guid userID, List<Guid> domainGroups)
        {
            using (new ExecutionLog("Get user role", LogLevelType.Debug))
            {
                AdminInfo adminInfo = DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);
                // The user's own record grants SuperAdmin without an IsEnabled check, whereas
                // records reached through domain groups below must be enabled.
                if (adminInfo != null && adminInfo.Role == AdminRoleEnum.SuperAdmin)
                {
                    return AdminRoleEnum.SuperAdmin;
                }

                List<AdminInfo> adminInfoList = null;
                if (domainGroups != null && domainGroups.Count > 0)
                {
                    // The group lookup is skipped for a null or empty list, since there are no
                    // group IDs to query.
                    adminInfoList = DataAccessHelper.GetList<AdminInfo, Guid[]>(domainGroups.ToArray(), LinqQueries.CompiledQuery_GetAdminInfoByGroupID);
                }

                if (adminInfoList != null && adminInfoList.Count > 0)
                {
                    foreach (AdminInfo currentAdmin in adminInfoList)
                    {
                        // The first enabled group record with SuperAdmin returns at once; disabled
                        // records and other roles are ignored.
                        if (currentAdmin.IsEnabled)
                        {
                            if (currentAdmin.Role == AdminRoleEnum.SuperAdmin)
                            {
                                return AdminRoleEnum.SuperAdmin;
                            }
                        }
                    }
                }

                // Only two outcomes exist: SuperAdmin or Invalid, so no other role is ever
                // returned from here.
                return AdminRoleEnum.Invalid;
            }
        }

        public List<ClientGroup> GetUserManagedClientGroup(Guid userID, List<Guid> domainGroups)
        {
            using (new ExecutionLog("Get user managed client groups", LogLevelType.Debug))
            {
                AdminInfo adminInfo = DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);

                List<AdminInfo> adminInfoList = null;
                if (domainGroups != null && domainGroups.Count > 0)
                {
                    adminInfoList = DataAccessHelper.GetList<AdminInfo, Guid[]>(domainGroups.ToArray(), LinqQueries.CompiledQuery_GetAdminInfoByGroupID);
                }

                List<ClientGroup> groups = new List<ClientGroup>();
                if (adminInfo != null)
                {
                    // The user's own groups are added as they are, without a duplicate check; only
                    // groups coming from domain-group records are deduplicated below.
                    groups.AddRange(adminInfo.ManagedClientGroups);
                }

                if (adminInfoList != null && adminInfoList.Count > 0)
                {
                    foreach (AdminInfo currentAdmin in adminInfoList)
                    {
                        if (currentAdmin.IsEnabled)
                        {
                            foreach (ClientGroup currentGroup in currentAdmin.ManagedClientGroups)
                            {
                                // Duplicates are found by comparing group IDs, so a group managed
                                // both directly and through a domain group appears once. For
                                // example, own groups A, B plus group records managing B, C give
                                // A, B, C.
                                if (groups.FirstOrDefault(gp => gp.ID == currentGroup.ID) == null)
                                {
                                    groups.Add(currentGroup);
                                }
                            }
                        }
                    }
                }
                return groups;
            }
        }

        /// <summary>
        /// Get All Access Groups
        /// </summary>
        /// <param name="userID">Current UserID/GroupID</param>
        /// <param name="domainGroups">Administrator Domain Group IDs</param>
        /// <returns>List of Accessable Groups</returns>
        public List<Guid> GetAllAccessGroups(Guid userID, List<Guid> domainGroups)
        {
            // Unlike the two methods above, this one opens no ExecutionLog scope.
            AdminInfo adminInfo = DataAccessHelper.GetObject<AdminInfo, Guid>(userID, LinqQueries.CompiledQuery_GetAdminInfoById);

            List<AdminInfo> adminInfoList = null;
            if (domainGroups != null && domainGroups.Count > 0)
            {
                adminInfoList = DataAccessHelper.GetList<AdminInfo, Guid[]>(domainGroups.ToArray(), LinqQueries.CompiledQuery_GetAdminInfoByGroupID);
            }

            List<Guid> managedClientGroups = new List<Guid>();

            if (adminInfo != null)
            {
                // ConvertAll with the convert method maps each ClientGroup to a Guid, replacing
                // the empty list with the user's own group IDs.
                managedClientGroups = adminInfo.ManagedClientGroups.ConvertAll<Guid>(convert);
            }

            if (adminInfoList != null && adminInfoList.Count > 0)
            {
                foreach (AdminInfo currentAdmin in adminInfoList)
                {
                    if (currentAdmin.IsEnabled)
                    {
                        foreach (ClientGroup currentGroup in currentAdmin.ManagedClientGroups)
                        {
                            // Group IDs from domain-group records are converted to Guid and added
                            // only if not already present, so the list holds each managed group
                            // once.
                            Guid groupID = new Guid(currentGroup.ID);
                            if (!managedClientGroups.Contains(groupID))
                            {
                                managedClientGroups.Add(groupID);
                            }
                        }
                    }
                }
            }


            // Starts with the directly managed groups that still exist in the group table;
            // descendants are added in the loop below.
            List<Guid> toBeEnableGroup = new List<Guid>();
            IList<ClientGroupQueryResult> clientGroupInfo = DataAccessHelper.DoActionWithResult<IList<ClientGroupQueryResult>>(LinqQueries.Query_GetClientGroupInfo);
            // The groups are keyed by Level through GroupLevelComparer, so the loop below visits
            // them in the order that comparer gives.
            SortedList<int, ClientGroupQueryResult> groupWithLevel = new SortedList<int, ClientGroupQueryResult>(new GroupLevelComparer());
            foreach (ClientGroupQueryResult result in clientGroupInfo)
            {
                groupWithLevel.Add(result.Level, result);
                if (managedClientGroups.Contains(result.ID))
                {
                    toBeEnableGroup.Add(result.ID);
                }
            }
            // A group is added when its parent is already in the list at the moment it is visited,
            // so reaching grandchildren in this one pass relies on the comparer putting parents
            // before their children. For example, managing A with child B and grandchild C gives
            // A, then B, then C.
            for (int i = 0; i < groupWithLevel.Values.Count; i++)
            {
                Guid parentID = groupWithLevel.Values[i].PID;
                Guid currId = groupWithLevel.Values[i].ID;
                if (toBeEnableGroup.Contains(parentID) && !toBeEnableGroup.Contains(currId))
                {
                    toBeEnableGroup.Add(currId);
                }
            }
            return toBeEnableGroup;
        }

        public List<Guid> DisableInaccessibleGroup(List<Guid> allAccessGroups, IList<ClientGroupQueryResult> allGroups)
        {
            // A null allAccessGroups returns an empty list and leaves allGroups untouched.
            List<Guid> enableGroups = new List<Guid>();
            if (allAccessGroups != null)
            {
                enableGroups.AddRange(allAccessGroups);
                SortedList<int, ClientGroupQueryResult> groupWithLevel = new SortedList<int, ClientGroupQueryResult>(new GroupLevelComparer());
                foreach (ClientGroupQueryResult result in allGroups)
                {
                    groupWithLevel.Add(result.Level, result);
                }

                // Groups outside the access list are changed in place: the name and description
                // are masked and error details cleared, so the caller's allGroups list is altered.
                foreach (ClientGroupQueryResult result in allGroups)
                {
                    if (!enableGroups.Contains(result.ID))
                    {
                        result.ErrorMessage = string.Empty;
                        result.GroupName = "<Inaccessible>";
                        result.Description = "No permission to access this group.";
                        result.HasError = false;
                    }
                }

                // Walking backwards adds the parent of every enabled group, so the ancestors of an
                // accessible group stay in the tree, shown with the masked names set above.
                // Parents added during the walk are checked when their own entries are reached
                // later in it.
                for (int i = groupWithLevel.Values.Count - 1; i >= 0; i--)
                {
                    if (enableGroups.Contains(groupWithLevel.Values[i].ID))
                    {
                        if (!enableGroups.Contains(groupWithLevel.Values[i].PID))
                        {
                            enableGroups.Add(groupWithLevel.Values[i].PID);
                        }
                    }
                }
            }

            return enableGroups;
        }

        /// <summary>
        /// Get Client Group Info
        /// </summary>
        /// <param name="allAccessGroups">Accessible Client Group IDs</param>
        /// <returns>Client Group Root</returns>
        public ClientGroupInfo GetClientGroupInfo(List<Guid> allAccessGroups)
        {
            // The flag is set only when an access list is given; with a null list every group is
            // placed in the tree.
            bool isUnRPMUser = false;

            IList<ClientGroupQueryResult> allGroupList = DataAccessHelper.DoActionWithResult<IList<ClientGroupQueryResult>>(LinqQueries.Query_GetClientGroupInfo);

            List<Guid> groupAllowed = new List<Guid>();
            // DisableInaccessibleGroup both masks the entries in allGroupList and returns the
            // accessible IDs plus their ancestors.
            if (allAccessGroups != null)
            {
                groupAllowed = DisableInaccessibleGroup(allAccessGroups, allGroupList);
                isUnRPMUser = true;
            }

            ClientGroupInfo root = null;
            ClientGroupInfo parentGroup = null;
            int lastLevel = 0;
            List<ClientGroupInfo> allGroups = new List<ClientGroupInfo>();

            // Builds the tree from the flat list in its query order; each group's parent must
            // appear earlier in the list for the backward search to find it.
            for (int i = 0, iLength = allGroupList.Count; i < iLength; i++)
            {
                // Every row is wrapped, including those that are filtered out, so allGroups[i]
                // always matches allGroupList[i] and index j below refers to the same group in
                // both lists.
                allGroups.Add(new ClientGroupInfo(allGroupList[i]));
                if (!isUnRPMUser || groupAllowed.Contains(allGroupList[i].ID))
                {
                    // Any level of 1 or lower becomes the root; if several such rows appear, the
                    // last one is the root that is returned.
                    if (allGroupList[i].Level <= 1)
                    {
                        root = allGroups[i];
                        lastLevel = allGroupList[i].Level;
                    }
                    else
                    {
                        int curLevel = allGroupList[i].Level;
                        // The parent found for the previous row is reused while consecutive rows
                        // share the same PID, so a run of siblings needs only one backward search.
                        if (parentGroup == null || parentGroup.ID != allGroupList[i].PID)
                        {
                            // Searches backwards for the nearest earlier row one level up with the
                            // matching ID. For example, for rows Root(1), A(2), A1(3), B(2), row B
                            // at level 2 scans back to Root at level 1.
                            for (int j = i - 1; j >= 0; j--)
                            {
                                if (allGroupList[j].Level == curLevel - 1 && allGroupList[j].ID == allGroupList[i].PID)
                                {
                                    parentGroup = allGroups[j];
                                    break;
                                }
                            }
                        }

                        // The child list is created only when the first child is attached, so leaf
                        // groups keep a null ChildGroupInfo.
                        if (parentGroup.ChildGroupInfo == null)
                        {
                            parentGroup.ChildGroupInfo = new List<ClientGroupInfo>();
                        }

                        // A level-2 group named "Ungrouped Clients" (case-insensitive) with Order
                        // 1 is placed first among its siblings; all other children keep list
                        // order.
                        if (curLevel == 2 && allGroups[i].Order == 1 && string.Compare(allGroups[i].GroupName, "Ungrouped Clients", true) == 0)
                        {
                            parentGroup.ChildGroupInfo.Insert(0, allGroups[i]);
                        }
                        else
                        {
                            parentGroup.ChildGroupInfo.Add(allGroups[i]);
                        }
                    }
                }
            }

            return root;
        }

        public List<Guid> GetChildGroupByGroupID(Guid parentID, bool isContainsChilds)
        {
            // isContainsChilds is passed through to the query; rows with a null GroupID are
            // dropped below.
            IList<sc_GetChildGroupByGroupIDResult> childClientGroupIDResult = DataAccessHelper.DoActionWithResult<Guid, bool, IList<sc_GetChildGroupByGroupIDResult>>(parentID, isContainsChilds, LinqQueries.Query_GetChildGroupByGroupID);

            List<Guid> childClientGroupIDList = new List<Guid>();

            foreach (sc_GetChildGroupByGroupIDResult result in childClientGroupIDResult)
            {
                if (result.GroupID.HasValue)
                {
                    childClientGroupIDList.Add(result.GroupID.Value);
                }
            }

            return childClientGroupIDList;
        }

        public List<Guid> GetClientGroupIDList()
        {
            // Returns the ID of every group in the order the group query gives, with no access
            // filtering.
            IList<ClientGroupQueryResult> allGroupList = DataAccessHelper.DoActionWithResult<IList<ClientGroupQueryResult>>(LinqQueries.Query_GetClientGroupInfo);

            List<Guid> groupsIDList = new List<Guid>();

            foreach (ClientGroupQueryResult result in allGroupList)
            {
                groupsIDList.Add(result.ID);
            }

            return groupsIDList;
        }

        public ClientGroupInfo GetClientGroupInfoByOU(string ouFullPath)
        {
            // Null or empty paths return null without running the query.
            ClientGroupInfo group = null;
            if (!string.IsNullOrEmpty(ouFullPath))
            {
                group = DataAccessHelper.GetObject<ClientGroupInfo, string>(ouFullPath, LinqQueries.CompiledQuery_GetClientGroupInfoByOU);
            }

            return group;
        }

        public Guid CreateClientGroup(ClientGroupInfo clientGroupInfo)
        {
            using (new ExecutionLog(string.Format("Create client group: {0}", clientGroupInfo.GroupName), LogLevelType.Debug))
            {
                // No group may be created under Ungrouped Clients.
                if (clientGroupInfo.PID == LinqQueries.UngroupedClients)
                {
                    throw new Exception(GlobalStrings.GroupCannotCreate_Message);
                }
                // Reserved names are compared after trimming and lower-casing, so "  ALL CLIENTS "
                // is rejected as well.
                string groupNameToLower = clientGroupInfo.GroupName.Trim().ToLower();
                if (groupNameToLower == "All Clients".ToLower() ||  groupNameToLower == "Ungrouped Clients".ToLower())
                {
                    throw new Exception(GlobalStrings.GroupNameReserved_Message);
                }

                clientGroupInfo.ID = Guid.NewGuid();
                // The new group goes last among its siblings: a parent with three child groups
                // gives Order 4, and a null count gives Order 1.
                int? maxOrder = DataAccessHelper.GetCount<Guid>(clientGroupInfo.PID, LinqQueries.CompiledQuery_GetSameLevelGroupCountByPID);
                if (maxOrder != null)
                {
                    clientGroupInfo.Order = maxOrder.Value + 1;
                }
                else
                {
                    clientGroupInfo.Order = 1;
                }

                // An empty path means the parent no longer exists; a parent of "All Clients" is
                // reduced to empty so the log shows no prefix.
                string createGroupName = GetGroupFullPath(clientGroupInfo.PID);
                if (string.IsNullOrEmpty(createGroupName))
                {
                    throw new Exception(GlobalStrings.ParentGroupRemoved_Message);
                }
                else if (createGroupName == "All Clients")
                {
                    createGroupName = string.Empty;
                }

                // With Order 1 there are no siblings, so the duplicate-name query is run only when
                // siblings exist; it uses the name as given, not the trimmed form.
                if (clientGroupInfo.Order > 1)
                {
                    if (DataAccessHelper.GetCount<Guid, string>(clientGroupInfo.PID, clientGroupInfo.GroupName, LinqQueries.CompiledQuery_GetSameGroupNameCountByPID) > 0)
                        throw new Exception(string.Format(GlobalStrings.GroupNameExists_Message, clientGroupInfo.GroupName));
                }

                DataAccessHelper.Insert<ClientGroupInfo>(clientGroupInfo);

                // For a parent path "Sales" and name "East" the log reads "Create client group
                // [Sales\East]."; directly under All Clients it reads "[East]".
                this.LogAdminEvent(AdminEventCategoryEnum.GroupPolicy, AdminEventEnum.ClientGroupCreated, 
                    string.Concat("Create client group [", createGroupName.Length > 0 ? createGroupName + "\\" : string.Empty, clientGroupInfo.GroupName, "]."));

                return clientGroupInfo.ID;
            }
        }
        #endregion

    }
}
