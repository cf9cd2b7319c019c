/*
 * Registers client machines by matching each one to a stored client record or inserting a new one.
 * It also reads clients by ID, MAC address or search filter, counts them, updates single fields
 * such as status, logon user, policy and product versions, and stores or clears per-client system
 * logs. Most methods wrap one DataAccessHelper or AdvancedQueries call in an ExecutionLog using
 * block. The search methods first run ValidateClientSearchCondition, which counts the filled-in
 * criteria and may clear the filter's IP/subnet pair, then pass both on. Registration runs under
 * the lockRegisterClient lock, and clearing system logs pairs the delete with an admin event
 * inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using SC.Common;
using SC.Server.DataAccess;
using SC.Server.Model;
using System.Text;
using SC.Common.LINQ2Log4Net;

namespace SC.Server.Business
{
    public partial class BusinessFacade
    {
        /// <summary>
        /// Looks the client up in three steps: by ID, then by MAC address, then (for domain or
        /// workgroup machines only) by host name plus domain. A single match is updated in place
        /// and returned with isNewClient false. No match, or several MAC or name matches, gives a
        /// new client with isNewClient true. That client is inserted only when isExceedClient is
        /// false, so an over-limit client is returned without a stored record. The lock makes the
        /// whole lookup-then-write sequence atomic for threads sharing lockRegisterClient, so two
        /// concurrent registrations of one machine cannot both find no record and both insert.
        /// </summary>
        public ClientInfo RegisterClient(ClientInfo clientInfo, bool isExceedClient, string ouFullPath, out bool isNewClient)
        {
            // FB151 - starting a lock so that this section won't run at the same time
            // from multiple threads
            lock (lockRegisterClient)
            {
                Logger.Instance.Debug("Beginning to register client");
                // Validation runs inside the lock but before any field is normalized or any query
                // is made, so invalid input is rejected without touching the database.
                ValidateClient(clientInfo);
                Logger.Instance.Debug("Client info is valid, checking MBAM and MBAE versions");
                // Empty version strings are turned into null so they are stored as null rather
                // than "". An empty ClientVersion also clears MbamVersion, even if MbamVersion was
                // filled in.
                if (string.IsNullOrEmpty(clientInfo.ClientVersion))
                {
                    clientInfo.ClientVersion = null;
                    clientInfo.MbamVersion = null;
                }

                if (string.IsNullOrEmpty(clientInfo.MbaeVersion))
                {
                    clientInfo.MbaeVersion = null;
                }

                if (string.IsNullOrEmpty(clientInfo.MbrwVersion))
                {
                    clientInfo.MbrwVersion = null;
                }
                
                // Every registering client is marked Online; the value is persisted by the Update
                // or Insert below, whichever branch is taken.
                clientInfo.x_Status = (byte)StatusEnum.Online;

                ClientInfo findClient = null;
                
                using (new ExecutionLog("Register client:" + clientInfo.HostName + ", db version:" + clientInfo.DatabaseVersion + ", " + "Logon user:" + clientInfo.CurrentLogonUser))
                {

                    // The ID lookup comes first; the MAC and name lookups below run only when no
                    // record has this ID.
                    IList<ClientInfo> _clientInfoLst = DataAccessHelper.GetList<ClientInfo, Guid>(clientInfo.x_ID, LinqQueries.CompiledQuery_GetClientInfoById);
                    if (_clientInfoLst != null && _clientInfoLst.Any())
                    {
                        // Duplicate IDs are logged as fatal but not rejected; registration
                        // continues with the first row returned.
                        if (_clientInfoLst.Count() > 1)
                        {
                            Logger.Instance.Fatal("Primary key violation in TBL_Client, a duplicate key " +
                                clientInfo.x_ID + " verify the table's primary key is properly set.");
                        }
                        // The diagnostic dump below is built only when debug logging is on, which
                        // avoids the string concatenation cost otherwise.
                        findClient = _clientInfoLst[0];
                        if (Logger.Instance.IsDebugEnabled)
                        {
                            Logger.Instance.Debug("Below is the information in the clientInfo object");
                            Logger.Instance.Debug("ID: " + clientInfo.x_ID);
                            Logger.Instance.Debug("\tName: " + clientInfo.HostName + "\n" +
                                                  "\tIP: " + clientInfo.IPAddress + "\n" +
                                                  "\tMac: " + clientInfo.MacAddress + "\n");

                            Logger.Instance.Debug("Below is the information in the findClient object");
                            Logger.Instance.Debug("ID: " + findClient.x_ID);
                            Logger.Instance.Debug("\tName: " + findClient.HostName + "\n" +
                                                  "\tIP: " + findClient.IPAddress + "\n" +
                                                  "\tMac: " + findClient.MacAddress + "\n");
                        }
                    }
                    else
                    {
                        _clientInfoLst = DataAccessHelper.GetList<ClientInfo, string>(clientInfo.MacAddress,
                            LinqQueries.CompiledQuery_GetClientInfoByMacAddress);

                        Logger.Instance.Debug("I am " + (clientInfo.IsDomainOrWorkgroup ? string.Empty : "NOT ") + "in a domain or workgroup");
                        // Exactly one MAC match is reused. Several matches leave findClient null,
                        // so a fresh record is inserted next to the duplicates, as the warning
                        // text says.
                        if (_clientInfoLst != null && _clientInfoLst.Count > 0)
                        {
                            Logger.Instance.Debug("There are " + _clientInfoLst.Count + " clients in the database with the MAC " +
                                "address " + clientInfo.MacAddress);
                            if (_clientInfoLst.Count == 1)
                            {
                                findClient = _clientInfoLst[0];
                            }
                            else if (_clientInfoLst.Count > 1)
                            {
                                StringBuilder message = new StringBuilder("Client registration warning: found duplicate mac address");
                                message.AppendLine();
                                foreach (ClientInfo info in _clientInfoLst)
                                {
                                    message.AppendLine(info.HostName + ", " + info.Domain + ", " + info.IPAddress + ", " + info.MacAddress + ", " + info.x_ID.ToString());
                                }
                                message.Append("The client registration info that causes the warning: " +
                                    "hostname:" + clientInfo.HostName + ", " +
                                    "domain:" + clientInfo.Domain + ", " +
                                    "mac:" + clientInfo.MacAddress + ". A new entry will be created.");

                                Logger.Instance.Warn(message.ToString());
                            }
                        }
                        else if (clientInfo.IsDomainOrWorkgroup)
                        {
                            Logger.Instance.Debug("There are no clients in the database with the mac address " +
                                clientInfo.MacAddress + ", let's check by name");
                            _clientInfoLst = null;
                            _clientInfoLst = DataAccessHelper.GetList<ClientInfo, string, string>(clientInfo.HostName, clientInfo.Domain,
                                LinqQueries.CompiledQuery_GetClientInfoByHostNameAndDomain);
                            if (_clientInfoLst != null)
                            {
                                // Same rule as for MAC: one host-name/domain match is reused, two
                                // or more are logged and a new record is created.
                                if (_clientInfoLst.Count == 1)
                                {
                                    findClient = _clientInfoLst[0];
                                }
                                else if (_clientInfoLst.Count > 1)
                                {
                                    StringBuilder message = new StringBuilder("Client registration warning: found duplicate hostname and domain combination");
                                    message.AppendLine();
                                    foreach (ClientInfo info in _clientInfoLst)
                                    {
                                        message.AppendLine(info.HostName + ", " + info.Domain + ", " + info.IPAddress + ", " + info.MacAddress + ", " + info.x_ID.ToString());
                                    }
                                    message.Append("The client registration info that causes the warning: " +
                                        "hostname:" + clientInfo.HostName + ", " +
                                        "domain:" + clientInfo.Domain + ", " +
                                        "mac:" + clientInfo.MacAddress + ". A new entry will be created.");

                                    Logger.Instance.Warn(message.ToString());
                                }
                            }
                        }
                    }

                    // Reached with findClient set by whichever lookup found exactly one row (or
                    // the first row for an ID match).
                    if (findClient != null)
                    {
                        Logger.Instance.Debug("Client exists, let's update!");
                        Logger.Instance.Debug("Below is the information in the clientInfo object");
                        Logger.Instance.Debug("ID: " + clientInfo.x_ID);
                        Logger.Instance.Debug("\tName: " + clientInfo.HostName + "\n" +
                                              "\tIP: " + clientInfo.IPAddress + "\n" +
                                              "\tMac: " + clientInfo.MacAddress + "\n");

                        Logger.Instance.Debug("Below is the information in the findClient object");
                        Logger.Instance.Debug("ID: " + findClient.x_ID);
                        Logger.Instance.Debug("\tName: " + findClient.HostName + "\n" +
                                              "\tIP: " + findClient.IPAddress + "\n" +
                                              "\tMac: " + findClient.MacAddress + "\n");

                        // Taking the stored ID means a client matched by MAC or name gets its
                        // incoming x_ID rewritten. For example, a reinstalled machine reporting a
                        // new GUID but a known MAC is saved under its old ID, and that ID is what
                        // the caller receives back.
                        clientInfo.x_ID = findClient.x_ID;
                        // Logon user and logon/offline times are owned by the server, so the
                        // stored values replace whatever the client sent.
                        clientInfo.x_LastLogonUser = findClient.x_LastLogonUser;
                        clientInfo.x_CurrentLogonTime = findClient.x_CurrentLogonTime;
                        clientInfo.x_LastLogonTime = findClient.x_LastLogonTime;
                        clientInfo.x_LastOfflineTime = findClient.x_LastOfflineTime;
                        // Incoming scan data wins only when present: an empty scan result or null
                        // scan time falls back to the stored value. For example, a client sending
                        // x_LastScanTime null keeps the last recorded scan time.
                        clientInfo.x_LastScanResult = (string.IsNullOrEmpty(clientInfo.x_LastScanResult) ?
                                                        findClient.x_LastScanResult : clientInfo.x_LastScanResult);
                        clientInfo.x_LastScanTime = (clientInfo.x_LastScanTime != null)
                                                        ? clientInfo.x_LastScanTime : findClient.x_LastScanTime;
                        // Policy fields are copied from the stored row unless that row's status is
                        // Scanning. In that case the policy values sent by the registering client
                        // are saved instead.
                        if (findClient.x_Status != (byte)StatusEnum.Scanning)
                        {
                            clientInfo.x_PolicyID = findClient.x_PolicyID;
                            clientInfo.x_PolicyName = findClient.x_PolicyName;
                            clientInfo.x_PolicyVersion = findClient.x_PolicyVersion;
                        }

                        // Group and DomainHostUUID always come from the stored row, so
                        // re-registration never moves an existing client to another group.
                        clientInfo.GroupID = findClient.GroupID;
                        clientInfo.DomainHostUUID = findClient.DomainHostUUID;
                        isNewClient = false;
                        DataAccessHelper.Update(clientInfo);
                    }
                    else
                    {
                        Logger.Instance.Debug("New client, let's add it!");
                        Logger.Instance.Debug("ID: " + clientInfo.x_ID);
                        Logger.Instance.Debug("Name: " + clientInfo.HostName + "IP: " + clientInfo.IPAddress + "Mac: " + clientInfo.MacAddress);

                        // A new client starts with no logon history regardless of what it sent.
                        clientInfo.x_CurrentLogonTime = null;
                        clientInfo.x_LastLogonTime = null;
                        clientInfo.x_LastOfflineTime = null;
                        clientInfo.x_LastLogonUser = null;
                        ClientGroupInfo tempGroup;
                        // Short-circuit order matters: tempGroup is read only after GroupExists
                        // returned true. A missing group ID, an unknown group, or a DOMAIN or OU
                        // group all place the client in the ungrouped bucket, so new clients land
                        // only in other group types.
                        if (clientInfo.GroupID == null || !GroupExists((Guid)clientInfo.GroupID, out tempGroup)
                            || tempGroup.ClientGroupType == "DOMAIN" || tempGroup.ClientGroupType == "OU")
                        {
                            clientInfo.GroupID = LinqQueries.UngroupedClients;  //Unassigned
                        }

                        isNewClient = true;

                        // When isExceedClient is true nothing is written, yet the caller still
                        // gets the prepared ClientInfo and isNewClient true.
                        if (!isExceedClient)
                        {
                            // A client that sent an empty GUID gets a freshly generated ID before
                            // insert; a client that sent its own ID is inserted under that ID.
                            if (clientInfo.x_ID == Guid.Empty)
                            {
                                Logger.Instance.Debug("Generating new ID");
                                clientInfo.x_ID = Guid.NewGuid();
                            }

                            Logger.Instance.Debug("Insert Client");
                            DataAccessHelper.Insert(clientInfo);
                        }
                    }

                    // Returned in both branches, so the caller sees the final ID, group and copied
                    // fields actually used.
                    return clientInfo;
                }
            }
        }

        /// <summary>
        /// Delegates the whole removal to AdvancedQueries.RemoveClient inside a logged scope.
        /// </summary>
        public void RemoveClient(Guid clientID)
        {
            using (new ExecutionLog("Remove client:" + clientID.ToString()))
            {
                AdvancedQueries.RemoveClient(clientID);
            }
        }

        public Dictionary<Guid, ClientInfo> GetClientStatus()
        {
            using (new ExecutionLog("Get Client Status."))
            {
                // The list is keyed by x_ID. ToDictionary throws ArgumentException if two rows
                // share an ID, the same duplicate case RegisterClient only logs.
                return DataAccessHelper.GetList<ClientInfo>(LinqQueries.CompiledQuery_GetAllClientInfo).ToDictionary(client => client.x_ID);
            }
        }

        public IList<Guid> GetHasCommandClient()
        {
            using (new ExecutionLog("Get Client Command."))
            {
                // Returns the client IDs produced by the no-completed-command query, with no
                // further filtering here.
                return DataAccessHelper.GetList<Guid>(LinqQueries.CompiledQuery_GetNoCompletedCommandClient);
            }
            
        }

        /// <summary>
        /// Verify the filter
        /// </summary>
        /// <param name="filter">filter object</param>
        private int ValidateClientSearchCondition(ClientSearchFilter filter)
        {
            // Counts how many search criteria are filled in; a null filter yields 0. The count is
            // passed with the filter to the AdvancedQueries search and count methods.
            int criteriaCount = 0;

            if (filter is object)
            {
                if (!String.IsNullOrEmpty(filter.HostName))
                    criteriaCount++;

                if (!String.IsNullOrEmpty(filter.Domain))
                    criteriaCount++;

                if (!String.IsNullOrEmpty(filter.IP))
                    criteriaCount++;

                if (!String.IsNullOrEmpty(filter.DatabaseVersion))
                    criteriaCount++;

                if (filter.ID.HasValue)
                    criteriaCount++;

                if (!String.IsNullOrEmpty(filter.MacAddress))
                    criteriaCount++;

                // The IP/subnet pair counts as two criteria only when both parts are non-empty.
                // Otherwise the pair is set to null on the caller's filter object, so a
                // half-filled pair is ignored by the later query instead of matching partially.
                if (filter.IPAndSubnetMask is object &&
                    !String.IsNullOrEmpty(filter.IPAndSubnetMask.IP) &&
                    !String.IsNullOrEmpty(filter.IPAndSubnetMask.SubnetMask))
                {
                    criteriaCount+=2; // two criterias: ip & subnet mask
                }
                else
                {
                    // To match SQL Server behavior
                    filter.IPAndSubnetMask = null;
                }

                if (filter.NoScanTime.HasValue)
                    criteriaCount++;

                if (filter.PolicyID.HasValue)
                    criteriaCount++;

                if (filter.IsNewPolicy.HasValue)
                    criteriaCount++;

                if (filter.Status.HasValue)
                    criteriaCount++;

                // Selecting the AllClients group adds no criterion. For example, HostName "pc1"
                // with GroupID AllClients gives a count of 1, while the same host with another
                // group gives 2.
                if (filter.GroupID.HasValue)
                {
                    if ((Guid)filter.GroupID != LinqQueries.AllClients)
                        criteriaCount++;
                }
            }

            return criteriaCount;
        }

        /// <summary>
        /// To get clientInfo list matching the filter condition
        /// </summary>
        /// <param name="filter">filter object</param>
        /// <param name="sortBy">specify the column name of sorting, if null, sort by host name</param>
        /// <param name="descend">sort by descending, if false, sort by ascending</param>
        /// <param name="indexPage">the start row index of paging</param>
        /// <param name="pageRows">the end row index of paging</param>
        public List<ClientInfo> GetClientList(ClientSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, bool isAllGroups)
        {
            // The count is computed before the query and the filter may be modified by this call,
            // so the query sees the normalized filter.
            int criteriaCount = ValidateClientSearchCondition(filter);
            using (new ExecutionLog("Get Client List.", LogLevelType.Debug))
            {
                return AdvancedQueries.GetClientListByCondition(filter, criteriaCount, sortBy, descend, indexPage, pageRows, isAllGroups);
            }
        }

        public ClientStatusStatisticInfo GetClientCount(ClientSearchFilter filter, bool isAllGroups)
        {
            // Same normalization as GetClientList, so a list and its count computed from the same
            // filter agree on criteria.
            int criteriaCount = ValidateClientSearchCondition(filter);
            using (new ExecutionLog("Get Client Count"))
            {
                ClientStatusStatisticInfo countInfo = AdvancedQueries.GetClientCountByCondition(filter, criteriaCount, isAllGroups);
                // The four status counts are written at Info level each time counts are requested.
                Logger.Instance.Info("Online:{0},Offline:{1},Scanning:{2},Unregistered:{3}", countInfo.OnlineClientCount, countInfo.OfflineClientCount, countInfo.ScanningClientCount, countInfo.UnRegisteredClientCount);
                return countInfo;
            }
        }

        public int GetMBAMClientCount()
        {
            Logger.Instance.Debug("Get MBAM Client Count");
            // Returns the count query result directly, with a Debug line instead of an
            // ExecutionLog scope.
            return DataAccessHelper.GetCount(LinqQueries.CompiledQuery_GetMBAMClientCount);
        }

        public int GetMBAEClientCount()
        {
            Logger.Instance.Debug("Get MBAE Client Count");
            // Same pattern as GetMBAMClientCount, using the MBAE count query.
            return DataAccessHelper.GetCount(LinqQueries.CompiledQuery_GetMBAEClientCount);
        }

        public int GetMBRWClientCount()
        {
            using (new ExecutionLog("Get MBRW Client Count", LogLevelType.Debug))
            {
                // Unlike the two count methods above, this one is wrapped in a Debug-level
                // ExecutionLog scope.
                return DataAccessHelper.GetCount(LinqQueries.CompiledQuery_GetMBRWClientCount);
            }
        }

        public ClientInfo GetClientByID(Guid clientID)
        {
            using (new ExecutionLog("Get Client By ID."))
            {
                // Uses the same compiled ID query as the registration lookup, but returns a single
                // object instead of a list.
                return DataAccessHelper.GetObject<ClientInfo, Guid>(clientID, LinqQueries.CompiledQuery_GetClientInfoById);
            }
        }

        public ClientInfo GetClientByMacAddress(String macAddress)
        {
            using (new ExecutionLog("Get Client By MAC Address."))
            {
                // Uses the MAC query from registration; the choice among several rows sharing the
                // MAC is left to GetObject.
                return DataAccessHelper.GetObject<ClientInfo, string>(macAddress,
                    LinqQueries.CompiledQuery_GetClientInfoByMacAddress);
            }
        }

        public void UpdateClientStatus(Guid clientID, StatusEnum status)
        {
            using (new ExecutionLog("Update client " + clientID + " status: " + status))
            {
                // The status is cast to byte because x_Status is stored as a byte, matching the
                // cast in RegisterClient.
                DataAccessHelper.DoAction<Guid, Byte>(clientID, (byte)status, LinqQueries.Operation_UpdateClientStatus);
            }
        }

        public void UpdateClientLogonUser(Guid clientID, String logonUser)
        {
            using (new ExecutionLog("Update client " + clientID + " logonUser: " + logonUser))
            {
                // Passes the logon user through unchanged; no "(null)" or empty-string mapping is
                // applied here.
                DataAccessHelper.DoAction<Guid, String>(clientID, logonUser, LinqQueries.Operation_UpdateClientLogonUser);
            }
        }

        public void UpdateClientPolicy(Guid clientID, Guid? policyID, string policyName, int? policyVersion)
        {
            using (new ExecutionLog(string.Format("Update client {0} policy: {1}, version: {2}", clientID, policyName, policyVersion)))
            {
                // Update receives a ClientInfo keyed by clientID whose policy fields are preset,
                // plus an action that assigns the real values. Only the four policy fields are
                // touched. x_NewPolicyID is always cleared to null, whatever policy is written.
                DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, x_PolicyID = Guid.NewGuid(), x_PolicyName = String.Empty, x_PolicyVersion = -1, x_NewPolicyID = Guid.Empty },
                    client =>
                    {
                        client.x_PolicyID = policyID;
                        client.x_PolicyName = policyName;
                        client.x_PolicyVersion = policyVersion;
                        client.x_NewPolicyID = null;
                    });
            }
        }

        public void UpdateClientDatabase(Guid clientID, String version, DateTime updateDate)
        {
            using (new ExecutionLog("Update client database version:" + clientID))
            {
                // Only DatabaseVersion and DatabaseDate are assigned; the version is stored as
                // given, including empty or null.
                DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, DatabaseVersion = null, DatabaseDate = null },
                    client =>
                    {
                        client.DatabaseVersion = version;
                        client.DatabaseDate = updateDate;
                    });
            }
        }

        public void UpdateClientVersion(Guid clientID, String version)
        {
            using (new ExecutionLog("Update client version:" + clientID))
            {
                // One version string sets both ClientVersion and MbamVersion. An empty string
                // becomes null, matching how RegisterClient normalizes empty versions; null passes
                // through as null.
                DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, ClientVersion = string.Empty, MbamVersion = string.Empty },
                    client =>
                    {
                        client.ClientVersion = version == string.Empty ? null : version;
                        client.MbamVersion = version == string.Empty ? null : version;
                    });
            }
        }

        public void UpdateMBAEVersion(Guid clientID, String version)
        {
            using (new ExecutionLog("Update mbae version:" + clientID))
            {
                // Same empty-to-null rule as UpdateClientVersion, applied only to MbaeVersion.
                DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, MbaeVersion = string.Empty },
                    client =>
                    {
                        client.MbaeVersion = version == string.Empty ? null : version;
                    });
            }
        }

        public void UpdateMBRWVersion(Guid clientID, String version)
        {
            using (new ExecutionLog("Update mbrw version:" + clientID))
            {
                // Same empty-to-null rule, applied only to MbrwVersion.
                DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, MbrwVersion = string.Empty },
                    client =>
                    {
                        client.MbrwVersion = version == string.Empty ? null : version;
                    });
            }
        }

        public void UpdateClientInfo(ClientInfo clientInfo, Action<ClientInfo> action)
        {
            using (new ExecutionLog("Update client info: " + clientInfo.x_ID))
            {
                // A general form of the single-field updates above: the caller supplies both the
                // keyed object and the action that changes it.
                DataAccessHelper.Update(clientInfo, action);
            }
        }

        #region client system log

        /// <summary>
        /// Throws a plain Exception when the log is null or its LogType is not a defined
        /// LogTypeEnum value; a numeric value outside the enum fails here.
        /// </summary>
        private void ValidateSystemLog(ClientSystemLogInfo clientSystemLogInfo)
        {
            if (clientSystemLogInfo == null)
            {
                throw new Exception(String.Format(GlobalStrings.ValidateEmpty_Message, "ClientSystemLogInfo object"));
            }
            if (!Enum.IsDefined(typeof(LogTypeEnum), clientSystemLogInfo.LogType))
            {
                throw new Exception(String.Format(GlobalStrings.VerifyFormat_Message, "LogType"));
            }
        }

        public void AddSystemLog(ClientSystemLogInfo clientSystemLogInfo)
        {
            // Validation runs before the ExecutionLog message is built, because formatting reads
            // ClientID and Time from the object.
            ValidateSystemLog(clientSystemLogInfo);
            using (new ExecutionLog(String.Format("Add system log: {0}, {1:yyyy-MM-dd HH:mm:ss}", clientSystemLogInfo.ClientID, clientSystemLogInfo.Time)))
            {
                // A logon user equal to "(null)" in any letter case is stored as an empty string.
                // A null LogonUser compares as unequal and is kept as null.
                if (String.Compare(clientSystemLogInfo.LogonUser, "(null)", true) == 0)
                {
                    clientSystemLogInfo.LogonUser = String.Empty;
                }
                DataAccessHelper.Insert<ClientSystemLogInfo>(clientSystemLogInfo);

            }

        }

        public void BatchAddSystemLog(Guid clientID, List<ClientSystemLogInfo> clientSystemLogList)
        {
            // A null or empty batch returns without logging or writing anything.
            if (clientSystemLogList == null || clientSystemLogList.Count == 0)
            {
                return;
            }
            int count = clientSystemLogList.Count;
            // The log message names the last entry's client and time as the label for the batch.
            using (new ExecutionLog(String.Format("Batch add system log: {0}, {1:yyyy-MM-dd HH:mm:ss}", clientSystemLogList[count - 1].ClientID, clientSystemLogList[count - 1].Time)))
            {
                // Entries are validated and inserted one by one in list order. An entry failing
                // validation, or belonging to a client other than clientID, throws after all
                // earlier entries have already been passed to Insert.
                for (int i = 0; i < count; i++)
                {
                    ValidateSystemLog(clientSystemLogList[i]);
                    // Every entry must carry the clientID argument; a mismatch is reported with
                    // the ClientNotExist message for the entry's own ClientID.
                    if (clientSystemLogList[i].ClientID != clientID)
                    {
                        throw new ArgumentException(String.Format(GlobalStrings.ClientNotExist_Message, clientSystemLogList[i].ClientID));
                    }
                    if (String.Compare(clientSystemLogList[i].LogonUser, "(null)", true) == 0)
                    {
                        clientSystemLogList[i].LogonUser = "";
                    }
                    DataAccessHelper.Insert<ClientSystemLogInfo>(clientSystemLogList[i]);
                }
            }
        }

        public void DeleteSystemLog(ClientInfo client)
        {
            using (new ExecutionLog(String.Format("Delete system log: {0}", client.HostName)))
            {
                // The delete and the admin event share one TransactionScope. If either throws,
                // Complete is skipped and disposing the scope rolls both back, so logs are never
                // cleared without the audit entry.
                using (TransactionScope scope = new TransactionScope())
                {
                    DataAccessHelper.Delete<ClientSystemLogInfo>(log => log.ClientID == client.x_ID);
                    LogAdminEvent(AdminEventCategoryEnum.SystemLog, AdminEventEnum.EventDB_CleanSystemLogs, String.Format("Clear client [{0}] system logs.", client.HostName));
                    scope.Complete();
                }
            }

        }

        /// <summary>
        /// Filtering and paging are left to AdvancedQueries; the client ID is passed separately
        /// from the filter.
        /// </summary>
        public List<ClientSystemLogInfo> GetSystemLogByClientID(Guid clientID, ClientSystemLogSearchFilter filter)
        {
            using (new ExecutionLog("Get system log:" + clientID))
            {
                return AdvancedQueries.GetClientSystemLogListByCondition(filter, clientID);
            }
        }
        
        #endregion

        #region client security log

        /// <summary>
        /// Checks the ThreatLevel and Action enums for every source. Other checks depend on Source:
        /// non-MBAE logs must have a defined ObjectTypeScanned, while MBAE logs skip that check.
        /// Over-long strings are cut to 253 characters plus "...", which is exactly the limit. For
        /// example, a 300-character ObjectScanned becomes 253 characters plus "...", 256 in all.
        /// Null strings are left untouched because of the ?. length checks.
        /// </summary>
        private void ValidateSecurityLog(ClientSecurityLogInfo clientSecurityLogInfo)
        {
            if (clientSecurityLogInfo == null)
            {
                throw new Exception(String.Format(GlobalStrings.ValidateEmpty_Message, "ClientSecurityLogInfo object"));
            }
            if (!Enum.IsDefined(typeof(ThreatLevelEnum), clientSecurityLogInfo.ThreatLevel))
            {
                throw new Exception(String.Format(GlobalStrings.VerifyFormat_Message, "ThreatLevel"));
            }
            if (clientSecurityLogInfo.Source != "MBAE")
            {
                if (!Enum.IsDefined(typeof(ObjectTypeEnum), clientSecurityLogInfo.ObjectTypeScanned))
                {
                    throw new Exception(String.Format(GlobalStrings.VerifyFormat_Message, "ObjectTypeScanned"));
                }
                if (clientSecurityLogInfo.ObjectScanned?.Length > 256)
                {
                    clientSecurityLogInfo.ObjectScanned = clientSecurityLogInfo.ObjectScanned.Substring(0, 253) + "...";
                }
            }
            else
            {
                if (clientSecurityLogInfo.ApplicationFullPath?.Length > 512)
                {
                    // MBAE path and description have a 512 limit: 509 characters plus "..." gives
                    // 512.
                    clientSecurityLogInfo.ApplicationFullPath = clientSecurityLogInfo.ApplicationFullPath.Substring(0, 509) + "...";
                }
                if (clientSecurityLogInfo.Description?.Length > 512)
                {
                    clientSecurityLogInfo.Description = clientSecurityLogInfo.Description.Substring(0, 509) + "...";
                }
                if (clientSecurityLogInfo.Payload?.Length > 256)
                {
                    // The truncated Payload is also written to ObjectScanned, since both fields
                    // hold the payload. ObjectScanned is overwritten only when Payload exceeds 256
                    // characters.
                    string temp = clientSecurityLogInfo.Payload.Substring(0, 253) + "...";
                    //There are two fields stores Payload
                    clientSecurityLogInfo.Payload = temp;
                    clientSecurityLogInfo.ObjectScanned = temp;
                }
                if (clientSecurityLogInfo.PayloadProc?.Length > 256)
                {
                    clientSecurityLogInfo.PayloadProc = clientSecurityLogInfo.PayloadProc.Substring(0, 253) + "...";
                }
            }
            // The Action check runs after any truncation, so an invalid Action still throws but
            // may leave the object's strings already shortened.
            if (!Enum.IsDefined(typeof(ActionEnum), clientSecurityLogInfo.Action))
            {
                throw new Exception(String.Format(GlobalStrings.VerifyFormat_Message, "Action"));
            }
        }
        #endregion
    }
}
