/*
 * Maintenance operations for client groups, client logs, notification settings and alert
 * thresholds, each a thin wrapper that checks its input, calls DataAccessHelper with a LinqQueries
 * operation or a plain table update, and usually records an admin event afterwards. Group moves
 * first check that the groups still exist through GetGroupFullPath and reject moves that would
 * break the tree before the group row is changed. DatabaseCleanup starts one background thread per
 * log or statistics table; each thread deletes expired rows in batches. A static reader-writer
 * lock keeps a second cleanup call from starting while one is running. Threat thresholds and SMTP
 * passwords pass through a config file and encryption on their way in and out.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SC.Common;
using SC.Common.LINQ2Log4Net;
using SC.Server.DataAccess;
using SC.Server.Model;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Transactions;

namespace SC.Server.Business
{
    /// <summary>
    /// business facade
    /// </summary>
    public partial class BusinessFacade
    {
        private static readonly object _syncRootForAddSecurity = new object();

        /// <summary>
        /// Static, so it is shared by every BusinessFacade instance: only one DatabaseCleanup can
        /// run in the whole process at a time, whichever facade object starts it.
        /// </summary>
        private static readonly ReaderWriterLockSlim DatabaseCleanupLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Move clients to group
        /// </summary>
        /// <param name="clientList"></param>
        /// <param name="clientGroup"></param>
        public void MoveClientsToGroup(IList<ClientInfo> clientList, ClientGroupInfo clientGroup)
        {
            using (new ExecutionLog("Move clients to group"))
            {
                // The all-clients group cannot be a move target and is rejected before any lookup.
                if (clientGroup.ID == LinqQueries.AllClients)
                {
                    throw new Exception(GlobalStrings.AllClientsCannotMove_Message);
                }
                // An empty or null full path means the group no longer exists, so this lookup
                // doubles as an existence check and also supplies the text for the admin event.
                string parentGroupFullPath = this.GetGroupFullPath(clientGroup.ID);
                if (string.IsNullOrEmpty(parentGroupFullPath))
                {
                    throw new Exception(string.Format(GlobalStrings.GroupRemoved_Message, clientGroup.GroupName));
                }
                List<Guid> xids = new List<Guid>();
                StringBuilder hostnames = new StringBuilder();
                // Every client ID goes into the move list, but only the first ten host names are
                // kept for the log message. With 12 clients the text becomes "h1,...,h10" followed
                // by "...".
                int numberOfMovedClients = clientList.Count;
                for (int i = 0; i < numberOfMovedClients; i++)
                {
                    ClientInfo info = clientList[i];
                    xids.Add(info.x_ID);
                    if (i < 10)
                    {
                        hostnames.AppendFormat("{0},", info.HostName);
                    }
                }
                // remove last comma.
                if (hostnames.Length > 0)
                {
                    // Drops the trailing comma left by the "{0}," format; the guard keeps an empty
                    // list from making the length negative.
                    hostnames.Length--;
                    if (numberOfMovedClients > 10)
                    {
                        hostnames.Append("...");
                    }
                }
                // The whole ID list is serialized to XML and sent as one element, so all clients
                // move in a single data-layer call rather than one call per client.
                DataAccessHelper.DoAction<XElement, Guid>(
                    XElement.Parse(ParseObjectHelper.XMLSerializeObject<IList<Guid>>(xids)),
                    clientGroup.ID,
                    LinqQueries.Operation_MoveClientsToGroup);
                this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientOperation_Move,
                                   string.Format("Move {0} [{1}] to client group [{2}].",
                                                 numberOfMovedClients > 1 ? "clients" : "client", hostnames.ToString(), parentGroupFullPath));
            }
        }

        /// <summary>
        /// Move SCC Group to another SCC Group
        /// </summary>
        /// <param name="childClientGroup"></param>
        /// <param name="parentClientGroup"></param>
        public void MoveGroup(ClientGroupInfo childClientGroup, ClientGroupInfo parentClientGroup)
        {
            using (
                new
                    ExecutionLog(
                    string.Format("Move group [{0}] to group [{1}].", childClientGroup.GroupName,
                                  parentClientGroup.GroupName)))
            {
                // The two built-in groups are fixed in the tree and can never be moved.
                if (childClientGroup.ID == LinqQueries.AllClients || childClientGroup.ID == LinqQueries.UngroupedClients)
                {
                    throw new Exception(string.Format(GlobalStrings.DefaultGroupCannotOperation_Message, "move"));
                }
                // Uses the PID carried by the caller's object. A group that is already a direct
                // child of the target is reported as an error rather than treated as a no-op.
                if (childClientGroup.PID == parentClientGroup.ID)
                {
                    throw new Exception(string.Format(GlobalStrings.ChildGroupInParent_Message, childClientGroup.GroupName, parentClientGroup.GroupName));
                }
                // Both paths are read before any change, so a group deleted by another session is
                // reported by name instead of failing later in the update.
                string childGroupFullPath = this.GetGroupFullPath(childClientGroup.ID);
                if (string.IsNullOrEmpty(childGroupFullPath))
                {
                    throw new Exception(string.Format(GlobalStrings.GroupRemoved_Message, childClientGroup.GroupName));
                }
                string parentGroupFullPath = this.GetGroupFullPath(parentClientGroup.ID);
                if (string.IsNullOrEmpty(parentGroupFullPath))
                {
                    throw new Exception(string.Format(GlobalStrings.GroupRemoved_Message, parentClientGroup.GroupName));
                }

                // Looks under the target parent for a group whose name matches the child's name.
                ClientGroupInfo sameClientGroupInfo =
                    DataAccessHelper.GetObject<ClientGroupInfo, Guid, Guid>(parentClientGroup.ID,
                                                                            childClientGroup.ID,
                                                                            LinqQueries.
                                                                                CompiledQuery_GetSameGroupNameCountByPIDAndID);
                if (null != sameClientGroupInfo)
                {
                    // A match with a different ID is a real name clash. A match with the child's
                    // own ID means the child already sits under this parent in the database, so
                    // the method returns without updating or logging.
                    if (sameClientGroupInfo.ID != childClientGroup.ID)
                    {
                        throw new Exception(string.Format(GlobalStrings.SameGroupName_Message, childClientGroup.GroupName, parentGroupFullPath));
                    }
                    // ignore move if group is same with origin parent group.
                    return;
                }
                // Blocks a cycle: if the target parent is a descendant of the child, moving the
                // child under it would detach that subtree from the root.
                if (DataAccessHelper.DoActionWithResult<Guid, Guid, bool>(childClientGroup.ID, parentClientGroup.ID, LinqQueries.Function_IsChildGroup))
                {
                    throw new Exception(string.Format(GlobalStrings.ParentGroupInChild_Message, parentClientGroup.GroupName, childClientGroup.GroupName));
                }
                // The moved group is placed after its new siblings. With 3 groups already under
                // the parent, the new Order is 4; an empty parent gives a null count, which
                // becomes 0 and then Order 1.
                int? newOrder = (DataAccessHelper.GetCount(parentClientGroup.ID,
                                                          LinqQueries.
                                                              CompiledQuery_GetSameLevelGroupCountByPID) ?? 0) + 1;
                // The lambda sets the new PID and Order on the row with the child's ID; only these
                // two fields are changed.
                DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo() { ID = childClientGroup.ID, PID = Guid.Empty, Order = -1 }, group =>
                                                                                                             {
                                                                                                                 group.PID =
                                                                                                                     parentClientGroup.
                                                                                                                         ID;
                                                                                                                 group.Order =
                                                                                                                     newOrder.Value;
                                                                                                             });
                this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientGroupOperation_Move,
                                   string.Format("Move client group [{0}] to client group [{1}].", childGroupFullPath,
                                                 parentGroupFullPath));
            }
        }

        /// <summary>
        /// Read Existence about the specified Group
        /// </summary>
        /// <param name="groupID"></param>
        /// <param name="groupInfo"></param>
        /// <returns></returns>
        public bool GroupExists(Guid groupID, out ClientGroupInfo groupInfo)
        {
            Logger.Instance.Debug("Verify client group");
            groupInfo =
                DataAccessHelper.GetObject<ClientGroupInfo, Guid>(groupID,
                                                                  LinqQueries.
                                                                      CompiledQuery_GetClientGroupInfoByGroupID);
            // On false, groupInfo is null, so callers must test the return value before using it.
            return (null != groupInfo);
        }

        /// <summary>
        /// Read Existence about the specified Group
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public bool GroupExists(Guid groupID)
        {
            ClientGroupInfo groupInfo;
            return this.GroupExists(groupID, out groupInfo);
        }

        /// <summary>
        /// Get Group Full Path
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public string GetGroupFullPath(Guid groupID)
        {
            using (new ExecutionLog("Get client group full path"))
            {
                // Returns null or empty for a group that does not exist, which the move methods
                // rely on as their removed-group test.
                return DataAccessHelper.DoActionWithResult<Guid, string>(groupID, LinqQueries.Function_GetGroupFullPath);
            }
        }

        /// <summary>
        /// Get Data Base Size
        /// </summary>
        /// <returns></returns>
        public long GetDatabaseSize()
        {
            return DataAccessHelper.GetDatabaseSize();
        }

        private class GroupLevelComparer : IComparer<Int32>
        {
            #region IComparer<int> Members
            public int Compare(int x, int y)
            {
                if (x < y)
                {
                    return -1;
                }
                return 1;
            }

            #endregion
        }

        /// <summary>
        /// Get all client ids by the clientGroup recursively
        /// </summary>
        /// <param name="clientGroupID"></param>
        /// <returns></returns>
        public IList<GuidWrapper> GetClientIDsByClientGroup(Guid clientGroupID)
        {
            using (new ExecutionLog("Get clients by client group: " + clientGroupID))
            {
                return
                    DataAccessHelper.DoActionWithResult<Guid, IList<GuidWrapper>>(clientGroupID,
                                                                                  LinqQueries.
                                                                                      Query_GetClientIDsByClientGroup);
            }
        }

        /// <summary>
        /// These four last-seen members pass straight through to DataAccessHelper with no logging
        /// or checks.
        /// </summary>
        public IList<ClientLastSeen> GetClientLastSeen()
        {
            return DataAccessHelper.GetClientLastSeen();
        }

        public ClientLastSeen AddClientLastSeen(ClientLastSeen addClient)
        {
            return DataAccessHelper.AddClientLastSeen(addClient);
        }

        public ClientLastSeen UpdateClientLastSeen(ClientLastSeen updateClient)
        {
            return DataAccessHelper.UpdateClientLastSeen(updateClient);
        }

        public void DeleteClientLastSeen(Guid clientId)
        {
            DataAccessHelper.DeleteClientLastSeen(clientId);
        }

        /// <summary>
        /// Get all client by the clientGroup recursively
        /// </summary>
        /// <param name="clientGroupID"></param>
        /// <returns></returns>
        public IList<ClientInfo> GetClientInfosByClientGroup(Guid clientGroupID)
        {
            using (new ExecutionLog("Get clients by client group: " + clientGroupID))
            {
                return
                    DataAccessHelper.DoActionWithResult<Guid, IList<ClientInfo>>(clientGroupID, LinqQueries.Query_GetClientInfosByClientGroup);
            }
        }

        /// <summary>
        /// Returns early when a cleanup is already running. Otherwise it holds the write lock for
        /// the whole run and returns only after every table thread has stopped.
        /// logsAndReportsExpiredDays applies to the log, statistics and command tables.
        /// systemLogsExpiredDays applies only to the client system log table.
        /// </summary>
        public void DatabaseCleanup(int logsAndReportsExpiredDays, int systemLogsExpiredDays)
        {
            // IsWriteLockHeld is checked first because the lock's default policy makes a second
            // TryEnterWriteLock on the same thread throw LockRecursionException. The zero timeout
            // turns a busy lock into an immediate "in progress" return instead of a wait.
            if (DatabaseCleanupLock.IsWriteLockHeld || !DatabaseCleanupLock.TryEnterWriteLock(0))
            {
                Logger.Instance.Info("Database cleanup is currently in progress.");
                return;
            }

            try
            {
                // The batch size comes from the BatchDeleteSize app setting; Convert.ToInt32
                // returns 0 when the key is absent.
                int batchSize = Convert.ToInt32(ConfigurationManager.AppSettings["BatchDeleteSize"]);

                List<Thread> threads = new List<Thread>();

                Logger.Instance.Info("Creating threads");
                // Create 1 thread per table to clean logs and reports ("default")
                threads.Add(CreateTableDelete(batchSize, "TBL_AdminLog", "Time", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientGroupStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientPolicyStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientSecurityLog", "Time", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientSignatureStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientStatusStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_OverallSystemStatusStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ThreatStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_ExploitsStatistics", "SampleTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_CommandToClient", "SendTime", logsAndReportsExpiredDays));
                threads.Add(CreateTableDelete(batchSize, "TBL_Command", "SendTime", logsAndReportsExpiredDays));

                // Create another thread to clean the client system logs
                threads.Add(CreateTableDelete(batchSize, "TBL_ClientSystemLog", "Time", systemLogsExpiredDays));
                Logger.Instance.Info("All threads created successfully.");

                // A failure to start one thread is logged and the loop goes on to start the
                // others.
                foreach (Thread t in threads)
                {
                    try
                    {
                        Logger.Instance.Info("Starting thread: {0}", t.Name);
                        t.Start();
                    }
                    catch (Exception exc)
                    {
                        Logger.Instance.Error(exc, "Error Starting Threads: {0}", exc.ToString());
                    }
                }
                Logger.Instance.Info("All threads started.");

                // Wait until batch deletes are completed across all tables
                while (threads.Count > 0)
                {
                    // Polls every 300 ms. ThreadState is a flags value, so the Stopped bit is
                    // tested with a mask, and finished threads are removed until the list is
                    // empty.
                    Thread.Sleep(300);
                    // Remove threads that are finished batch deleting
                    threads.RemoveAll(a => (a.ThreadState & ThreadState.Stopped) != 0);
                }
            }
            finally
            {
                Logger.Instance.Info("Database cleanup lock released.");
                // Reached only after the lock was taken, because the early return happens before
                // the try block.
                DatabaseCleanupLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The thread is named after its table so the start log shows which table it cleans.
        /// IsBackground keeps an unfinished cleanup from holding the process open at shutdown.
        /// </summary>
        private Thread CreateTableDelete(int batchSize, string tableName, string dateField, int offset)
        {
            return new Thread(() => DeleteExpiredLogs(batchSize, tableName, dateField, offset))
            {
                IsBackground = true,
                Name = tableName
            };
        }

        /// <summary>
        /// Deletes rows whose dateField is older than the cutoff, one batch at a time, until a
        /// batch removes fewer rows than batchSize.
        /// </summary>
        private void DeleteExpiredLogs(int batchSize, string tableToCleanUp, string dateField, int offset)
        {
            // The cutoff is local midnight offset days before today. With offset 30, rows dated
            // before midnight 30 days ago are deleted.
            DateTime expiredTime = DateTime.Now.Date.AddDays(-offset);
            int countOfRecordToDelete = 0;

            // With batchSize 1000 and 2500 expired rows, the batches return 1000, 1000 and 500,
            // and the loop stops. With exactly 2000 rows, a third batch returns 0 and ends the
            // loop.
            do
            {
                countOfRecordToDelete = DataAccessHelper.BatchDelete(batchSize, tableToCleanUp, dateField, expiredTime);
            }
            while (countOfRecordToDelete == batchSize);
        }

        /// <summary>
        /// Clears both the security log and the system log tables, together with the admin event.
        /// </summary>
        public void DeleteAllClientLog()
        {
            using (new ExecutionLog("Clear all client logs"))
            {
                // Both deletes and the admin event share one transaction. If any step throws,
                // Complete is skipped and disposing the scope rolls all of them back.
                using (TransactionScope transactionScope = new TransactionScope())
                {
                    DataAccessHelper.DeleteAll<ClientSecurityLogInfo>();
                    DataAccessHelper.DeleteAll<ClientSystemLogInfo>();
                    this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientLog_Remove, "Clear all client logs.");
                    transactionScope.Complete();
                }
            }
        }

        /// <summary>
        /// A null array does nothing. An empty array also skips the data call and the admin event,
        /// because the work is guarded by the ID count.
        /// </summary>
        public void DeleteClientLog(ClientInfo[] clientInfoArray)
        {
            using (new ExecutionLog("Batch delete clients log"))
            {
                if (clientInfoArray != null)
                {
                    List<Guid> clientIDCollection = new List<Guid>();
                    StringBuilder hostNames = new StringBuilder();
                    int numberOfClients = clientInfoArray.Length;
                    for (int i = 0; i < clientInfoArray.Length; i++)
                    {
                        clientIDCollection.Add(clientInfoArray[i].x_ID);
                        if (i < 10)
                        {
                            hostNames.AppendFormat("{0},", clientInfoArray[i].HostName);
                        }
                    }

                    // The count check also ensures the host-name buffer is non-empty before its
                    // trailing comma is removed below.
                    if (clientIDCollection.Count > 0)
                    {

                        // All client IDs are sent as one XML element, so the logs of every listed
                        // client are cleared in one data-layer call.
                        DataAccessHelper.DoAction(
                            XElement.Parse(ParseObjectHelper.XMLSerializeObject(clientIDCollection)),
                            LinqQueries.Operation_DeleteClientLog);
                        // remove last comma.
                        hostNames.Length--;
                        // Only the first ten host names appear in the log message; "..." marks
                        // that more clients were included.
                        if (numberOfClients > 10)
                        {
                            hostNames.Append("...");
                        }
                        this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientLog_Remove, (numberOfClients > 1 ? "Clear clients" : "Clear client") + " [" + hostNames.ToString() + "] 's logs.");
                    }
                }
            }
        }

        /// <summary>
        /// Same transactional pattern as DeleteAllClientLog, but only the security log table is
        /// cleared.
        /// </summary>
        public void DeleteAllClientSecurityLog()
        {
            using (new ExecutionLog("Clear all client security logs."))
            {
                using (TransactionScope transactionScope = new TransactionScope())
                {
                    DataAccessHelper.DeleteAll<ClientSecurityLogInfo>();
                    this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientLog_Remove, "Clear all client security logs.");
                    transactionScope.Complete();
                }
            }
        }

        public void BatchDeleteClientSecurityLog(IList<long> logIDList)
        {
            using (new ExecutionLog("Batch delete client security log"))
            {
                // A null or empty list skips both the delete and the admin event.
                if (logIDList != null && logIDList.Count > 0)
                {
                    DataAccessHelper.DoAction(XElement.Parse(ParseObjectHelper.XMLSerializeObject(logIDList)), LinqQueries.Operation_BatchDeleteClientSecurityLog);
                    this.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientLog_Remove, "Remove client security logs.");
                }
            }
        }

        /// <summary>
        /// Holds the raw values of a remote-install scan result; CopyTo maps them onto the public
        /// RemoteInstallClientInfo property names.
        /// </summary>
        private sealed class RemoteInstallClientData
        {
            public string hostName;
            public string domain;
            public string ip;

            public string coreclientVersion;
            public string mbaeVersion;
            public string sccommVersion;

            public string serverAddress;
            public bool clientInstalled;
            public string installResult;
            public byte status;
            public DateTime detectionTime;

            internal void CopyTo(RemoteInstallClientInfo client)
            {
                client.HostName = hostName;
                client.Domain = domain;
                client.IPAddress = ip;

                // The field names differ from the targets: coreclientVersion becomes MbamVersion,
                // sccommVersion becomes ManagedClientVersion, and clientInstalled becomes
                // IsManagedClient.
                client.MbamVersion = coreclientVersion;
                client.MbaeVersion = mbaeVersion;
                client.ManagedClientVersion = sccommVersion;

                client.ServerAddress = serverAddress;
                client.IsManagedClient = clientInstalled;
                client.ExecutionResult = installResult;
                client.Status = status;
                client.LastDetectionTime = detectionTime;
            }
        }

        /// <summary>
        /// Reset MEE Server information
        /// </summary>
        public void ResetMEEServerInfo()
        {
            using (new ExecutionLog("Reset MEE server info."))
            {
                // Clears the Content of the fixed misc row. The "0" in the object is replaced by
                // the empty string that the lambda sets.
                DataAccessHelper.Update<MiscInfo>(new MiscInfo() { ID = new Guid("5E0E8047-5A7D-4F1B-A3A4-C797D6FA41CF"), Content = "0" }, misc => misc.Content = string.Empty);
            }
        }

        public void UpdateOtherDBMEEServerInfo(string connectionString, string server)
        {
            string updateSql = "UPDATE TBL_Misc SET Content={1} WHERE ID={0}";
            // Writes the server value into the same misc row ID as ResetMEEServerInfo, written in
            // lowercase. The update goes to the database named by connectionString, not the
            // default one. The ID and server are passed as the two arguments for the {0} and {1}
            // placeholders.
            DataAccessHelper.ExecuteNonQuery(connectionString, updateSql, "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf", server);
        }

        /// <summary>
        /// Reads the notification settings from their fixed misc row and returns them with the SMTP
        /// password decrypted. The result is null when no settings have been saved.
        /// </summary>
        public Notification GetNotificationInfo()
        {
            using (new ExecutionLog("Get notification setting info"))
            {
                Guid id = new Guid("7C850A14-CAEB-419E-9188-134B9DD5027A");
                Notification notification =
                    DataAccessHelper.GetObject<Notification, Guid>(id,
                                                                   LinqQueries.CompiledQuery_GetNotificationInfo);
                if (notification != null)
                {
                    string encryptedPassword = notification.EmailNotification.SmtpServer.Password;
                    if (!string.IsNullOrEmpty(encryptedPassword))
                    {
                        // Passwords are stored encrypted by SetNotificationInfo; an empty stored
                        // password is left as it is, not decrypted.
                        notification.EmailNotification.SmtpServer.Password = new AESEncryption().Decrypt(encryptedPassword);
                    }
                }
                return notification;
            }
        }

        public void SetNotificationInfo(Notification info)
        {
            using (new ExecutionLog("Set notification setting info"))
            {
                Guid id = new Guid("7C850A14-CAEB-419E-9188-134B9DD5027A");
                // Works on a clone so that encrypting the password does not change the caller's
                // object, which keeps its plain-text password.
                Notification notification = Notification.Clone(info);
                notification.EmailNotification.SmtpServer.Password = new AESEncryption().Encrypt(notification.EmailNotification.SmtpServer.Password);
                string content = ParseObjectHelper.XMLSerializeObject(notification);
                // Updates the row when settings already exist and inserts it with its object name
                // the first time. Both branches use the same ID that GetNotificationInfo reads.
                if (DataAccessHelper.GetObject<Notification, Guid>(id,
                                                                   LinqQueries.CompiledQuery_GetNotificationInfo) != null)
                {
                    DataAccessHelper.Update<MiscInfo>(new MiscInfo { ID = id, Content = string.Empty }, misc => misc.Content = content);
                }
                else
                {
                    DataAccessHelper.Insert<MiscInfo>(
                        new MiscInfo() { ID = id, ObjectName = "NotificationSetting", Content = content });
                }
                this.LogAdminEvent(AdminEventCategoryEnum.AdministrationSetting, AdminEventEnum.AdministrationSettings_Notification_Set,
                                   "Set notification setting info.");
            }
        }

        public bool IsExpressEdition()
        {
            using (new ExecutionLog("Getting database edition"))
            {
                return DataAccessHelper.IsExpressEdition();
            }             
        }

        /// <summary>
        /// Returns int.MinValue for anything that does not parse, so "15" gives 15 while "" or
        /// "abc" gives int.MinValue. That value marks a missing or invalid threshold.
        /// </summary>
        private static int GetSettingValue(string setting)
        {
            int value = int.MinValue;
            return int.TryParse(setting, out value) ? value : int.MinValue;
        }

        /// <summary>
        /// Only the three listed products read a setting; any other product, a config read error,
        /// or fewer than four values returns a ThreatDetectedThreshold with default field values.
        /// </summary>
        public ThreatDetectedThreshold GetThreatDetectedThreshold(AlertProducts product)
        {
            using (new ExecutionLog($"Getting threat detected threshold for \"{product.ToString().ToUpper()}\""))
            {
                ThreatDetectedThreshold threshold = new ThreatDetectedThreshold();

                switch (product)
                {
                    case AlertProducts.MBAM:
                    case AlertProducts.MBAE:
                    case AlertProducts.MBRW:
                        // The key embeds the enum name, for example
                        // "AlertMBAMThreatDetectedThreshold", and must match the key
                        // SetThreatDetectedThreshold writes.
                        var appSettingKey = $"Alert{product}ThreatDetectedThreshold";

                        string appSettings = null;

                        try
                        {
                            appSettings = ConfigurationManager.AppSettings[appSettingKey];
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("An error occured getting Threat Threshold values. {0}", ex);
                            break;
                        }

                        // A missing key becomes an empty array, so it is handled by the same
                        // length check as a malformed value.
                        var data = appSettings?.Split(',') ?? new string[0];

                        if (data.Length < 4)
                        {
                            Logger.Instance.Warn($"Email threshold values for \"{product.ToString().ToUpper()}\" cannot be set. Found {data.Length} value(s) when 4 are expected. Please check the key.");
                            break;
                        }

                        // Values are read by position. "5,60,10,20" gives MaxAlertPerTrunk 5,
                        // TrunkPeriod 60, MinAlertInterval 10 and MaxEventDisplayedPerAlert 20;
                        // values after the fourth are ignored.
                        threshold.MaxAlertPerTrunk = GetSettingValue(data[(int)PropertyIndexes.MaxAlertPerTrunk]);
                        threshold.TrunkPeriod = GetSettingValue(data[(int)PropertyIndexes.TrunkPeriod]);
                        threshold.MinAlertInterval = GetSettingValue(data[(int)PropertyIndexes.MinAlertInterval]);
                        threshold.MaxEventDisplayedPerAlert = GetSettingValue(data[(int)PropertyIndexes.MaxEventDisplayedPerAlert]);
                        break;
                }

                return threshold;
            }
        }

        /// <summary>
        /// Positions in the comma-separated threshold setting; they must follow the order in which
        /// SetThreatDetectedThreshold writes the values.
        /// </summary>
        private enum PropertyIndexes
        {
            MaxAlertPerTrunk,
            TrunkPeriod,
            MinAlertInterval,
            MaxEventDisplayedPerAlert
        }

        /// <summary>
        /// Stores the four thresholds as one comma-separated setting in the service's config file,
        /// in PropertyIndexes order, so GetThreatDetectedThreshold can parse them back.
        /// </summary>
        public void SetThreatDetectedThreshold(ThreatDetectedThreshold threshold, AlertProducts product)
        {
            using (new ExecutionLog($"Saving threat detected thresholds for \"{product}\""))
            {
                var appSettingKey = $"Alert{product}ThreatDetectedThreshold";

                switch (product)
                {
                    case AlertProducts.MBAM:
                    case AlertProducts.MBAE:
                    case AlertProducts.MBRW:
                        var appSettings = new StringBuilder();
                        appSettings.Append($"{threshold.MaxAlertPerTrunk},");
                        appSettings.Append($"{threshold.TrunkPeriod},");
                        appSettings.Append($"{threshold.MinAlertInterval},");
                        appSettings.Append($"{threshold.MaxEventDisplayedPerAlert}");
                        // The config file is located from the service path returned by
                        // Utility.GetServicePath and edited directly.
                        ServiceConfigFileHelper configHelper = new ServiceConfigFileHelper(Utility.GetServicePath("mbMgmtSvc"));
                        configHelper.SetAppSetting(appSettingKey, appSettings.ToString());
                        break;
                    default:
                        // Unlike the getter, which returns defaults, saving for any other product
                        // throws.
                        throw new ArgumentOutOfRangeException(nameof(product), "Value is not valid for product type");
                }
            }
        }
    }
}
