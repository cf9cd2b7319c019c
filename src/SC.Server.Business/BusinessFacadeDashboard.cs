/*
 * Dashboard and settings operations for the server's business facade, each wrapping one or more
 * DataAccessHelper calls on compiled LINQ queries. Command dispatch runs in order:
 * GetNewCommandByClientID marks pending commands as Sent, StartCommand marks one Started, and
 * FinishCommand records the result and closes the parent command once no sibling rows remain.
 * Signature and syslog settings are read from and written to stored rows, and saving syslog
 * settings also reconfigures the live syslog logger. Dashboard queries either measure the current
 * machine or read stored snapshots, clamping dates to the SQL datetime range before querying.
 */
using System;
using System.Collections.Generic;
using SC.Server.DataAccess;
using SC.Server.Model;
using SC.Common.Syslog;
using System.Data.SqlTypes;
using System.Transactions;
using SC.Common.LINQ2Log4Net;
using SC.Common;


namespace SC.Server.Business
{
    /// <summary>
    /// This class is the facade class of scheduler module
    /// </summary>
    public partial class BusinessFacade
    {
        #region scheduler module

        public List<ClientCommandInfo> GetNewCommandByClientID(Guid clientID)
        {
            using (new ExecutionLog("Get new command: " + clientID.ToString(), LogLevelType.Debug))
            {
                // The read and the status update share one new transaction that reads uncommitted
                // data and times out after 30 seconds, so a failed update also discards the read;
                // without scope.Complete the update rolls back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { IsolationLevel = IsolationLevel.ReadUncommitted, Timeout = TimeSpan.FromSeconds(30) }))
                {
                    // The fetched list is what the caller gets back, unchanged; when the query
                    // yields null or no rows, nothing is updated and that value is returned as is.
                    List<ClientCommandInfo> clientCommandInfoList = DataAccessHelper.GetList<ClientCommandInfo, Guid>(clientID, LinqQueries.CompiledQuery_GetCommandTypeByClientId);
                    if (clientCommandInfoList != null && clientCommandInfoList.Count > 0)
                    {
                        List<CommandToClientInfo> commandToClientInfoList = new List<CommandToClientInfo>();
                        foreach (ClientCommandInfo clientCommandInfo in clientCommandInfoList)
                        {
                            // Each stub carries only the client command key plus baseline values
                            // (no send time, Unknown status) that the update callback then
                            // replaces.
                            commandToClientInfoList.Add(new CommandToClientInfo() { ID = clientCommandInfo.ClientCommandID, SendTime = null, Status = (byte)CommandStatusEnum.Unknown });
                        }

                        // Every returned command gets the same server-local send time and Sent
                        // status in one call, so a command is handed out and marked within the
                        // same transaction.
                        DataAccessHelper.UpdateList<CommandToClientInfo>(commandToClientInfoList, command =>
                        {
                            command.SendTime = DateTime.Now;
                            command.Status = (byte)CommandStatusEnum.Sent;
                        });
                    }
                    scope.Complete();
                    return clientCommandInfoList;
                }
            }
        }


        public void StartCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime)
        {
            using (new ExecutionLog("Start command: " + clientID.ToString(), LogLevelType.Debug))
            {
                // The default scope joins an ambient transaction if one exists, unlike the fetch
                // and finish methods, which always open a new one.
                using (TransactionScope scope = new TransactionScope())
                {
                    // The command row is given the Unknown baseline and then moved to Started;
                    // startTime is not written here.
                    DataAccessHelper.Update<CommandToClientInfo>(new CommandToClientInfo() { ID = commandID, Status = (byte)CommandStatusEnum.Unknown }, command =>
                    {
                        command.Status = (byte)CommandStatusEnum.Started;
                    });
                    // Only these three command types touch the client row: its status goes from a
                    // Deploying baseline to Connected; other types leave the client alone.
                    if (commandType == CommandTypeEnum.Deploy || commandType == CommandTypeEnum.AgentUpdate || commandType == CommandTypeEnum.SettingSync)
                    {
                        DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, x_Status = (byte)ClientStatusEnum.Deploying }, client =>
                        {
                            client.x_Status = (byte)ClientStatusEnum.Connected;
                        });
                    }

                    scope.Complete();
                }
            }
        }


        public void FinishCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
        {
            using (new ExecutionLog("Finish command:" + clientID.ToString(), LogLevelType.Debug))
            {
                // Same isolated, read-uncommitted, 30-second transaction as the fetch, so the
                // command result, the version update and the parent closing commit together.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { IsolationLevel = IsolationLevel.ReadUncommitted, Timeout = TimeSpan.FromSeconds(30) }))
                {
                    // Baseline status Unknown and null result fields are set first, then the
                    // callback stores Finished, the finish time, the error code and the error
                    // message.
                    DataAccessHelper.Update<CommandToClientInfo>(new CommandToClientInfo() { ID = commandID, Status = (byte)CommandStatusEnum.Unknown, FinishTime = null, ErrorCode = null, ErrorMessage = null }, command =>
                    {
                        command.Status = (byte)CommandStatusEnum.Finished;
                        command.FinishTime = finishTime;
                        command.ErrorCode = errorCode;
                        command.ErrorMessage = errorMessage;
                    });

                    //if this command is get database version, need update the version property of client
                    if (commandType == Model.CommandTypeEnum.GetDBVersion && errorMessage.Length > 0)
                    {
                        // For a database-version command, the error message text is stored as the
                        // client's database version, and the finish time as its database date; an
                        // empty message skips this.
                        DataAccessHelper.Update<ClientInfo>(new ClientInfo() { x_ID = clientID, DatabaseVersion = null, DatabaseDate = null }, client =>
                        {
                            client.DatabaseVersion = errorMessage;
                            client.DatabaseDate = finishTime;
                        });
                    }

                    // The parent command is closed only when the count query for this command ID
                    // returns zero, so with three clients the first two finishes leave it open and
                    // the last one sets isFinished and its finish time.
                    if (DataAccessHelper.GetCount(commandID, LinqQueries.CompiledQuery_GetSameCommandToClientInfoByID) == 0)
                    {
                        DataAccessHelper.UpdateBatch<CommandInfo, long>(commandID, LinqQueries.Query_GetCommandInfoByClientCommandID, command => new CommandInfo() { isFinished = true, FinishTime = finishTime });
                    }
                    scope.Complete();
                }
            }
        }


        #endregion


        #region signature module

            /// <summary>
            /// Signature settings live in a single row looked up by this fixed key, which the
            /// modify methods read and overwrite.
            /// </summary>
            public SignatureConfigInfo GetSignatureConfigInfo()
        {
            using (new ExecutionLog("Get signature configuration.", LogLevelType.Debug))
            {
                return DataAccessHelper.GetObject<SignatureConfigInfo, Guid>(new Guid("7ec74c3e-c4e7-49a0-9d9c-1a37b8d7e07c"), LinqQueries.CompiledQuery_GetSignatureConfigInfoById);
            }
        }

        #endregion

        #region setting module

        public SyslogConfiguration GetSyslogConfiguration()
        {
            using (new ExecutionLog("Get Syslog Configuration", LogLevelType.Debug))
            {
                Logger.Instance.Debug("Retrieving Syslog Configuration");
                // Returns the first stored syslog row; when none exists, a disabled default is
                // built in memory and not saved, so callers always get a non-null object.
                SyslogConfiguration configuration = DataAccessHelper.GetFirstObject<SyslogConfiguration, Guid>(Guid.Empty, LinqQueries.CompiledQuery_GetSyslogConfiguration);
                if (configuration == null)
                {
                    // Defaults keep syslog off, with UDP and CEF payload format, until an
                    // administrator saves real settings.
                    configuration = new SyslogConfiguration
                    {
                        Severity = 1,
                        Enabled = false,
                        ApplicationName = "Draberia-Endpoint-Security",
                        Protocol = "UDP",
                        Port = 1,
                        Facility = 1,
                        PayloadFormat = "CEF"
                    };
                }
                return configuration;
            }
        }

        public void SetSyslogConfiguration(SyslogConfiguration configuration)
        {
            using (new ExecutionLog("Set Syslog Configuration", LogLevelType.Debug))
            {
                Logger.Instance.Debug("Setting Syslog Configuration");
                // Persisting comes first, so if the save throws, the running logger keeps its
                // previous settings.
                DataAccessHelper.InsertOrUpdateSyslogConfiguration(configuration);
                // Facility, severity and port are converted to int for the logger; the same values
                // that were just stored take effect at once without a restart.
                SysLogger.Instance.Configure(Convert.ToInt32(configuration.Facility), Convert.ToInt32(configuration.Severity), configuration.ApplicationName, configuration.Protocol, Convert.ToInt32(configuration.Port), configuration.ServerAddress, configuration.Enabled, configuration.PayloadFormat);
            }
        }

        /// <summary>
        /// modify setting of signature info
        /// </summary>
        /// <param name="signatureConfigInfo"></param>
        public void ModifySignatureConfigInfo(SignatureConfigInfo signatureConfigInfo)
        {
            // A null auto-download interval is logged as "Never Update".
            using (new ExecutionLog("Modify signature configuration: " + (signatureConfigInfo.AutoDownloadInterval.HasValue ? signatureConfigInfo.AutoDownloadInterval.Value.ToString() : "Never Update"), LogLevelType.Debug))
            {
                //retrieve other properties
                SignatureConfigInfo orginalValue = this.GetSignatureConfigInfo();
                signatureConfigInfo.Version = orginalValue.Version;
                signatureConfigInfo.Timestamp = orginalValue.Timestamp;
                signatureConfigInfo.LastUpdateTime = orginalValue.LastUpdateTime;

                // The content is saved aside and the entity is given an empty baseline, so the
                // callback's assignment of the real content, a server-local timestamp and the
                // "System" modifier are what get written.
                MiscInfo misc = signatureConfigInfo.ConvertToMiscInfo();
                string content = misc.Content;
                misc.Content = string.Empty;
                misc.LastModificationTime = null;
                misc.LastModificationPerson = null;
                DataAccessHelper.Update<MiscInfo>(misc, entity =>
                {
                    entity.Content = content;
                    entity.LastModificationTime = DateTime.Now;
                    entity.LastModificationPerson = "System";
                });

                // An admin event is recorded only after the update returns; a failed update throws
                // before any event is logged.
                this.LogAdminEvent(AdminEventCategoryEnum.Signature, AdminEventEnum.ChangeSignatureUpdateSetting, "Change signature update settings.");
            }
        }

        /// <summary>
        /// modify signature info
        /// </summary>
        /// <param name="signatureConfigInfo"></param>
        public void ModifySignatureVersionInfo(SignatureConfigInfo signatureConfigInfo)
        {
            using (new ExecutionLog("Modify signature version: " + signatureConfigInfo.Version, LogLevelType.Debug))
            {
                // Unlike ModifySignatureConfigInfo, the caller's version fields are written as
                // given, with no reload of stored values and no admin event.
                MiscInfo misc = signatureConfigInfo.ConvertToMiscInfo();
                string content = misc.Content;
                misc.Content = string.Empty;
                misc.LastModificationTime = null;
                misc.LastModificationPerson = null;
                DataAccessHelper.Update<MiscInfo>(misc, entity =>
                {
                    entity.Content = content;
                    entity.LastModificationTime = DateTime.Now;
                    entity.LastModificationPerson = "System";
                });
            }
        }

        #endregion

        #region dashboard

        public ServerSystemStatusInfo GetServerSystemStatus(DateTime queryDate, Guid groupID)
        {
            Logger.Instance.Debug("Get server system status: {0}", queryDate.ToString());

            ServerSystemStatusInfo info = null;

            // Live figures are measured only when queryDate equals today's midnight exactly; any
            // other value, including today with a time part, reads the stored snapshot for that
            // date and group.
            if (queryDate == DateTime.Today)
            {
                info = new ServerSystemStatusInfo();
                info.CPUUsage = SystemInfo.GetCPUUsage();
                MemoryInfo memoryInfo = SystemInfo.GetPhysicalMemory();
                info.PhysicalMemory = memoryInfo.TotalPhysicalMemory;
                // Used memory is total minus available, e.g. 8192 total and 3072 available give
                // 5120.
                info.MemoryUsage = memoryInfo.TotalPhysicalMemory - memoryInfo.AvailablePhysicalMemory;
                //get os system disk info
                string diskName = System.Configuration.ConfigurationManager.AppSettings["SystemDisk"];
                // A missing SystemDisk app setting throws rather than returning partial status.
                if (string.IsNullOrEmpty(diskName))
                {
                    throw new Exception("SystemDisk setting is missing");
                }

              
                info.SystemDiskSpace = SystemInfo.GetDiskSize(diskName);
                info.SystemDiskFreeSpace = SystemInfo.GetDiskFreeSpace(diskName);

                //get database file disk info: only need when attached database
                if (System.Configuration.ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString.IndexOf("AttachDbFilename") > -1)
                {
                    diskName = System.Configuration.ConfigurationManager.AppSettings["DatabaseDisk"];
                    if (string.IsNullOrEmpty(diskName))
                    {
                        throw new Exception("DatabaseDisk setting is missing");
                    }

                    info.DatabaseDiskSpace = SystemInfo.GetDiskSize(diskName);
                    info.DatabaseDiskFreeSpace = SystemInfo.GetDiskFreeSpace(diskName);
                }

                info.OS = SystemInfo.GetOSName();
                info.ServicePack = SystemInfo.GetOSServicePack();
            }
            else
            {
                // The stored snapshot may be null when no row matches the date and group.
                info = DataAccessHelper.GetObject<ServerSystemStatusInfo, DateTime, Guid>(queryDate, groupID, LinqQueries.CompiledQuery_GetServerSystemInfoByDate);
            }

            return info;
        }

        public OverallSystemInfo GetOverallSystemInfo(DateTime queryDate, string signatureVersion, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get overall system info: {0}", queryDate.ToString());

            OverallSystemInfo info = null;

            // An empty group returns the live server status with all counts at zero, without
            // querying the database.
            if (groupID == Guid.Empty)
            {
                return new OverallSystemInfo() { ServerStatus = GetServerRunningStatus(), ClientWithLatestUpdate = 0, CommandCompleted = 0, TotalCommand = 0 };
            }

            if (queryDate == DateTime.Today)
            {
                info = new OverallSystemInfo();
                info.ServerStatus = GetServerRunningStatus();
                info.ClientWithLatestUpdate = DataAccessHelper.GetCount(signatureVersion, groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientInfoByDBVersion);
                info.CommandCompleted = DataAccessHelper.GetCount(groupID, isContainsChild, LinqQueries.CompiledQuery_GetFinishCommandNumber);
                // The total is finished plus unfinished, e.g. 8 finished and 2 pending give 10.
                info.TotalCommand = info.CommandCompleted + DataAccessHelper.GetCount(groupID, isContainsChild, LinqQueries.CompiledQuery_GetUnFinishCommandNumber);
            }
            else
            {
                // Past dates read a stored snapshot, which may be null when none was saved.
                info = DataAccessHelper.GetObject<OverallSystemInfo, DateTime, Guid, bool>(queryDate, groupID, isContainsChild, LinqQueries.CompiledQuery_GetOverallSystemInfoByDate);
            }
            return info;
        }

        public List<OnlineClientStatisticInfo> GetOnlineClientNumberIn24Hours(DateTime endTime, int count, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get online client number in past 24 hours: {0}", endTime.ToString());
            // The start is computed before any clamping, so count is the window length in hours,
            // e.g. count 24 gives the day before endTime.
            DateTime startTime = endTime.AddHours(-count);


            // Dates below the smallest SQL datetime are raised to it so the query parameters stay
            // in the range the database accepts.
            if(endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }

            if(startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }
            
            // The all-clients key takes a query that ignores group, child-group and count
            // arguments.
            if (groupID == LinqQueries.AllClients)
            {
                return DataAccessHelper.GetList<OnlineClientStatisticInfo, DateTime, DateTime>(startTime, endTime, LinqQueries.CompiledQuery_GetAllClientStatusStatistics);
            }

            return DataAccessHelper.GetList<OnlineClientStatisticInfo, DateTime, DateTime, Guid, bool, int>(startTime, endTime, groupID, isContainsChild, count, LinqQueries.CompiledQuery_GetClientStatusStatistics);
        }

        public SimpleThreatStatisticInfo GetThreatDetectedIn24Hours()
        {
            Logger.Instance.Debug("Get threat detected number in past 24 hours");

            SimpleThreatStatisticInfo info = new SimpleThreatStatisticInfo();
            
            // One server-local cutoff is shared by the three level queries, so the lists cover the
            // same window.
            DateTime dt = DateTime.Now.AddHours(-24);

            info.CriticalThreat = DataAccessHelper.GetList<SimpleStatisticInfo, ThreatLevelEnum, DateTime>(ThreatLevelEnum.Critical, dt, LinqQueries.CompiledQuery_GetThreatStatisticsByLevel);
            info.ModerateThreat = DataAccessHelper.GetList<SimpleStatisticInfo, ThreatLevelEnum, DateTime>(ThreatLevelEnum.Moderate, dt, LinqQueries.CompiledQuery_GetThreatStatisticsByLevel);
            info.MinorThreat = DataAccessHelper.GetList<SimpleStatisticInfo, ThreatLevelEnum, DateTime>(ThreatLevelEnum.Minor, dt, LinqQueries.CompiledQuery_GetThreatStatisticsByLevel);

            return info;
        }

        public List<ThreatStatisticInfo> GetTop10Threat(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 threats");
            // Same clamping as the other dashboard ranges; topNumber is passed through as given,
            // so despite the method name the list length is the caller's choice.
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime,int,Guid,bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetThreatStatisticsByDate);
        }

        /// <summary>
        /// Identical clamping and parameters to GetTop10Threat, differing only in the exploit
        /// statistics query.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10Exploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 exploits.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetExploitsStatisticsByDate);
        }

        /// <summary>
        /// Returns name and number pairs instead of threat statistics; the range clamping matches
        /// the other top-N methods.
        /// </summary>
        public List<SimpleStatisticInfo> GetTop10Application(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 application.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }

            return DataAccessHelper.GetList<SimpleStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetApplicationStatisticsByDate);
        }

        /// <summary>
        /// Ranks clients by alerts over the clamped range within the group, optionally including
        /// child groups.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 client with most alerts.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }

            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetMostAlertClient2);
        }

        /// <summary>
        /// Ranks clients by exploits with the same arguments as the alert ranking.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10ClientWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 client with most exploits.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetMostExploitsClient2);
        }

        /// <summary>
        /// Ranks users by alerts; the clamping and parameters match the client rankings.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostAlerts(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 user with most alerts.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }

            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetMostAlertUser);
        }

        /// <summary>
        /// Ranks users by exploits with the same clamping and arguments.
        /// </summary>
        public List<ThreatStatisticInfo> GetTop10UserWithMostExploits(DateTime startTime, DateTime endTime, int topNumber, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get top 10 user with most expsloit.");
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }

            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }

            return DataAccessHelper.GetList<ThreatStatisticInfo, DateTime, DateTime, int, Guid, bool>(startTime, endTime, topNumber, groupID, isContainsChild, LinqQueries.CompiledQuery_GetMostExploitsUser);            
        }

        public List<ThreatOnMachineStatisticsInfo> GetThreatOnMachineStatistics(MachineStatisticsByThreatFilter filter, int indexPage, int pageRows)
        {
            Logger.Instance.Debug("Get threat statistics.");

            // The clamped times are written back onto the filter object the caller passed in.
            if (filter.StartTime < SqlDateTime.MinValue.Value)
            {
                filter.StartTime = SqlDateTime.MinValue.Value;
            }

            if (filter.EndTime < SqlDateTime.MinValue.Value)
            {
                filter.EndTime = SqlDateTime.MinValue.Value;
            }

            // Invalid paging falls back to defaults, e.g. page 0 with 0 rows becomes page 1 with
            // 10 rows.
            if (indexPage < 1) indexPage = 1;
            if (pageRows < 1) pageRows = 10;

            // A null or empty host name selects the threat-only query; otherwise the host also
            // filters the results.
            if (string.IsNullOrEmpty(filter.HostName))
            {
                return DataAccessHelper.GetList<ThreatOnMachineStatisticsInfo, string, DateTime, DateTime, int, int>(filter.ThreatName, filter.StartTime, filter.EndTime, indexPage, pageRows, LinqQueries.CompiledQuery_GetThreatOnMachineStatistics1);
            }
            else
            {
                return DataAccessHelper.GetList<ThreatOnMachineStatisticsInfo, string, string, DateTime, DateTime, int, int>(filter.ThreatName, filter.HostName, filter.StartTime, filter.EndTime, indexPage, pageRows, LinqQueries.CompiledQuery_GetThreatOnMachineStatistics2);
            }
        }

        public int GetThreatOnMachineCount(MachineStatisticsByThreatFilter filter)
        {
            Logger.Instance.Debug("Get threat statistics count.");

            // Clamping and query choice mirror GetThreatOnMachineStatistics, so the count matches
            // the rows paged there for the same filter.
            if (filter.StartTime < SqlDateTime.MinValue.Value)
            {
                filter.StartTime = SqlDateTime.MinValue.Value;
            }

            if (filter.EndTime < SqlDateTime.MinValue.Value)
            {
                filter.EndTime = SqlDateTime.MinValue.Value;
            }

            if (string.IsNullOrEmpty(filter.HostName))
            {
                return DataAccessHelper.GetCount<string, DateTime, DateTime>(filter.ThreatName, filter.StartTime, filter.EndTime, LinqQueries.CompiledQuery_GetThreatOnMachineCount1);
            }
            else
            {
                return DataAccessHelper.GetCount<string, string, DateTime, DateTime>(filter.ThreatName, filter.HostName, filter.StartTime, filter.EndTime, LinqQueries.CompiledQuery_GetThreatOnMachineCount2);
            }
        }

        /// <summary>
        /// get deployed client user
        /// </summary>
        /// <returns>deployed client user count</returns>
        public int GetDeployedClient()
        {
            using (new ExecutionLog("Get deployed client.", LogLevelType.Debug))
            {
                // Takes no group argument, so the count covers the whole server.
                return DataAccessHelper.GetCount(LinqQueries.CompiledQuery_GetDeployedClient);
            }
        } 

        /// <summary>
        /// Get threat detection trend
        /// </summary>
        /// <returns></returns>
        public List<SimpleStatisticInfo> GetThreatDetectionTrend()
        {
            Logger.Instance.Debug("Get threat detection trend.");
            // The statistics list is used directly; each entry's Name must be a date string
            // parseable in the current culture for the projection below.
            List<SimpleStatisticInfo> infoList = DataAccessHelper.GetList<SimpleStatisticInfo>(LinqQueries.CompiledQuery_GetThreatDetectionStatistics);
            // With at least two points, a projected point is appended for the day after the last
            // one, holding the average of the last two values, e.g. 4 and 8 add 6; one or no
            // points are returned without a projection.
            if (infoList.Count > 1)
            {
                infoList.Add(new SimpleStatisticInfo
                {
                    Name = DateTime.Parse(infoList[infoList.Count - 1].Name).AddDays(1).ToShortDateString(),
                    Number = (infoList[infoList.Count - 2].Number + infoList[infoList.Count - 1].Number) / 2
                });
            }
            return infoList;
        }
        #endregion
    }
}
