/*
 * Records security events reported by clients, keeps daily per-group counts of detections and
 * corrections, answers log queries, and queues commands for clients. Incoming logs are written to
 * the security log table, then counted under the shared lock `_syncRootForAddSecurity` inside a
 * `TransactionScope` so the read-then-insert-or-update of a statistics row happens as one unit.
 * Each log is then forwarded to syslog. Logs whose `Source` is "MBAE" are counted in exploit
 * statistics and all others in threat statistics. Commands are stored as one `CommandInfo` row
 * plus one `CommandToClientInfo` row per target client, together with an admin event, in a single
 * transaction.
 */
namespace SC.Server.Business
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Text;
    using System.Transactions;
    using System.Xml.Linq;
    using Newtonsoft.Json;
    using SC.Common;
    using SC.Common.LINQ2Log4Net;
    using SC.Common.Syslog;
    using SC.Server.DataAccess;
    using SC.Server.Model;

    /// <remarks>
    /// The Facade approach is to encapsulate all required application resources like DataAccess, Common, DataAccess.LinqQueries, Model, etc.
    /// And provides interface functions to other modules, such as GUIService, Webservice, etc.
    /// </remarks>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Forwards one security log to the syslog sink, in CEF form or as a JSON `SyslogWrapper`
        /// depending on the logger's configuration. The enabled check runs before the null check,
        /// so a null log sent while syslog is disabled returns without any error being logged.
        /// </summary>
        private void SubmitToSysLog(ClientSecurityLogInfo clientSecurityLogInfo)
        {
            if (SysLogger.Instance.Enabled == false)
            {
                return;
            }

            if (clientSecurityLogInfo == null)
            {
                Logger.Instance.Error("Recieved an empty clientSecurityLogInfo");
                return;
            }

            // The `ExecutionLog` wraps the serialize and send steps so both fall inside the logged
            // execution scope.
            using (new ExecutionLog(string.Format("Submitting a threat to sys log: {0}, {1:yyyy-MM-dd HH:mm:ss}", clientSecurityLogInfo.ClientID, clientSecurityLogInfo.Time)))
            {
                string logContent = string.Empty;
                if (SysLogger.Instance.UsesCef)
                {
                    logContent = CefSerializer.SerializeAndFormat(clientSecurityLogInfo);
                }
                else
                {
                    logContent = JsonConvert.SerializeObject(new SyslogWrapper<ClientSecurityLogInfo>(clientSecurityLogInfo));
                }

                // The serialized text is written at debug level before sending, so the exact
                // payload can be compared with what the syslog receiver got.
                Logger.Instance.Debug("Serialized syslog data object: {0}", logContent);

                SC.Common.Syslog.SysLogger.Instance.Log(logContent);
            }
        }
        
        #region Security Logs

        /// <summary>
        /// Validation runs first, but `client.HostName` is read before it, so a null client throws
        /// before any validation. The log row is inserted outside the lock and the transaction. A
        /// later failure while updating statistics is caught and logged, and it does not remove the
        /// already stored log row.
        /// </summary>
        public void AddSecurityLog(ClientSecurityLogInfo clientSecurityLogInfo, ClientInfo client)
        {
            Logger.Instance.Debug("Adding security log for {0}", client.HostName);
            ValidateSecurityLog(clientSecurityLogInfo);
            Logger.Instance.Debug("Security log validation passed");

            using (new ExecutionLog(string.Format("Add security log: {0}, {1:yyyy-MM-dd HH:mm:ss}", clientSecurityLogInfo.ClientID, clientSecurityLogInfo.Time)))
            {
                // The literal "(null)" is matched case-insensitively, so "(NULL)" is also stored
                // as an empty logon user.
                if (string.Compare(clientSecurityLogInfo.LogonUser, "(null)", true) == 0)
                {
                    clientSecurityLogInfo.LogonUser = string.Empty;
                }

                // Step 1: Add client security log
                DataAccessHelper.Insert<ClientSecurityLogInfo>(clientSecurityLogInfo);

                // Strips the time of day through a string round trip in the current culture, so a
                // log at 14:35 yields 00:00 of the same day. Every log from one day then maps to
                // the same statistics row.
                DateTime sampleTime = DateTime.Parse(clientSecurityLogInfo.Time.ToShortDateString());

                // The lock stops two calls in this process from both reading "no row" for the same
                // group and day and inserting two rows. The transaction makes the lookup and the
                // write commit or roll back together.
                lock (_syncRootForAddSecurity)
                {
                    try
                    {
                        using (TransactionScope tx = new TransactionScope())
                        {
                            // Only the exact, case-sensitive value "MBAE" goes to exploit
                            // statistics. Any other source, including null, is counted as a
                            // threat.
                            if (clientSecurityLogInfo.Source != "MBAE")
                            {
                                // Step 2.1: Add/Update client threat statistics
                                ThreatStatisticsInfo threat = DataAccessHelper.GetObject<ThreatStatisticsInfo, DateTime, Guid>(sampleTime, client.GroupID.Value, LinqQueries.CompiledQuery_GetThreatStatisticsInfoByGroupID);
                                if (threat == null)
                                {
                                    // The first log of the day for a group creates the row with
                                    // one detection and, if the log is already resolved, one
                                    // correction.
                                    DataAccessHelper.Insert<ThreatStatisticsInfo>(new ThreatStatisticsInfo { SampleTime = sampleTime, DetectionNumber = 1, CorrectionNumber = clientSecurityLogInfo.IsResolved ? 1 : 0, GroupID = client.GroupID });
                                }
                                else
                                {
                                    // An existing row is incremented: each log adds one detection,
                                    // and resolved logs also add one correction.
                                    DataAccessHelper.Update<ThreatStatisticsInfo>(threat, s =>
                                    {
                                        s.DetectionNumber++;
                                        if (clientSecurityLogInfo.IsResolved)
                                        {
                                            s.CorrectionNumber++;
                                        }
                                        return;
                                    });
                                }
                            }
                            else
                            {
                                // Step 2.2: Add/Update client exploits statistics
                                ExploitsStatisticsInfo exploit = DataAccessHelper.GetObject<ExploitsStatisticsInfo, DateTime, Guid>(sampleTime, client.GroupID.Value, LinqQueries.CompiledQuery_GetExploitStatisticsInfoByGroupID);
                                if (exploit == null)
                                {
                                    DataAccessHelper.Insert<ExploitsStatisticsInfo>(new ExploitsStatisticsInfo { SampleTime = sampleTime, DetectionNumber = 1, CorrectionNumber = clientSecurityLogInfo.IsResolved ? 1 : 0, GroupID = client.GroupID });
                                }
                                else
                                {
                                    DataAccessHelper.Update<ExploitsStatisticsInfo>(exploit, s =>
                                    {
                                        s.DetectionNumber++;
                                        if (clientSecurityLogInfo.IsResolved)
                                        {
                                            s.CorrectionNumber++;
                                        }
                                        return;
                                    });
                                }
                            }

                            // Without `Complete` the scope rolls back on dispose, so an exception
                            // in either branch leaves the statistics unchanged.
                            tx.Complete();
                        }
                    }
                    catch (Exception error)
                    {
                        // Errors are logged and not rethrown, so callers cannot tell that the
                        // statistics update failed.
                        Logger.Instance.Error(error, "There was a problem adding a security log: {0}", error);
                    }
                    finally
                    {
                        // In finally, so every log that reached the lock is sent to syslog whether
                        // or not its statistics were written. This runs while the lock is still
                        // held.
                        SubmitToSysLog(clientSecurityLogInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a batch in two phases. First, each log is validated, counted per day in memory,
        /// and stored and sent to syslog one at a time. Then the per-day totals are merged into the
        /// database in one transaction. A validation failure or a client mismatch throws out of the
        /// loop. Logs stored before that point stay stored, and the statistics for the whole batch
        /// are never written.
        /// </summary>
        public void BatchAddSecurityLog(ClientInfo client, List<ClientSecurityLogInfo> clientSecurityLogList)
        {
            if (clientSecurityLogList == null || clientSecurityLogList.Count == 0)
            {
                return;
            }

            // `count` is at least 1 here, so `count - 1` safely indexes the last log, which labels
            // the execution log.
            int count = clientSecurityLogList.Count;

            // Running totals keyed by day. For example, three non-MBAE logs on day A, one of them
            // resolved, plus one on day B give A as 3 detections and 1 correction and B as 1
            // detection and 0 corrections. `GroupID` is left unset on these entries and taken from
            // the client in the second phase.
            Dictionary<DateTime, ThreatStatisticsInfo> threatDict = new Dictionary<DateTime, ThreatStatisticsInfo>();
            Dictionary<DateTime, ExploitsStatisticsInfo> exploitDict = new Dictionary<DateTime, ExploitsStatisticsInfo>();

            using (new ExecutionLog(string.Format("Batch add security log: {0}, {1:yyyy-MM-dd HH:mm:ss}", clientSecurityLogList[count - 1].ClientID, clientSecurityLogList[count - 1].Time)))
            {
                for (int i = 0; i < count; i++)
                {
                    ValidateSecurityLog(clientSecurityLogList[i]);

                    // Every log in the batch must carry the id of the client passed in. The first
                    // mismatch aborts the rest of the batch with an `ArgumentException`.
                    if (clientSecurityLogList[i].ClientID != client.x_ID)
                    {
                        throw new ArgumentException(string.Format(GlobalStrings.ClientNotExist_Message, clientSecurityLogList[i].ClientID));
                    }

                    #region

                    // Same culture-dependent truncation to midnight as in `AddSecurityLog`, so
                    // logs from the same day share one dictionary key.
                    DateTime sampleTime = DateTime.Parse(clientSecurityLogList[i].Time.ToShortDateString());

                    if (string.Compare(clientSecurityLogList[i].LogonUser, "(null)", true) == 0)
                    {
                        clientSecurityLogList[i].LogonUser = string.Empty;
                    }


                    // Counting happens before the store step and outside its try. A log is
                    // therefore counted even if its insert fails, and also when it updates or
                    // matches an existing MBRW record.
                    if (clientSecurityLogList[i].Source != "MBAE")
                    {
                        if (!threatDict.ContainsKey(sampleTime))
                        {
                            threatDict.Add(sampleTime, new ThreatStatisticsInfo { SampleTime = sampleTime, DetectionNumber = 0, CorrectionNumber = 0 });
                        }

                        threatDict[sampleTime].DetectionNumber++;
                        if (clientSecurityLogList[i].IsResolved)
                        {
                            threatDict[sampleTime].CorrectionNumber++;
                        }
                    }
                    else
                    {
                        if (!exploitDict.ContainsKey(sampleTime))
                        {
                            exploitDict.Add(sampleTime, new ExploitsStatisticsInfo { SampleTime = sampleTime, DetectionNumber = 0, CorrectionNumber = 0 });
                        }

                        exploitDict[sampleTime].DetectionNumber++;
                        if (clientSecurityLogList[i].IsResolved)
                        {
                            exploitDict[sampleTime].CorrectionNumber++;
                        }
                    }

                    try
                    {
                        // MBRW logs are matched to an earlier record by `MBRWTraceID`. Only the
                        // first match is used. A match with any other event value is left
                        // untouched.
                        if (clientSecurityLogList[i].Source == "MBRW")
                        {
                            ClientSecurityLogInfo found = DataAccessHelper.GetClientSecurityLogInfo(p => p.MBRWTraceID == clientSecurityLogList[i].MBRWTraceID).FirstOrDefault();
                            if (found != null)
                            {
                                // The event is compared in lower case, so "DORQueued" and
                                // "NotStarted" also qualify for being overwritten by the newer
                                // log.
                                if (found.Event.ToLower() == "dorqueued" || found.Event.ToLower() == "notstarted")
                                {
                                    Logger.Instance.Info(string.Format("Located trace id: {0}, updating", clientSecurityLogList[i].MBRWTraceID));
                                    found.Action = clientSecurityLogList[i].Action;
                                    found.Application = clientSecurityLogList[i].Application;
                                    found.ApplicationFullPath = clientSecurityLogList[i].ApplicationFullPath;
                                    found.ClientID = clientSecurityLogList[i].ClientID;
                                    found.Data = clientSecurityLogList[i].Data;
                                    found.Description = clientSecurityLogList[i].Description;
                                    found.Domain = clientSecurityLogList[i].Domain;
                                    found.Event = clientSecurityLogList[i].Event;
                                    found.HostName = clientSecurityLogList[i].HostName;
                                    found.IPAddress = clientSecurityLogList[i].IPAddress;
                                    found.IsResolved = clientSecurityLogList[i].IsResolved;
                                    found.LogonUser = clientSecurityLogList[i].LogonUser;
                                    found.MacAddress = clientSecurityLogList[i].MacAddress;
                                    found.ObjectScanned = clientSecurityLogList[i].ObjectScanned;
                                    found.ObjectTypeScanned = clientSecurityLogList[i].ObjectTypeScanned;
                                    found.Operation = clientSecurityLogList[i].Operation;
                                    found.Payload = clientSecurityLogList[i].Payload;
                                    found.PayloadChecksum = clientSecurityLogList[i].PayloadChecksum;
                                    found.PayloadProc = clientSecurityLogList[i].PayloadProc;
                                    found.PayloadUrl = clientSecurityLogList[i].PayloadUrl;
                                    found.ThreatLevel = clientSecurityLogList[i].ThreatLevel;
                                    found.ThreatName = clientSecurityLogList[i].ThreatName;
                                    found.Time = clientSecurityLogList[i].Time;

                                    // All copied fields, including `Time` and `ClientID`, replace
                                    // the stored values, so the existing row now shows the newer
                                    // report instead of a second row being added.
                                    DataAccessHelper.Update<ClientSecurityLogInfo>(found);
                                }

                                // Skips the insert for any matched trace id, whether or not it was
                                // updated. Because `continue` leaves a try block, the finally
                                // still runs and the log is still sent to syslog.
                                continue;
                            }
                        }
                        
                        // Reached for non-MBRW logs and for MBRW logs whose trace id has no stored
                        // match.
                        DataAccessHelper.Insert<ClientSecurityLogInfo>(clientSecurityLogList[i]);
                    }
                    catch (Exception error)
                    {
                        // One failing log is logged and skipped, and the loop moves on to the next
                        // log in the batch.
                        Logger.Instance.Error(error, "There was a problem adding a security log: {0}", error);
                    }
                    finally
                    {
                        SubmitToSysLog(clientSecurityLogList[i]);
                    }

                    #endregion
                }


                // The second phase takes the same lock as `AddSecurityLog`, so single and batch
                // additions cannot interleave their read-then-write on the same statistics rows.
                lock (_syncRootForAddSecurity)
                {
                    try
                    {
                        using (TransactionScope tx = new TransactionScope())
                        {
                            // Step 2.1
                            foreach (ThreatStatisticsInfo threat in threatDict.Values)
                            {
                                // Rows are looked up by the batch's day and the client's group. A
                                // missing group throws here, which is caught below and rolls back
                                // all statistics for the batch.
                                ThreatStatisticsInfo currentThreat = DataAccessHelper.GetObject<ThreatStatisticsInfo, DateTime, Guid>(threat.SampleTime, client.GroupID.Value, LinqQueries.CompiledQuery_GetThreatStatisticsInfoByGroupID);
                                if (currentThreat == null)
                                {
                                    // The new row copies the batch totals for that day and takes
                                    // its group from the client.
                                    DataAccessHelper.Insert<ThreatStatisticsInfo>(new ThreatStatisticsInfo { SampleTime = threat.SampleTime, DetectionNumber = threat.DetectionNumber, CorrectionNumber = threat.CorrectionNumber, GroupID = client.GroupID });
                                }
                                else
                                {
                                    // Existing counts grow by the batch totals. For example, a
                                    // stored row with 5 detections plus a batch total of 2 becomes
                                    // 7.
                                    DataAccessHelper.Update<ThreatStatisticsInfo>(currentThreat, s =>
                                    {
                                        s.DetectionNumber += threat.DetectionNumber;
                                        s.CorrectionNumber += threat.CorrectionNumber;
                                        return;
                                    });
                                }
                            }

                            // Step 2.2
                            foreach (ExploitsStatisticsInfo exploit in exploitDict.Values)
                            {
                                ExploitsStatisticsInfo currentExploit = DataAccessHelper.GetObject<ExploitsStatisticsInfo, DateTime, Guid>(exploit.SampleTime, client.GroupID.Value, LinqQueries.CompiledQuery_GetExploitStatisticsInfoByGroupID);
                                if (currentExploit == null)
                                {
                                    DataAccessHelper.Insert<ExploitsStatisticsInfo>(new ExploitsStatisticsInfo { SampleTime = exploit.SampleTime, DetectionNumber = exploit.DetectionNumber, CorrectionNumber = exploit.CorrectionNumber, GroupID = client.GroupID });
                                }
                                else
                                {
                                    DataAccessHelper.Update<ExploitsStatisticsInfo>(currentExploit, s =>
                                    {
                                        s.DetectionNumber += exploit.DetectionNumber;
                                        s.CorrectionNumber += exploit.CorrectionNumber;
                                        return;
                                    });
                                }
                            }

                            // Threat and exploit merges share this one scope, so a failure in
                            // either rolls back both.
                            tx.Complete();
                        }
                    }
                    catch (Exception error)
                    {
                        // Failures are logged and swallowed. The individual logs stored in the
                        // first phase remain without matching statistics.
                        Logger.Instance.Error(error, "There was a problem adding a batch of security logs: {0}", error);
                    }
                }
            }
        }

        /// <summary>
        /// Add empty threat stat item with 0 for the DetectionNumber and CorrectionNumber field for each AC group to provide complete stats on an AC
        /// by GroupID calc this function needs to run once per day at no specific time 
        /// </summary>
        public void CreateEmptyThreatStatistics()
        {
            // Seeds today's threat statistics with zero counts for every client group, so daily
            // charts have a row per group even with no detections. Seeding happens only if no
            // threat row for today exists for any group. If even one group has already logged a
            // threat today, no other group gets a zero row from this call.
            using (new ExecutionLog("Add empty threat statistics."))
            {
                // Midnight of today in local time, the same truncation the add methods use, so
                // these rows match the keys they later look up.
                DateTime now = DateTime.Parse(DateTime.Now.ToShortDateString());
                List<ThreatStatisticsInfo> threatList = DataAccessHelper.GetList<ThreatStatisticsInfo, DateTime>(now, LinqQueries.CompiledQuery_GetThreatStatisticsInfoByDate);

                if (threatList == null || threatList.Count == 0)
                {
                    List<Guid> groupIDList = GetClientGroupIDList();
                    List<ThreatStatisticsInfo> threats = new List<ThreatStatisticsInfo>();
                    foreach (Guid g in groupIDList)
                    {
                        threats.Add(new ThreatStatisticsInfo { SampleTime = now, DetectionNumber = 0, CorrectionNumber = 0, GroupID = g });
                    }

                    // All zero rows go in one batch call instead of one insert per group.
                    DataAccessHelper.InsertBatch<ThreatStatisticsInfo>(threats);
                }
            }
        }


        /// <summary>
        /// Add empty exploit stat item with 0 for the DetectionNumber and CorrectionNumber field for each AC to provide complete stats on an AC by GroupID calc this function needs to run once per day at no specific time 
        /// </summary>
        public void CreateEmptyExploitsStatistics()
        {
            // Same check and seeding as `CreateEmptyThreatStatistics`, but for exploit statistics.
            // Rows are inserted one at a time without a transaction, so a failure partway leaves
            // only some groups seeded.
            using (new ExecutionLog("Add empty exploits statistics."))
            {
                DateTime now = DateTime.Parse(DateTime.Now.ToShortDateString());
                List<ExploitsStatisticsInfo> exploitList = DataAccessHelper.GetList<ExploitsStatisticsInfo, DateTime>(now, LinqQueries.CompiledQuery_GetExploitsStatisticsInfoByDate);

                // Seeding is skipped as soon as any exploit row exists for today, regardless of
                // group.
                if (exploitList == null || exploitList.Count == 0)
                {
                    List<Guid> groupIDList = GetClientGroupIDList();
                    foreach (Guid g in groupIDList)
                    {
                        DataAccessHelper.Insert<ExploitsStatisticsInfo>(new ExploitsStatisticsInfo { SampleTime = now, DetectionNumber = 0, CorrectionNumber = 0, GroupID = g });
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all security logs of the client and records an admin event in one transaction,
        /// so the deletion and its audit entry commit together or not at all. Threat and exploit
        /// statistics are not reduced.
        /// </summary>
        public void DeleteSecurityLog(ClientInfo client)
        {
            using (new ExecutionLog(string.Format("Delete security log: {0}", client.HostName)))
            {
                using (TransactionScope scope = new TransactionScope())
                {
                    DataAccessHelper.DoAction<Guid>(client.x_ID, LinqQueries.Operation_DeleteClientSecurityLog);

                    LogAdminEvent(AdminEventCategoryEnum.Command, AdminEventEnum.Client_ClearSecurityLog, string.Format("Clear client [{0}] security logs.", client.HostName));
                    scope.Complete();
                }

            }
        }

        /// <summary>
        /// A null filter is rejected with `ArgumentNullException`. Without a `GroupID` the
        /// client-scoped query is used, and `sortBy`, `descend`, `indexPage`, `pageRows` and
        /// `isAllGroups` are not passed to it.
        /// </summary>
        public List<ClientSecurityLogInfo> GetSecurityLogListByCondition(ClientSecurityLogSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, string licenseType, bool isAllGroups)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter", GlobalStrings.FilterEmpty_Message);
            }

            using (new ExecutionLog("Get security log by condition"))
            {
                // Filter by client
                if (filter.GroupID == null)
                {
                    return AdvancedQueries.GetClientSecurityLogListByCondition(filter, licenseType);
                }

                // Filter by group
                return AdvancedQueries.GetSecurityLogListByCondition(filter, sortBy, descend, indexPage, pageRows, licenseType, isAllGroups);
            }
        }

        /// <summary>
        /// Returns -1 when the filter has no `GroupID`, so callers must treat -1 as "not counted"
        /// rather than as a count.
        /// </summary>
        public int GetSecurityLogCountByCondition(ClientSecurityLogSearchFilter filter, string ebableType, bool isAllGroups)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter", GlobalStrings.FilterEmpty_Message);
            }

            using (new ExecutionLog("Get security log count by condition."))
            {
                // Filter by client
                if (filter.GroupID == null)
                {
                    return -1;
                }

                // Filter by group
                return AdvancedQueries.GetSecurityLogCountByCondition(filter, ebableType, isAllGroups);
            }
        }

        #endregion

        #region Command

        /// <summary>
        /// Queues one command for the eligible clients and returns whether anything was queued. A
        /// client is eligible if its id is not already in the list and the count query for this
        /// command type and client returns zero. Duplicate entries in `clientInfoArray` are
        /// therefore queued only once. When no client is eligible, nothing is written and false is
        /// returned.
        /// </summary>
        public bool SendCommand(CommandTypeEnum commandType, bool isRemoveThreats, string clientGroupFullPath, ClientInfo[] clientInfoArray, out List<Guid> validClientIDList)
        {
            using (new ExecutionLog("Send command."))
            {
                int clientsCount = clientInfoArray.Length;
                StringBuilder sbIndexesToSend = new StringBuilder();

                // The out list is built before any writes. On a false return it is empty.
                validClientIDList = new List<Guid>();
                for (int i = 0; i < clientsCount; i++)
                {
                    if (!validClientIDList.Contains(clientInfoArray[i].x_ID)
                        && DataAccessHelper.GetCount<CommandTypeEnum, Guid>(commandType, clientInfoArray[i].x_ID, LinqQueries.CompiledQuery_GetCommandInfoCountByCommandTypeAndClientId) == 0)
                    {
                        // Indexes into `clientInfoArray` are collected as comma-separated text.
                        // For example, eligible indexes 0 and 2 give "0,2,".
                        sbIndexesToSend.Append(i);
                        sbIndexesToSend.Append(",");
                        validClientIDList.Add(clientInfoArray[i].x_ID);
                    }
                }

                if (sbIndexesToSend.Length > 0)
                {
                    // Removes the trailing comma, so "0,2," becomes "0,2". This split parses to
                    // {0, 2}, used later to pick the clients.
                    sbIndexesToSend.Length--;

                    int[] clientsToSend = Array.ConvertAll(sbIndexesToSend.ToString().Split(new char[] { ',' }), new Converter<string, int>(int.Parse));

                    // The command, its admin event and its per-client rows commit together, so a
                    // failure leaves no partial command behind.
                    using (TransactionScope scope = new TransactionScope())
                    {
                        CommandInfo commandInfo = new CommandInfo();
                        commandInfo.CommandType = (byte)commandType;
                        commandInfo.SendTime = DateTime.Now;
                        commandInfo.isFinished = false;

                        // Settings for command FullScan
                        if (commandType == CommandTypeEnum.FullScan && isRemoveThreats == true)
                        {
                            commandInfo.Content = new XElement("ScanParam", "Remove Threats");
                        }

                        // Inserted before the per-client rows are built, because each of them
                        // takes its `CommandID` from this row.
                        DataAccessHelper.Insert<CommandInfo>(commandInfo);

                        List<CommandToClientInfo> commandToClientArray = new List<CommandToClientInfo>();

                        int numberToSend = clientsToSend.Length;
                        StringBuilder sbHostNames = new StringBuilder();
                        string originalCommand = "unknown";
                        AdminEventEnum eventId = AdminEventEnum.Command_SendCommand;

                        for (int j = 0; j < numberToSend; j++)
                        {
                            CommandToClientInfo ctci = new CommandToClientInfo();

                            ctci.CommandID = commandInfo.ID;
                            ctci.ClientID = clientInfoArray[clientsToSend[j]].x_ID;

                            ctci.HostName = clientInfoArray[clientsToSend[j]].HostName;
                            ctci.Domain = clientInfoArray[clientsToSend[j]].Domain;
                            ctci.MacAddress = clientInfoArray[clientsToSend[j]].MacAddress;
                            ctci.IPAddress = clientInfoArray[clientsToSend[j]].IPAddress;

                            // Every target starts as `NotSent` with no finish time or error. Its
                            // send time is set when the row is created.
                            ctci.Status = (byte)ClientCommandStatus.NotSent;
                            ctci.SendTime = DateTime.Now;
                            ctci.FinishTime = null;
                            ctci.ErrorCode = null;
                            ctci.ErrorMessage = null;

                            // Only the first ten host names go into the audit text. With twelve
                            // targets the message lists ten names followed by "...".
                            if (j < 10)
                            {
                                sbHostNames.AppendFormat("{0},", ctci.HostName);
                            }

                            commandToClientArray.Add(ctci);
                        }

                        // Picks the audit wording and event id. Group sends use the group
                        // variants, except flash scan, which falls back to `Command_SendCommand`.
                        // Other command types keep "unknown" and the generic event.
                        switch (commandType)
                        {
                            case CommandTypeEnum.PartialScan:
                                originalCommand = "quick scan";
                                eventId = clientGroupFullPath == null ? AdminEventEnum.QuickScan_SendCommand : AdminEventEnum.GroupQuickScan_SendCommand;
                                break;
                            case CommandTypeEnum.FullScan:
                                originalCommand = "full scan";
                                eventId = clientGroupFullPath == null ? AdminEventEnum.FullScan_SendCommand : AdminEventEnum.GroupFullScan_SendCommand;
                                break;
                            case CommandTypeEnum.UpdateDatabase:
                                originalCommand = "update database";
                                eventId = clientGroupFullPath == null ? AdminEventEnum.Update_SendCommand : AdminEventEnum.GroupUpdate_SendCommand;
                                break;
                            case CommandTypeEnum.FlashScan:
                                originalCommand = "flash scan";
                                eventId = clientGroupFullPath == null ? AdminEventEnum.Client_SendFlashScan : AdminEventEnum.Command_SendCommand;
                                break;
                            default:
                                break;
                        }

                        // Drops the trailing comma from the host list and adds "..." only when
                        // more than ten clients were targeted.
                        if (sbHostNames.Length > 0)
                        {
                            sbHostNames.Length--;
                            if (numberToSend > 10)
                            {
                                sbHostNames.Append("...");
                            }
                        }

                        // A send to a group names the group path in the audit message instead of
                        // host names.
                        if (clientGroupFullPath == null)
                        {
                            LogAdminEvent(AdminEventCategoryEnum.Command, eventId, string.Format("Send {0} command to {1} [{2}].", originalCommand, (numberToSend > 1 ? "clients" : "client"), sbHostNames.ToString()));
                        }
                        else
                        {
                            LogAdminEvent(AdminEventCategoryEnum.Command, eventId, string.Format("Send {0} command to client group [{1}].", originalCommand, clientGroupFullPath));
                        }
                        DataAccessHelper.InsertBatch<CommandToClientInfo>(commandToClientArray);

                        scope.Complete();
                    }

                    // Returns true only after the transaction has been completed.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queues a restore command for every given client without the duplicate or
        /// existing-command checks that `SendCommand` does. The content and the per-client rows are
        /// written with the admin event in one transaction. An empty `threatPathArray` makes the
        /// audit message throw, and then nothing is committed.
        /// </summary>
        public void SendRestoreCommand(List<ClientInfo> clientInfoArray, List<string> threatPathArray)
        {
            using (new ExecutionLog("Send command. (Obsolete)"))
            {
                using (TransactionScope scope = new TransactionScope())
                {
                    CommandInfo commandInfo = new CommandInfo();
                    commandInfo.CommandType = (byte)CommandTypeEnum.ObsoleteRestoreThreatsFromQuarantine;
                    commandInfo.SendTime = DateTime.Now;
                    commandInfo.isFinished = false;
                    XElement xe = new XElement("ThreatPaths");

                    int threatPathCount = threatPathArray.Count;
                    for (int i = 0; i < threatPathCount; i++)
                    {
                        // Each entry is expected as "product|path". An entry without '|' makes the
                        // index [1] below throw, which rolls back the whole command.
                        string[] productAndThreatPath = threatPathArray[i].Split(new char[] { '|' });
                        AlertProducts product;

                        // `Enum.TryParse` accepts an enum member name or a numeric string.
                        // Anything else is logged and replaced by `AP_None`, so the path is still
                        // sent.
                        if (!Enum.TryParse<AlertProducts>(productAndThreatPath[0], out product))
                        {
                            Logger.Instance.Warn(string.Format("Unrecognized product code {0}", productAndThreatPath[0]));
                            product = AlertProducts.AP_None;
                        }

                        // Each path becomes text of the form "productNumber,path", where the
                        // product is written as its integer value.
                        XElement xePath = new XElement("Path", string.Format("{0},{1}", (int)product, productAndThreatPath[1]));

                        xe.Add(xePath);
                    }
                    commandInfo.Content = xe;

                    DataAccessHelper.Insert<CommandInfo>(commandInfo);

                    List<CommandToClientInfo> commandToClientArray = new List<CommandToClientInfo>();

                    int numberToSend = clientInfoArray.Count;
                    StringBuilder sbHostNames = new StringBuilder();

                    for (int j = 0; j < numberToSend; j++)
                    {
                        CommandToClientInfo ctci = new CommandToClientInfo();

                        ctci.CommandID = commandInfo.ID;
                        ctci.ClientID = clientInfoArray[j].x_ID;

                        ctci.HostName = clientInfoArray[j].HostName;
                        ctci.Domain = clientInfoArray[j].Domain;
                        ctci.MacAddress = clientInfoArray[j].MacAddress;
                        ctci.IPAddress = clientInfoArray[j].IPAddress;

                        ctci.Status = (byte)ClientCommandStatus.NotSent;
                        ctci.SendTime = DateTime.Now;
                        ctci.FinishTime = null;
                        ctci.ErrorCode = null;
                        ctci.ErrorMessage = null;

                        if (j < 10)
                        {
                            sbHostNames.AppendFormat("{0},", ctci.HostName);
                        }

                        commandToClientArray.Add(ctci);
                    }

                    if (sbHostNames.Length > 0)
                    {
                        // Same host summary rule as in `SendCommand`: at most ten names, then
                        // "..." if there are more.
                        sbHostNames.Length--;
                        if (numberToSend > 10)
                        {
                            sbHostNames.Append("...");
                        }
                    }

                    // The object shown is the raw first entry, including its product prefix, plus
                    // "..." when more entries follow. "object" becomes "objects" and "client"
                    // becomes "clients" based on the counts.
                    LogAdminEvent(AdminEventCategoryEnum.Command, AdminEventEnum.Command_SendRestoreCommand, string.Format("Send restore " + (threatPathCount > 1 ? "objects " : "object ") + "\"{2}{3}\" command to {0} [{1}].", numberToSend > 1 ? "clients" : "client", sbHostNames.ToString(), threatPathArray[0], threatPathCount > 1 ? "..." : string.Empty));
                    DataAccessHelper.InsertBatch<CommandToClientInfo>(commandToClientArray);

                    scope.Complete();
                }
            }
        }

        #endregion
    }
}
