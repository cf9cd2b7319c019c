/*
 * Server-side operations on the BusinessFacade: checking that a database is reachable, carries the
 * expected version and is bound to this server, deleting clients in bulk or by inactivity, rating
 * server health as Good, Normal or Bad and storing it in a daily statistics row, detaching an
 * attached database file, and writing admin audit entries. Most methods wrap their work in an
 * ExecutionLog scope and pass the actual SQL or LINQ operation to DataAccessHelper, using a query
 * or operation from LinqQueries. BatchDeleteClients calls LogAdminEvent, which stamps each entry
 * with the facade's current user, console address and server name. DoClientStatistic gets both its
 * status string and its snapshot from GetServerRunningStatus.
 */
using System;
using SC.Common;
using SC.Server.DataAccess;
using SC.Server.Model;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SC.Server.Business
{
    public partial class BusinessFacade 
    {
        /// <summary>
        /// Returns true only when the connection test reports 0. Codes 1 to 5 each become an
        /// exception with its own user-facing message, and any other code returns false. For an
        /// external database a second misc row, holding a bound server name, is also checked: a
        /// missing row throws the version-mismatch message, and a non-empty name that differs from
        /// this machine's FQDN, ignoring case, throws the in-use message.
        /// </summary>
        public bool ValidateDatabase(string connectionString,string dbVersion,bool isExternalDB)
		{
			using (var log = new ExecutionLog("Validate the database."))
			{
                const string strSql = "select * from tbl_misc where id={0} and content={1}";

                // The row id passed here is the same misc row that ValidateDatabaseVersion reads
                // as the stored database version.
                int testSqlConnectionResult = DataAccessHelper.TestConnection<MiscInfo>(connectionString, strSql, "266d75cd-f8b8-4f17-8eaa-b953923308a9", dbVersion);
                if (testSqlConnectionResult == 0)
                {
                    if (isExternalDB)
                    {
                        const string strSql2 = "select * from tbl_misc where id={0}";
                        MiscInfo info = DataAccessHelper.ExecuteQuery<MiscInfo>(connectionString, strSql2, "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf");
                        if (info != null)
                        {
                            string boundServerName = info.Content.Trim();
                            // After trimming, an empty or whitespace-only name counts as not bound
                            // to any server, so it is accepted.
                            if (boundServerName.Length > 0 && string.Compare(boundServerName, Utility.GetFQDN(), true) != 0)
                            {
                                throw new Exception(string.Format(GlobalStrings.DataBaseUsed_Message, boundServerName));
                            }
                        }
                        else
                        {
                            throw new Exception(GlobalStrings.DataBaseVersionNotMatch_Message);
                        }
                    }
                    return true;
                }
                if (testSqlConnectionResult == 1)
                {
                    throw new Exception(GlobalStrings.DataBaseAddress_Message);
                }
                if (testSqlConnectionResult == 2)
                {
                    throw new Exception(GlobalStrings.UserNameAndPasswordCheck_Message);
                }
                if (testSqlConnectionResult == 3)
                {
                    throw new Exception(GlobalStrings.DataBaseNotExist_Message);
                }
                if (testSqlConnectionResult == 4)
                {
                    throw new Exception(GlobalStrings.DataBaseNotMatchServer_Message);
                }
                if (testSqlConnectionResult == 5)
                {
                    throw new Exception(GlobalStrings.ConnectDataBaseFailed_Message);
                }
                return false;
			}
		}

        /// <summary>
        /// Compares the version text stored in the fixed misc row with the caller's version using
        /// exact, case-sensitive equality. A missing row, or any exception, which is logged and not
        /// rethrown, yields false.
        /// </summary>
        public bool ValidateDatabaseVersion(string dbVersionInService)
        {
            using (var log = new ExecutionLog("Validate database version:" + dbVersionInService))
            {
                bool returnValue = false;
                try
                {
                    var dbInfo = DataAccessHelper.GetObject<MiscInfo>(new Guid("266d75cd-f8b8-4f17-8eaa-b953923308a9"), LinqQueries.CompiledQuery_GetMiscInfoById);
                    if (dbInfo != null && dbInfo.Content == dbVersionInService)
                    {
                        returnValue = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("An error occured while checking the database version {0}", ex);
                }

                return returnValue;
            }
        }

        #region Client Groups

        public void DeleteOfflineClients(int inactiveDays)
        {

			using (var log = new ExecutionLog("Delete offline clients."))
			{
				// The cutoff is the current local time moved back inactiveDays whole days, keeping
				// the time of day; the operation receives only that cutoff.
				DataAccessHelper.DoAction(DateTime.Now.AddDays(-inactiveDays), LinqQueries.Operation_DeleteOfflineClients);
			}
        }

		/// <summary>
		/// Deletes all given clients in one operation by sending their ids as a serialized XML
		/// list, and a null array does nothing. The optional admin-log text names at most the first
		/// ten host names and ends with an ellipsis when there are more.
		/// </summary>
		public void BatchDeleteClients(ClientInfo[] clientInfoArray, bool isNeedPrintAdminLog)
		{
            using (var log = new ExecutionLog("Batch delete clients."))
            {
                #region
                if (clientInfoArray != null)
                {
                    var lstGuid = new List<Guid>();
                    var sb = new StringBuilder();
                    int len = clientInfoArray.Length;
                    for (int index = 0; index < len; index++)
                    {
                        lstGuid.Add(clientInfoArray[index].x_ID);
                        // Only the first ten host names go into the log text, each followed by a
                        // comma.
                        if (index < 10)
                        {
                            sb.AppendFormat("{0},", clientInfoArray[index].HostName);
                        }
                    }
                    if (lstGuid.Count > 0)
                    {
                        DataAccessHelper.DoAction(XElement.Parse(ParseObjectHelper.XMLSerializeObject<IList<Guid>>(lstGuid)), LinqQueries.Operation_BatchDeleteClients);
                        // Drops the trailing comma. The buffer holds at least one name here,
                        // because a non-empty id list means index 0 was appended. For example, 12
                        // clients give "h1,…,h10...".
                        sb.Length--;
                        if (len > 10)
                        {
                            sb.Append("...");
                        }
                        if (isNeedPrintAdminLog)
                        {
                            // The singular or plural wording follows the full client count, not
                            // the ten names shown.
                            LogAdminEvent(AdminEventCategoryEnum.Client, AdminEventEnum.RemoveClients, (len > 1 ? "Remove clients" : "Remove client") + " [" + sb.ToString() + "].");
                        }
                    }
                }
                #endregion
            }
		}

        #endregion

        #region "Server Running Status"

        private string GetServerRunningStatus()
        {
            ServerSystemStatusInfo statusInfo;
            return GetServerRunningStatus(out statusInfo);
        }

        /// <summary>
        /// Rates today's snapshot. It is Good when CPU is under 50, more than half of physical
        /// memory and of the system disk are free, and the database disk is either unreported (0)
        /// or more than half free. Otherwise it is Bad when any absolute limit is crossed, and
        /// Normal if none is. The snapshot is returned through serverInfo so the caller can store
        /// it.
        /// </summary>
        private string GetServerRunningStatus(out ServerSystemStatusInfo serverInfo)
        {
            string serverStatus = string.Empty;
            serverInfo = GetServerSystemStatus(DateTime.Today, Guid.Empty);

            uint physicalMemory = serverInfo.PhysicalMemory;
            // Free memory is total minus used. For example, 8000 total and 3000 used give 5000
            // free, which passes the Good threshold of 4000 (8000 * 50 * 0.01).
            uint memoryFreeSpace = physicalMemory - serverInfo.MemoryUsage;

            //Check Good
            if (serverInfo.CPUUsage < 50 && memoryFreeSpace > (physicalMemory * 50 * 0.01) && serverInfo.SystemDiskFreeSpace > (serverInfo.SystemDiskSpace * 50 * 0.01))
            {
                if ((serverInfo.DatabaseDiskSpace > 0 && serverInfo.DatabaseDiskFreeSpace > (serverInfo.DatabaseDiskSpace * 50 * 0.01)) || serverInfo.DatabaseDiskSpace == 0)
                {
                    serverStatus = "Good";
                    return serverStatus;
                }
            }
            //Check bad
            if ((serverInfo.CPUUsage >= 95 || memoryFreeSpace <= 4 || serverInfo.SystemDiskFreeSpace <= 100) || (serverInfo.DatabaseDiskSpace > 0 && serverInfo.DatabaseDiskFreeSpace <= 100))
            {
                serverStatus = "Bad";
            }
            else
            {
                serverStatus = "Normal";
            }

            return serverStatus;
        }

        public void DoClientStatistic(DateTime date)
        {
			using (var log = new ExecutionLog("Do client statistic"))
			{
                int clientNumber = 0;
                int onlineClientNumber = 0;
                ServerSystemStatusInfo serviceInfo;
                string serviceStatus;

                // The status string and the XML-serialized snapshot are taken from the same call,
                // so the stored row's status always matches its stored snapshot.
                serviceStatus = this.GetServerRunningStatus(out serviceInfo);
                string serverInfo = ParseObjectHelper.XMLSerializeObject(serviceInfo);
                DataAccessHelper.DoAction(date, clientNumber, onlineClientNumber, serviceStatus, XElement.Parse(serverInfo), LinqQueries.Operation_DoClientStatistics);
			}
        }

		/// <summary>
		/// Does nothing unless the connection string contains AttachDbFilename. The file path found
		/// there serves as the database name and is also used to rewrite the connection so it
		/// targets master, because a database cannot be detached over a connection that is using
		/// it.
		/// </summary>
		public void DetachDatabase(string systemConnectionString)
        {
            using (var log = new ExecutionLog("Detach the database."))
            {
                string dbName = string.Empty;

                Match match = Regex.Match(systemConnectionString, "AttachDbFilename=([^;]+)");
                if (match.Success)
                {
                    dbName = match.Groups[1].Value;
                }
                else
                {
                    return;
                }
                systemConnectionString = systemConnectionString.Replace("AttachDbFilename=" + dbName, "Initial Catalog=master");
                // The same name is escaped in two ways. For the bracketed identifier "]" is
                // doubled, and for the literal passed to sp_detach_db single quotes are doubled.
                // The identifier also doubles quotes because it sits inside the quoted EXEC
                // string.
                string quotedIdentifier = dbName.Replace("]", "]]").Replace("'", "''");
                string quotedLiteral = dbName.Replace("'", "''");
                // Setting single user with immediate rollback drops other connections so they
                // cannot block the detach. Multi user is restored, then sp_detach_db runs with its
                // skip-checks argument set to 'true'.
                string strSQL = string.Format("EXEC('ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;ALTER DATABASE [{0}] SET MULTI_USER;');EXEC sp_detach_db '{1}', 'true';", quotedIdentifier, quotedLiteral);

                DataAccessHelper.ExecuteNonQuery(systemConnectionString, strSQL);
            }
        }
        #endregion

        /// <summary>
        /// Inserts an audit row stamped with local time and the facade's current user, console IP
        /// and server name. The category is stored as its enum member name and the event as its
        /// integer value.
        /// </summary>
        public void LogAdminEvent(AdminEventCategoryEnum eventCategory, AdminEventEnum eventID, string description)
		{
			DataAccessHelper.Insert(new AdminLogInfo
				{
					Time = DateTime.Now,
					AdminUser = this.UserName,
					ConsoleIP = this.UserIPAddress,
					ServerName = this.ServerComputerName,
					EventCategory = Enum.GetName(typeof(AdminEventCategoryEnum), eventCategory),
					EventID = (int)eventID,
					Description = description,
				});
		}
	}
}
