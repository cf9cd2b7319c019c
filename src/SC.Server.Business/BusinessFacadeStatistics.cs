/*
 * Statistics queries for reports, each passing its parameters to DataAccessHelper with a compiled
 * LinqQueries query and then, in several cases, reshaping the rows. Date-range methods first clamp
 * start and end so neither falls below the SQL Server datetime minimum. The reshaping steps add a
 * projected next point to the threat correction trend, turn command ids into sequential ranks,
 * force enabled, disabled and unknown counts into a fixed three-item order, and move the ungrouped
 * clients row to the front of group statistics. AddClientStatusStatistics is the one write, and it
 * replaces one sample time's rows inside a transaction.
 */
using System;
using System.Collections.Generic;
using SC.Server.DataAccess;
using System.Xml.Linq;
using SC.Server.Model;
using SC.Common;
using System.Transactions;
using System.Data.SqlTypes;

namespace SC.Server.Business 
{
    public partial class BusinessFacade
    {

        /// <summary>
        /// Returns the daily correction series. When it has at least two points, one more is
        /// appended, dated the day after the last point and valued at the mean of the last two. For
        /// example, last values 10 and 20 give an extra point of 15. Each Name must parse as a date
        /// under the current culture, and the new Name is written back with ToShortDateString.
        /// </summary>
        public List<SimpleStatisticInfo> GetThreatCorrectionTrend()
        {
            Logger.Instance.Debug("Get threat detection trend.");

            List<SimpleStatisticInfo> list = DataAccessHelper.GetList<SimpleStatisticInfo>(LinqQueries.CompiledQuery_GetThreatCorrectionStatistics);

            // With zero or one point there is no pair to average, so the list is returned as
            // queried.
            if (list.Count > 1)
            {
                list.Add(new SimpleStatisticInfo
                {
                    Name = DateTime.Parse(list[list.Count - 1].Name).AddDays(1).ToShortDateString(),
                    Number = (list[list.Count - 2].Number + list[list.Count - 1].Number) / 2
                });
            }

            return list;
        }

        public List<CommandStatisticInfo> GetCommandStatistics(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get command Statistics."))
            {
                #region
                // SQL datetime cannot hold values earlier than SqlDateTime.MinValue, so earlier
                // inputs such as DateTime.MinValue are raised to it before reaching the query. The
                // same clamping repeats in each range method below.
                if (startTime < SqlDateTime.MinValue.Value)
                {
                    startTime = SqlDateTime.MinValue.Value;
                }
                if (endTime < SqlDateTime.MinValue.Value)
                {
                    endTime = SqlDateTime.MinValue.Value;
                }
                // Returns two fixed ClientScan entries: the completed count and the in-progress
                // count over the same range and group filter. FinishTime holds a range bound, not
                // a real finish time: startTime on the first entry and endTime on the second.
                return new List<CommandStatisticInfo>
                {
                    new CommandStatisticInfo
                    {
                         CommandType = CommandTypeEnum.ClientScan,
                         IsFinished = true,
                         FinishTime = startTime,
                         Number = DataAccessHelper.GetCount(startTime,endTime,groupID,isContainsChild,LinqQueries.CompiledQuery_GetCompletedScanCommandNumber)
                    },
                    new CommandStatisticInfo
                    {
                         CommandType = CommandTypeEnum.ClientScan,
                         IsFinished = false,
                         FinishTime = endTime,
                         Number = DataAccessHelper.GetCount(startTime,endTime,groupID, isContainsChild, LinqQueries.CompiledQuery_GetInProgressScanCommandNumber)
                    }
                };
                #endregion
            }
        }

        /// <summary>
        /// Replaces the rows for sample time dt with the given list as one unit. The delete and the
        /// batch insert share one TransactionScope, and only Complete commits them, so an exception
        /// in either step leaves the earlier rows in place. Calling it again for the same dt
        /// therefore replaces those rows rather than adding to them.
        /// </summary>
        public void AddClientStatusStatistics(List<ClientStatusStatisticsInfo> clientStatusStatisticsInfo, DateTime dt)
        {

            Logger.Instance.Debug(@"Add client status statistics");

            using (TransactionScope scope = new TransactionScope())
            {
                DataAccessHelper.Delete<ClientStatusStatisticsInfo>(status => status.SampleTime == dt);
                DataAccessHelper.InsertBatch(clientStatusStatisticsInfo);
                scope.Complete();
            }

			Logger.Instance.Debug(@"Client statistics update completed");

		}

        public int GetScanningCommandCountByClient(Guid clientId)
        {
            using (var log = new ExecutionLog("Get scanning command by client: " + clientId.ToString()))
            {
                // Returns only the count of scan commands that the compiled query matches to this
                // client id, not the commands themselves.
                return DataAccessHelper.GetCount(clientId, LinqQueries.CompiledQuery_GetScanCommandInfoByClientId);
            }
        }

        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            #region
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }
            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            #endregion
            // The compiled query does the grouping by day; this method only clamps the range and
            // forwards the filter.
            return DataAccessHelper.GetList<SimpleStatisticInfo>(startTime, endTime, groupID, isContainsChild, LinqQueries.CompiledQuery_GetThreatDetectionStatisticsByDay);
        }

        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByDay(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get exploits detection trend in days.");
            #region
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }
            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            #endregion
            // Same clamping and forwarding as the threat version, using the exploits query.
            return DataAccessHelper.GetList<SimpleStatisticInfo>(startTime, endTime, groupID, isContainsChild, LinqQueries.CompiledQuery_GetExploitsDetectionStatisticsByDay);
        }

        public List<SimpleStatisticInfo> GetThreatDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            #region
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }
            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            #endregion
            // Weekly grouping is done by the compiled query; the range handling matches the daily
            // methods.
            return DataAccessHelper.GetList<SimpleStatisticInfo>(startTime, endTime, groupID, isContainsChild, LinqQueries.CompiledQuery_GetThreatDetectionStatisticsByWeek);
        }

        public List<SimpleStatisticInfo> GetExploitsDetectionStatisticsByWeek(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            Logger.Instance.Debug("Get exploits detection trend in weeks.");
            #region
            if (startTime < SqlDateTime.MinValue.Value)
            {
                startTime = SqlDateTime.MinValue.Value;
            }
            if (endTime < SqlDateTime.MinValue.Value)
            {
                endTime = SqlDateTime.MinValue.Value;
            }
            #endregion
            // Weekly exploits counterpart, with identical range clamping.
            return DataAccessHelper.GetList<SimpleStatisticInfo>(startTime, endTime, groupID, isContainsChild, LinqQueries.CompiledQuery_GetExploitsDetectionStatisticsByWeek);
        }

        /// <summary>
        /// Takes at most 25 rows and replaces each CommandID with a dense rank that rises by one
        /// whenever the id increases. For example, ids 40, 40, 57, 90 become 1, 1, 2, 3. The
        /// ranking assumes rows arrive in ascending CommandID order; an id lower than the previous
        /// one keeps the current rank. The returned objects are changed in place.
        /// </summary>
        public List<ClientCommandStatisticInfo> GetNoCompletedCommandClient(DateTime startTime, DateTime endTime, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get not completed command clients"))
            {
                #region
                if (startTime < SqlDateTime.MinValue.Value)
                {
                    startTime = SqlDateTime.MinValue.Value;
                }
                if (endTime < SqlDateTime.MinValue.Value)
                {
                    endTime = SqlDateTime.MinValue.Value;
                }
                #endregion
                var list = DataAccessHelper.GetTopList<ClientCommandStatisticInfo>(25, startTime, endTime, groupID, isContainsChild, LinqQueries.CompiledQuery_GetNoCompletedCommandClientStatistics);
                int i = 1;
                long baseId = 0;
                int len = list.Count;
                #region
                // For an empty list both the seed and the loop are skipped, and the empty list is
                // returned.
                if (len > 0)
                {
                    baseId = list[0].CommandID;
                }

                for (int index = 0; index < len; index++)
                {
                    if (list[index].CommandID > baseId)
                    {
                        i++;
                        baseId = list[index].CommandID;
                    }
                    list[index].CommandID = i;
                }
                #endregion
                return list;
            }
        }

        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatistics(int index, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get client database version statistics."))
            {
                // An index of 0 selects the plain version query; any other value, including a
                // negative one, selects the variant ordered or grouped by client number.
                if (index == 0)
                    return DataAccessHelper.GetList<SimpleStatisticInfo>(groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientDatabaseVersionStatistics);
                else
                    return DataAccessHelper.GetList<SimpleStatisticInfo>(groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientDatabaseVersionStatisticsbyclientNumber);
            }
        }

        public List<ClientPolicyDeploymentStatisticsInfo> GetClientPolicyDepolymentStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get client policy deployment statistics: " + queryDate.ToString()))
            {
                // The date, group and child flag are forwarded unchanged; no clamping is applied
                // to queryDate here.
                return DataAccessHelper.GetList<ClientPolicyDeploymentStatisticsInfo>(queryDate, groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientPolicyDeploymentStatisticsByDate);
            }
        }

        public List<SimpleStatisticInfo> GetClientDatabaseVersionStatisticsbyDate(DateTime queryDate, int index, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get client database version statistics: " + queryDate.ToString()))
            {
                // Same index rule as GetClientDatabaseVersionStatistics: 0 picks the plain
                // signature query and anything else picks the client-number variant.
                if (index == 0)
                    return DataAccessHelper.GetList<SimpleStatisticInfo>(queryDate, groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientSignatureStatisticsByDate);
                else
                    return DataAccessHelper.GetList<SimpleStatisticInfo>(queryDate, groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientSignatureStatisticsByDateandClientNumber);

            }
        }

        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatisticsbyDate(DateTime queryDate, Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get policy version statistics:" + queryDate.ToString()))
            {
                return DataAccessHelper.GetList<ClientPolicyStatisticInfo>(queryDate, groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientPolicyStatisticsByDate);
            }
        }

        public List<ClientPolicyStatisticInfo> GetClientPolicyVersionStatistics(Guid groupID, bool isContainsChild)
        {
            using (var log = new ExecutionLog("Get policy version statistics."))
            {
                // Current policy versions for the group, without a date, unlike the ByDate
                // overload above.
                return DataAccessHelper.GetList<ClientPolicyStatisticInfo>(groupID, isContainsChild, LinqQueries.CompiledQuery_GetClientPolicyVersionStatistics);
            }
        }
        
        /// <summary>
        /// Folds the query rows into a fixed Enabled, Disabled, Unknown list that starts at zero,
        /// so callers always get three items in that order. A row with an empty Name counts as
        /// Unknown. Any other Name must be text that bool.Parse accepts, such as "True" or "false",
        /// or a FormatException is thrown. Each bucket is assigned rather than added to, so a later
        /// row for the same bucket replaces an earlier one.
        /// </summary>
        public IList<SimpleStatisticInfo> GetClientPMStatistics(Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get client statistic by pm status."))
            {
                var data = DataAccessHelper.GetList<SimpleStatisticInfo>(groupID,isContainsChilds, LinqQueries.CompiledQuery_GetClientPMStatistics);
                var result = new List<SimpleStatisticInfo>();
                result.Add(new SimpleStatisticInfo() { Name = "Enabled", Number = 0 });
                result.Add(new SimpleStatisticInfo() { Name = "Disabled", Number = 0 });
                result.Add(new SimpleStatisticInfo() { Name = "Unknown", Number = 0 });
                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i].Name.Length == 0)
                    {
                        result[2].Number = data[i].Number;
                        continue;
                    }
                    if (bool.Parse(data[i].Name))
                    {
                        result[0].Number = data[i].Number;
                    }
                    else
                    {
                        result[1].Number = data[i].Number;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Same folding and ordering as GetClientPMStatistics, applied to the MBAE query rows.
        /// </summary>
        public IList<SimpleStatisticInfo> GetMBAEClientStatistics(Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get MBAE client statistic status."))
            {
                var data = DataAccessHelper.GetList<SimpleStatisticInfo>(groupID, isContainsChilds, LinqQueries.CompiledQuery_GetMBAEClientStatistics);
                var result = new List<SimpleStatisticInfo>();
                result.Add(new SimpleStatisticInfo() { Name = "Enabled", Number = 0 });
                result.Add(new SimpleStatisticInfo() { Name = "Disabled", Number = 0 });
                result.Add(new SimpleStatisticInfo() { Name = "Unknown", Number = 0 });
                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i].Name.Length == 0)
                    {
                        result[2].Number = data[i].Number;
                        continue;
                    }
                    if (bool.Parse(data[i].Name))
                    {
                        result[0].Number = data[i].Number;
                    }
                    else
                    {
                        result[1].Number = data[i].Number;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// This date-specific overload reads one pre-aggregated row instead of folding rows. When
        /// no row exists for the date, all three counts are reported as zero.
        /// </summary>
        public IList<SimpleStatisticInfo> GetClientPMStatistics(DateTime queryDate, Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get client statistic by pm status:" + queryDate.ToString()))
            {
                var data = DataAccessHelper.GetObject<ClientPMStatisticsInfo>(queryDate, groupID, isContainsChilds, LinqQueries.CompiledQuery_GetClientPMStatisticsByDate);
                if (data == null)
                {
                    data = new ClientPMStatisticsInfo() { PMDisabled = 0, PMEnabled = 0, PMUnknown = 0 };
                }
                var result = new List<SimpleStatisticInfo>{
                    new SimpleStatisticInfo(){ Name="Enabled", Number = data.PMEnabled},
                    new SimpleStatisticInfo(){ Name="Disabled",Number = data.PMDisabled},
                    new SimpleStatisticInfo(){ Name="Unknown", Number = data.PMUnknown}
                };

                return result;
            }
        }

        public IList<SimpleStatisticInfo> GetMBAEClientStatistics(DateTime queryDate, Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get MBAE client statistic status: " + queryDate.ToString()))
            {
                // The MBAE counts come back in the same ClientPMStatisticsInfo shape, so its PM
                // fields are mapped to the same three names.
                var data = DataAccessHelper.GetObject<ClientPMStatisticsInfo>(queryDate, groupID, isContainsChilds, LinqQueries.CompiledQuery_GetMBAEClientStatisticsByDate);
                if (data == null)
                {
                    data = new ClientPMStatisticsInfo() { PMDisabled = 0, PMEnabled = 0, PMUnknown = 0 };
                }
                var result = new List<SimpleStatisticInfo>{
                    new SimpleStatisticInfo(){ Name="Enabled", Number = data.PMEnabled},
                    new SimpleStatisticInfo(){ Name="Disabled",Number = data.PMDisabled},
                    new SimpleStatisticInfo(){ Name="Unknown", Number = data.PMUnknown}
                };

                return result;
            }
        }

        public IList<SimpleStatisticInfo> GetClientGroupStatistics(Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get client statistic by client group"))
            {
                // Each group-statistics overload passes its rows through
                // SetUngroupedClientsToFirst, so the ungrouped entry, when present, is always
                // first.
                return SetUngroupedClientsToFirst(DataAccessHelper.GetList<SimpleStatisticInfo>(groupID, isContainsChilds, LinqQueries.CompiledQuery_GetClientGroupStatistics));
            }
        }

        public IList<SimpleStatisticInfo> GetTopClientGroupStatistics(int top)
        {
            using (var log = new ExecutionLog("Get client statistic by client group"))
            {
                // For the top-N variant the reordering runs after the query has limited the rows,
                // so the ungrouped entry is moved only if it is among those returned.
                return SetUngroupedClientsToFirst(DataAccessHelper.GetList<SimpleStatisticInfo>(top, LinqQueries.CompiledQuery_GetTopClientGroupStatistics));
            }
        }

        public IList<SimpleStatisticInfo> GetClientGroupStatistics(DateTime queryDate, Guid groupID, bool isContainsChilds)
        {
            using (var log = new ExecutionLog("Get client statistic by client group: " + queryDate.ToString()))
            {
                return SetUngroupedClientsToFirst(DataAccessHelper.GetList<SimpleStatisticInfo>(queryDate, groupID, isContainsChilds, LinqQueries.CompiledQuery_GetClientGroupStatisticsByDate));
            }
        }

        public IList<SimpleStatisticInfo> GetTopClientGroupStatistics(DateTime queryDate, int top)
        {
            using (var log = new ExecutionLog("Get client statistic by client group: " + queryDate.ToString()))
            {
                return SetUngroupedClientsToFirst(DataAccessHelper.GetList<SimpleStatisticInfo>(queryDate, top, LinqQueries.CompiledQuery_GetTopClientGroupStatisticsByDate));
            }
        }

        /// <summary>
        /// Moves the first item named exactly "Ungrouped Clients" (a case-sensitive match) to index
        /// 0 and keeps the others in their original relative order. It returns the same list
        /// instance it received. For example, [A, Ungrouped Clients, B] becomes [Ungrouped Clients,
        /// A, B], and a list without that name is returned unchanged.
        /// </summary>
        private IList<SimpleStatisticInfo> SetUngroupedClientsToFirst(IList<SimpleStatisticInfo> oldList)
        {
            SimpleStatisticInfo ungroupedClient = null;
            var len = oldList.Count;
            for (int i = 0; i < len; i++)
            {
                if (oldList[i].Name == "Ungrouped Clients")
                {
                    ungroupedClient = oldList[i];
                    break;
                }
            }
            #region
            if (ungroupedClient != null)
            {
                oldList.Remove(ungroupedClient);
                oldList.Insert(0, ungroupedClient);
            }
            #endregion
            return oldList;
        }
    }
}
