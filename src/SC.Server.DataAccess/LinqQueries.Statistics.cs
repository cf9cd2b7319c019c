/*
 * Computes report figures: threat and exploit rankings and trends from security logs and
 * statistics tables, command progress, live client breakdowns and daily snapshots. Group-scoped
 * figures go through GroupTree or ClientsOfGroup, so withChildren decides whether descendants
 * count. Operation_DoClientStatistics writes the per-day snapshot rows (overall status, group,
 * signature and policy) for every group, and the ByDate readers later sum those rows over the
 * chosen group tree. Several results are built in memory after AsEnumerable or ToList and wrapped
 * with AsQueryable, so further operators on them run in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class LinqQueries
    {
        #region helpers

        /// <summary>
        /// Command types counted as scans by ScanCommandCount and
        /// CompiledQuery_GetScanCommandInfoByClientId, which test membership in this array.
        /// </summary>
        private static readonly byte[] ScanCommands =
            { (byte)CommandTypeEnum.FullScan, (byte)CommandTypeEnum.PartialScan, (byte)CommandTypeEnum.FlashScan, (byte)CommandTypeEnum.ClientScan };

        /// <summary>"True"/"False" whether the product reported a version, "" for a client that never registered.</summary>
        private static string ProductFlag(ClientInfo client, string version)
        {
            // Three outcomes per client and product: an empty string when no product version at
            // all was reported, otherwise "True" or "False" from bool.ToString; for example, a
            // client with only MbaeVersion set gives "False" for MbamVersion and "True" for
            // MbaeVersion.
            return IsUnregistered(client) ? string.Empty : (version != null).ToString();
        }

        private static string MbamVersion(ClientInfo client)
        {
            // Falls back to ClientVersion, matching CompiledQuery_GetMBAMClientCount, which counts
            // either column.
            return client.MbamVersion ?? client.ClientVersion;
        }

        private static IQueryable<ClientSecurityLogInfo> LogsOfGroup(ScDataContext ctx, DateTime from, DateTime to, Guid groupID, bool withChildren, bool exploits)
        {
            // Client ids are fetched first with one query and then used as a membership list on
            // the log table; from and to are both inclusive.
            List<Guid> clients = ClientsOfGroup(ctx, groupID, withChildren).Select(c => c.x_ID).ToList();
            IQueryable<ClientSecurityLogInfo> logs = ctx.Set<ClientSecurityLogInfo>().Where(l => l.Time >= from && l.Time <= to && clients.Contains(l.ClientID));
            // exploits true keeps only rows whose Source equals the literal compared here; false
            // keeps every other row.
            return exploits ? logs.Where(l => l.Source == "MBAE") : logs.Where(l => l.Source != "MBAE");
        }

        private static IQueryable<ThreatStatisticInfo> Top(IQueryable<IGrouping<string, ClientSecurityLogInfo>> groups, int top)
        {
            // Ranks by count descending with ties broken by name ascending, then keeps top
            // entries; for example, counts X 3, A 3, B 1 with top 2 give A, then X. A top of 0
            // yields nothing.
            return groups.Select(g => new ThreatStatisticInfo { Name = g.Key, Number = g.Count() }).OrderByDescending(s => s.Number).ThenBy(s => s.Name).Take(top);
        }

        private static IQueryable<CommandToClientInfo> CommandsOfGroup(ScDataContext ctx, Guid groupID, bool withChildren)
        {
            // Covers every command row of the group's clients, whatever its status or time.
            List<Guid> clients = ClientsOfGroup(ctx, groupID, withChildren).Select(c => c.x_ID).ToList();
            return ctx.Set<CommandToClientInfo>().Where(c => clients.Contains(c.ClientID));
        }

        private static int ScanCommandCount(ScDataContext ctx, DateTime from, DateTime to, Guid groupID, bool withChildren, bool finished)
        {
            // (Status == Finished) == finished keeps the finished rows when finished is true and
            // every other status when false; the time test uses the per-client row's SendTime,
            // with both ends inclusive, before the join to command types.
            return CommandTypes(ctx, CommandsOfGroup(ctx, groupID, withChildren)
                .Where(c => c.SendTime >= from && c.SendTime <= to && (c.Status == (byte)CommandStatusEnum.Finished) == finished))
                .Count(type => ScanCommands.Contains(type));
        }

        /// <summary>Daily sums of a statistics table (threats or exploits) for a group, per day or per week (Name: the first day).</summary>
        private static IQueryable<SimpleStatisticInfo> Trend<T>(IQueryable<T> rows, Func<T, DateTime> time, Func<T, int> number, bool byWeek)
        {
            // Only the filter before AsEnumerable runs as SQL; grouping and date arithmetic run in
            // memory because they call the delegates. By week, a date moves back by its DayOfWeek,
            // where Sunday is 0, so a Wednesday sample falls under the Sunday three days earlier.
            // Groups are sorted oldest first, and Name is the key formatted by ToShortDateString
            // in the current culture.
            return rows.AsEnumerable()
                .GroupBy(r => byWeek ? time(r).Date.AddDays(-(int)time(r).DayOfWeek) : time(r).Date)
                .OrderBy(g => g.Key)
                .Select(g => new SimpleStatisticInfo { Name = g.Key.ToShortDateString(), Number = g.Sum(number) })
                .AsQueryable();
        }

        private static IQueryable<SimpleStatisticInfo> ThreatTrend(ScDataContext ctx, DateTime from, DateTime to, Guid groupID, bool withChildren, bool byWeek)
        {
            List<Guid> groups = GroupTree(ctx, groupID, withChildren);
            // Statistics rows are matched by their own GroupID against the tree; SampleTime is
            // compared inclusively with from and to.
            return Trend(ctx.Set<ThreatStatisticsInfo>().Where(s => s.SampleTime >= from && s.SampleTime <= to && groups.Contains(s.GroupID.Value)),
                s => s.SampleTime, s => s.DetectionNumber, byWeek);
        }

        private static IQueryable<SimpleStatisticInfo> ExploitTrend(ScDataContext ctx, DateTime from, DateTime to, Guid groupID, bool withChildren, bool byWeek)
        {
            List<Guid> groups = GroupTree(ctx, groupID, withChildren);
            // Same as ThreatTrend but reads ExploitsStatisticsInfo.
            return Trend(ctx.Set<ExploitsStatisticsInfo>().Where(s => s.SampleTime >= from && s.SampleTime <= to && groups.Contains(s.GroupID.Value)),
                s => s.SampleTime, s => s.DetectionNumber, byWeek);
        }

        private static IQueryable<SimpleStatisticInfo> Count(IEnumerable<string> names, bool byNumber)
        {
            // Groups equal names in memory; a null name forms its own entry with a null Name.
            var counts = names.GroupBy(n => n).Select(g => new SimpleStatisticInfo { Name = g.Key, Number = g.Count() });
            // byNumber orders by count descending; otherwise names sort ascending with the default
            // string comparer, which puts null first.
            return (byNumber ? counts.OrderByDescending(s => s.Number) : counts.OrderBy(s => s.Name)).AsQueryable();
        }

        private static IQueryable<T> OfDay<T>(ScDataContext ctx, DateTime day, Guid groupID, bool withChildren) where T : class, IDailyGroupRow
        {
            List<Guid> groups = GroupTree(ctx, groupID, withChildren);
            // day.Date drops the time, so any moment of the day can be passed; only rows stored
            // with a midnight SampleTime match, as Operation_DoClientStatistics writes them.
            return ctx.Set<T>().Where(r => r.SampleTime == day.Date && groups.Contains(r.GroupID));
        }

        private static IQueryable<ClientPMStatisticsInfo> ProductOfDay(ScDataContext ctx, DateTime day, Guid groupID, bool withChildren, bool mbae)
        {
            // All of the day's rows for the tree are loaded and summed in memory; Take(1) turns
            // them into a single result, or into an empty result rather than zeros when no row
            // exists.
            List<OverallSystemStatusStatistics> rows = OfDay<OverallSystemStatusStatistics>(ctx, day, groupID, withChildren).ToList();
            return rows.Take(1).Select(r => new ClientPMStatisticsInfo
            {
                PMEnabled = rows.Sum(x => mbae ? x.MBAEEnabled : x.PMEnabled),
                PMDisabled = rows.Sum(x => mbae ? x.MBAEDisabled : x.PMDisabled),
                PMUnknown = rows.Sum(x => mbae ? x.MBAEUnknown : x.PMUnknown)
            }).AsQueryable();
        }

        private static IQueryable<SimpleStatisticInfo> GroupCounts(ScDataContext ctx, List<Guid> groups)
        {
            Dictionary<Guid, string> names = ctx.Set<ClientGroupInfo>().ToDictionary(g => g.ID, g => g.GroupName);
            // A null GroupID counts under UngroupedClients, and groups null means every group.
            // Only groups holding clients appear, ordered by count descending; a group id with no
            // ClientGroupInfo row gets an empty Name.
            return ctx.Set<ClientInfo>().Select(c => c.GroupID ?? UngroupedClients).AsEnumerable()
                .Where(g => groups == null || groups.Contains(g)).GroupBy(g => g)
                .Select(g => new SimpleStatisticInfo { Name = names.ContainsKey(g.Key) ? names[g.Key] : string.Empty, Number = g.Count() })
                .OrderByDescending(s => s.Number).AsQueryable();
        }

        private static IQueryable<SimpleStatisticInfo> GroupCountsOfDay(IEnumerable<ClientGroupStatistics> rows)
        {
            // Groups with zero clients are dropped and the rest ordered by ClientNumber
            // descending. Each snapshot row counts a group's direct members only, so a parent's
            // figure excludes its children.
            return rows.Where(r => r.ClientNumber > 0).OrderByDescending(r => r.ClientNumber)
                .Select(r => new SimpleStatisticInfo { Name = r.GroupName, Number = r.ClientNumber }).AsQueryable();
        }

        #endregion

        #region threat and exploit statistics

        /// <summary>
        /// SampleTime must equal day exactly, with no .Date applied as in OfDay, so a midnight
        /// value is needed to match snapshot rows.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, IQueryable<ThreatStatisticsInfo>> CompiledQuery_GetThreatStatisticsInfoByGroupID =
            (ctx, day, groupID) => ctx.Set<ThreatStatisticsInfo>().Where(s => s.SampleTime == day && s.GroupID == groupID);

        public static readonly Func<ScDataContext, DateTime, Guid, IQueryable<ExploitsStatisticsInfo>> CompiledQuery_GetExploitStatisticsInfoByGroupID =
            (ctx, day, groupID) => ctx.Set<ExploitsStatisticsInfo>().Where(s => s.SampleTime == day && s.GroupID == groupID);

        public static readonly Func<ScDataContext, DateTime, IQueryable<ThreatStatisticsInfo>> CompiledQuery_GetThreatStatisticsInfoByDate =
            (ctx, day) => ctx.Set<ThreatStatisticsInfo>().Where(s => s.SampleTime == day);

        public static readonly Func<ScDataContext, DateTime, IQueryable<ExploitsStatisticsInfo>> CompiledQuery_GetExploitsStatisticsInfoByDate =
            (ctx, day) => ctx.Set<ExploitsStatisticsInfo>().Where(s => s.SampleTime == day);

        /// <summary>The last seven days of detections (all groups), oldest first.</summary>
        public static readonly Func<ScDataContext, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetThreatDetectionStatistics =
            ctx => Trend(ctx.Set<ThreatStatisticsInfo>().Where(s => s.SampleTime >= DateTime.Today.AddDays(-6)), s => s.SampleTime, s => s.DetectionNumber, false);

        /// <summary>
        /// Same window as the detection query, today and the six days before by local
        /// DateTime.Today, but sums CorrectionNumber; only a lower bound is applied.
        /// </summary>
        public static readonly Func<ScDataContext, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetThreatCorrectionStatistics =
            ctx => Trend(ctx.Set<ThreatStatisticsInfo>().Where(s => s.SampleTime >= DateTime.Today.AddDays(-6)), s => s.SampleTime, s => s.CorrectionNumber, false);

        /// <summary>
        /// Per calendar day; the ByWeek variant below groups into weeks starting on Sunday.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetThreatDetectionStatisticsByDay =
            (ctx, from, to, groupID, withChildren) => ThreatTrend(ctx, from, to, groupID, withChildren, false);

        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetThreatDetectionStatisticsByWeek =
            (ctx, from, to, groupID, withChildren) => ThreatTrend(ctx, from, to, groupID, withChildren, true);

        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetExploitsDetectionStatisticsByDay =
            (ctx, from, to, groupID, withChildren) => ExploitTrend(ctx, from, to, groupID, withChildren, false);

        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetExploitsDetectionStatisticsByWeek =
            (ctx, from, to, groupID, withChildren) => ExploitTrend(ctx, from, to, groupID, withChildren, true);

        /// <summary>
        /// Not group-scoped: counts every client's logs of one threat level since the given moment,
        /// per ThreatName, most frequent first; ties come back in no defined order.
        /// </summary>
        public static readonly Func<ScDataContext, ThreatLevelEnum, DateTime, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetThreatStatisticsByLevel =
            (ctx, level, since) => ctx.Set<ClientSecurityLogInfo>().Where(l => l.ThreatLevel == (byte)level && l.Time >= since)
                .GroupBy(l => l.ThreatName).Select(g => new SimpleStatisticInfo { Name = g.Key, Number = g.Count() }).OrderByDescending(s => s.Number);

        /// <summary>
        /// Non-exploit logs of the group tree, grouped by threat name and ranked by Top.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetThreatStatisticsByDate =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, false).GroupBy(l => l.ThreatName), top);

        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetExploitsStatisticsByDate =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, true).GroupBy(l => l.ThreatName), top);

        /// <summary>
        /// Exploit logs ranked by Application; Top's ThreatStatisticInfo is then reshaped into
        /// SimpleStatisticInfo, keeping its order.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetApplicationStatisticsByDate =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, true).GroupBy(l => l.Application), top)
                .Select(s => new SimpleStatisticInfo { Name = s.Name, Number = s.Number });

        /// <summary>
        /// Hosts ranked by their non-exploit log count, grouped by the HostName stored on each log
        /// row, so the same machine logged under two names counts as two entries.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetMostAlertClient2 =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, false).GroupBy(l => l.HostName), top);

        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetMostExploitsClient2 =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, true).GroupBy(l => l.HostName), top);

        /// <summary>
        /// Ranks logon users by their non-exploit log count within the group tree.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetMostAlertUser =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, false).GroupBy(l => l.LogonUser), top);

        public static readonly Func<ScDataContext, DateTime, DateTime, int, Guid, bool, IQueryable<ThreatStatisticInfo>> CompiledQuery_GetMostExploitsUser =
            (ctx, from, to, top, groupID, withChildren) => Top(LogsOfGroup(ctx, from, to, groupID, withChildren, true).GroupBy(l => l.LogonUser), top);

        private static IQueryable<ThreatOnMachineStatisticsInfo> ThreatOnMachine(ScDataContext ctx, string threat, string hostName, DateTime from, DateTime to)
        {
            // Grouping is by ClientID, so a client logged under several host names appears once,
            // showing the greatest name string and its latest detection time. A null hostName
            // disables the name filter; otherwise it becomes a LIKE substring test, where % or _
            // inside hostName act as wildcards.
            return ctx.Set<ClientSecurityLogInfo>()
                .Where(l => l.ThreatName == threat && l.Time >= from && l.Time <= to && (hostName == null || EF.Functions.Like(l.HostName, "%" + hostName + "%")))
                .GroupBy(l => l.ClientID)
                .Select(g => new ThreatOnMachineStatisticsInfo { ClientID = g.Key, HostName = g.Max(l => l.HostName), ThreatName = threat, Number = g.Count(), LastDetectionTime = g.Max(l => l.Time) })
                .OrderByDescending(s => s.Number).ThenBy(s => s.HostName);
        }

        /// <summary>
        /// Pages are 1-based: page 1 with rows 20 skips 0 and takes 20, and page 3 skips 40.
        /// </summary>
        public static readonly Func<ScDataContext, string, DateTime, DateTime, int, int, IQueryable<ThreatOnMachineStatisticsInfo>> CompiledQuery_GetThreatOnMachineStatistics1 =
            (ctx, threat, from, to, page, rows) => ThreatOnMachine(ctx, threat, null, from, to).Skip((page - 1) * rows).Take(rows);

        public static readonly Func<ScDataContext, string, string, DateTime, DateTime, int, int, IQueryable<ThreatOnMachineStatisticsInfo>> CompiledQuery_GetThreatOnMachineStatistics2 =
            (ctx, threat, hostName, from, to, page, rows) => ThreatOnMachine(ctx, threat, hostName, from, to).Skip((page - 1) * rows).Take(rows);

        /// <summary>
        /// Counts the grouped rows, that is the distinct clients, which gives the total for the
        /// paged query above.
        /// </summary>
        public static readonly Func<ScDataContext, string, DateTime, DateTime, int> CompiledQuery_GetThreatOnMachineCount1 =
            (ctx, threat, from, to) => ThreatOnMachine(ctx, threat, null, from, to).Count();

        public static readonly Func<ScDataContext, string, string, DateTime, DateTime, int> CompiledQuery_GetThreatOnMachineCount2 =
            (ctx, threat, hostName, from, to) => ThreatOnMachine(ctx, threat, hostName, from, to).Count();

        #endregion

        #region commands

        /// <summary>
        /// Finished scan rows of the group's clients whose per-client SendTime lies in the range.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, int> CompiledQuery_GetCompletedScanCommandNumber =
            (ctx, from, to, groupID, withChildren) => ScanCommandCount(ctx, from, to, groupID, withChildren, true);

        /// <summary>
        /// Any status other than Finished counts as in progress.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, int> CompiledQuery_GetInProgressScanCommandNumber =
            (ctx, from, to, groupID, withChildren) => ScanCommandCount(ctx, from, to, groupID, withChildren, false);

        /// <summary>
        /// Not time-limited: every unfinished scan row of this one client.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, int> CompiledQuery_GetScanCommandInfoByClientId =
            (ctx, clientID) => CommandTypes(ctx, UnfinishedCommands(ctx).Where(c => c.ClientID == clientID))
                .Count(type => ScanCommands.Contains(type));

        /// <summary>
        /// Counts per-client rows, not commands: one command sent to five clients counts five.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, int> CompiledQuery_GetFinishCommandNumber =
            (ctx, groupID, withChildren) => CommandsOfGroup(ctx, groupID, withChildren).Count(c => c.Status == (byte)CommandStatusEnum.Finished);

        public static readonly Func<ScDataContext, Guid, bool, int> CompiledQuery_GetUnFinishCommandNumber =
            (ctx, groupID, withChildren) => CommandsOfGroup(ctx, groupID, withChildren).Count(c => c.Status != (byte)CommandStatusEnum.Finished);

        /// <summary>
        /// Filters on the CommandInfo SendTime after the join, unlike ScanCommandCount, which uses
        /// the per-client row's time; one result per unfinished client row, ordered by CommandID.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<ClientCommandStatisticInfo>> CompiledQuery_GetNoCompletedCommandClientStatistics =
            (ctx, from, to, groupID, withChildren) => CommandsOfGroup(ctx, groupID, withChildren)
                .Where(c => c.Status != (byte)CommandStatusEnum.Finished)
                .Join(ctx.Set<CommandInfo>(), c => c.CommandID, command => command.ID,
                    (c, command) => new ClientCommandStatisticInfo { CommandID = command.ID, CommandType = command.CommandType, HostName = c.HostName, SendTime = command.SendTime, Status = c.Status })
                .Where(s => s.SendTime >= from && s.SendTime <= to)
                .OrderBy(s => s.CommandID);

        #endregion

        #region clients

        /// <summary>
        /// Counts clients in all groups that have reported any product version and whose status is
        /// not Deploying.
        /// </summary>
        public static readonly Func<ScDataContext, int> CompiledQuery_GetDeployedClient =
            ctx => ctx.Set<ClientInfo>().Count(c => (c.ClientVersion != null || c.MbamVersion != null || c.MbaeVersion != null || c.MbrwVersion != null)
                && c.x_Status != (byte)ClientStatusEnum.Deploying);

        /// <summary>
        /// Exact DatabaseVersion match among the clients of the tree.
        /// </summary>
        public static readonly Func<ScDataContext, string, Guid, bool, int> CompiledQuery_GetClientInfoByDBVersion =
            (ctx, version, groupID, withChildren) => ClientsOfGroup(ctx, groupID, withChildren).Count(c => c.DatabaseVersion == version);

        /// <summary>
        /// Versions are fetched as a list and counted in memory, sorted as strings, so "10" comes
        /// before "9".
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientDatabaseVersionStatistics =
            (ctx, groupID, withChildren) => Count(ClientsOfGroup(ctx, groupID, withChildren).Select(c => c.DatabaseVersion).ToList(), false);

        /// <summary>
        /// Same counts, ordered by number of clients descending.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientDatabaseVersionStatisticsbyclientNumber =
            (ctx, groupID, withChildren) => Count(ClientsOfGroup(ctx, groupID, withChildren).Select(c => c.DatabaseVersion).ToList(), true);

        /// <summary>
        /// Clients without a policy id are skipped; counting by policy name and version happens in
        /// SQL.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<ClientPolicyStatisticInfo>> CompiledQuery_GetClientPolicyVersionStatistics =
            (ctx, groupID, withChildren) => ClientsOfGroup(ctx, groupID, withChildren).Where(c => c.x_PolicyID != null)
                .GroupBy(c => new { c.x_PolicyName, c.x_PolicyVersion })
                .Select(g => new ClientPolicyStatisticInfo { PolicyName = g.Key.x_PolicyName, PolicyVersion = g.Key.x_PolicyVersion, Number = g.Count() })
                .OrderBy(s => s.PolicyName).ThenBy(s => s.PolicyVersion);

        /// <summary>
        /// Each client of the tree is loaded and classified in memory by ProductFlag, giving up to
        /// three entries named "", "False" and "True", in that order.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientPMStatistics =
            (ctx, groupID, withChildren) => Count(ClientsOfGroup(ctx, groupID, withChildren).AsEnumerable().Select(c => ProductFlag(c, MbamVersion(c))), false);

        /// <summary>
        /// Same classification, but on MbaeVersion alone.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetMBAEClientStatistics =
            (ctx, groupID, withChildren) => Count(ClientsOfGroup(ctx, groupID, withChildren).AsEnumerable().Select(c => ProductFlag(c, c.MbaeVersion)), false);

        /// <summary>
        /// Current clients per group of the tree, each group counting only its direct members.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientGroupStatistics =
            (ctx, groupID, withChildren) => GroupCounts(ctx, GroupTree(ctx, groupID, withChildren));

        /// <summary>
        /// All groups, largest first, then Take(top) in memory.
        /// </summary>
        public static readonly Func<ScDataContext, int, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetTopClientGroupStatistics =
            (ctx, top) => GroupCounts(ctx, null).Take(top);

        /// <summary>
        /// Not group-scoped: samples of every group summed per SampleTime.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, IQueryable<OnlineClientStatisticInfo>> CompiledQuery_GetAllClientStatusStatistics =
            (ctx, from, to) => ClientStatus(ctx.Set<ClientStatusStatisticsInfo>().Where(s => s.SampleTime >= from && s.SampleTime <= to));

        /// <summary>The samples between from and to (the last `hours` hours) of the group's clients.</summary>
        public static readonly Func<ScDataContext, DateTime, DateTime, Guid, bool, int, IQueryable<OnlineClientStatisticInfo>> CompiledQuery_GetClientStatusStatistics =
            (ctx, from, to, groupID, withChildren, hours) =>
            {
                List<Guid> groups = GroupTree(ctx, groupID, withChildren);
                // Samples are matched by their GroupID against the tree and then summed per sample
                // time by ClientStatus.
                return ClientStatus(ctx.Set<ClientStatusStatisticsInfo>().Where(s => s.SampleTime >= from && s.SampleTime <= to && groups.Contains(s.GroupID)));
            };

        private static IQueryable<OnlineClientStatisticInfo> ClientStatus(IQueryable<ClientStatusStatisticsInfo> samples)
        {
            // One row per distinct SampleTime, oldest first; for example, groups A and B sampled
            // at the same time with 3 and 4 online give one row with OnlineClientNumber 7.
            return samples.GroupBy(s => s.SampleTime).Select(g => new OnlineClientStatisticInfo
            {
                SampleTime = g.Key,
                OnlineClientNumber = g.Sum(s => s.OnlineClientNumber),
                OfflineClientNumber = g.Sum(s => s.OfflineClientNumber),
                ScanningClientNumber = g.Sum(s => s.ScanningClientNumber)
            }).OrderBy(s => s.SampleTime);
        }

        #endregion

        #region daily snapshots

        /// <summary>Writes the day's snapshot of every group (the rows of that day are replaced); the client numbers are counted here.</summary>
        public static readonly Action<ScDataContext, DateTime, int, int, string, XElement> Operation_DoClientStatistics =
            (ctx, date, clientNumber, onlineClientNumber, serverStatus, serverInfo) =>
            {
                // Every snapshot row uses the date at midnight, the key that the deletes below and
                // OfDay match on.
                DateTime day = date.Date;
                // The day's old rows in all four tables are deleted at once by ExecuteDelete,
                // while the new rows are only added to the context; they reach the database when
                // the caller saves, so until then, or if the save fails, the day has no snapshot.
                ctx.Set<OverallSystemStatusStatistics>().Where(s => s.SampleTime == day).ExecuteDelete();
                ctx.Set<ClientGroupStatistics>().Where(s => s.SampleTime == day).ExecuteDelete();
                ctx.Set<ClientPolicyStatistics>().Where(s => s.SampleTime == day).ExecuteDelete();
                ctx.Set<ClientSignatureStatistics>().Where(s => s.SampleTime == day).ExecuteDelete();

                // Clients, command statuses and policy names are loaded once and reused for every
                // group, so the loop issues no query per group.
                List<ClientInfo> clients = ctx.Set<ClientInfo>().ToList();
                var commands = ctx.Set<CommandToClientInfo>().Select(c => new { c.ClientID, c.Status }).ToList();
                Dictionary<Guid, string> policies = ctx.Set<PolicyEntity>().ToDictionary(p => p.ID, p => p.Name);
                // The newest signature version comes from the MiscInfo record at this fixed id;
                // when it is missing, ClientWithLatestUpdate is 0 for every group.
                SignatureConfigInfo signature = MiscContent<SignatureConfigInfo>(ctx, new Guid("7ec74c3e-c4e7-49a0-9d9c-1a37b8d7e07c")).FirstOrDefault();
                string latest = signature == null ? null : signature.Version;

                // Every group gets rows, empty groups included; clients whose GroupID matches no
                // group are not counted anywhere.
                foreach (ClientGroupInfo group in ctx.Set<ClientGroupInfo>().ToList())
                {
                    // Direct members only; a null GroupID is treated as UngroupedClients.
                    List<ClientInfo> members = clients.Where(c => (c.GroupID ?? UngroupedClients) == group.ID).ToList();
                    HashSet<Guid> ids = new HashSet<Guid>(members.Select(c => c.x_ID));
                    var memberCommands = commands.Where(c => ids.Contains(c.ClientID)).ToList();
                    // ClientNumber skips Disable clients and OnlineClientNumber also skips Offline
                    // ones; for members Online, Offline and Disable this gives 2 and 1. Both
                    // Unknown counters hold the unregistered count, and every group's row repeats
                    // the same server status and info.
                    ctx.Add(new OverallSystemStatusStatistics
                    {
                        SampleTime = day, GroupID = group.ID, ServerStatus = serverStatus, ServerInfo = serverInfo,
                        ClientNumber = members.Count(c => c.x_Status != (byte)StatusEnum.Disable),
                        OnlineClientNumber = members.Count(c => c.x_Status != (byte)StatusEnum.Disable && c.x_Status != (byte)StatusEnum.Offline),
                        ClientWithLatestUpdate = latest == null ? 0 : members.Count(c => c.DatabaseVersion == latest),
                        CommandCompleted = memberCommands.Count(c => c.Status == (byte)CommandStatusEnum.Finished),
                        TotalCommand = memberCommands.Count,
                        PMEnabled = members.Count(c => ProductFlag(c, MbamVersion(c)) == bool.TrueString),
                        PMDisabled = members.Count(c => ProductFlag(c, MbamVersion(c)) == bool.FalseString),
                        PMUnknown = members.Count(IsUnregistered),
                        MBAEEnabled = members.Count(c => ProductFlag(c, c.MbaeVersion) == bool.TrueString),
                        MBAEDisabled = members.Count(c => ProductFlag(c, c.MbaeVersion) == bool.FalseString),
                        MBAEUnknown = members.Count(IsUnregistered)
                    });
                    // Unlike ClientNumber above, this counts all members, disabled ones included.
                    ctx.Add(new ClientGroupStatistics { SampleTime = day, GroupID = group.ID, GroupName = group.GroupName, ClientNumber = members.Count });
                    // One row per distinct DatabaseVersion among the members, null included.
                    foreach (var version in members.GroupBy(c => c.DatabaseVersion))
                    {
                        ctx.Add(new ClientSignatureStatistics { SampleTime = day, GroupID = group.ID, DatabaseVersion = version.Key, ClientNumber = version.Count() });
                    }
                    // Applied policies are keyed by id, name and version; pending assignments get
                    // separate rows below with only PendingNumber set.
                    foreach (var policy in members.Where(c => c.x_PolicyID != null).GroupBy(c => new { c.x_PolicyID, c.x_PolicyName, c.x_PolicyVersion }))
                    {
                        ctx.Add(new ClientPolicyStatistics
                        {
                            SampleTime = day, GroupID = group.ID, PolicyID = policy.Key.x_PolicyID, PolicyName = policy.Key.x_PolicyName,
                            PolicyVersion = policy.Key.x_PolicyVersion, ClientNumber = policy.Count()
                        });
                    }
                    // A pending policy whose id no longer has a PolicyEntity is skipped, since its
                    // name is looked up in policies.
                    foreach (var pending in members.Where(c => c.x_NewPolicyID != null && policies.ContainsKey(c.x_NewPolicyID.Value)).GroupBy(c => c.x_NewPolicyID.Value))
                    {
                        ctx.Add(new ClientPolicyStatistics { SampleTime = day, GroupID = group.ID, PolicyID = pending.Key, PolicyName = policies[pending.Key], PendingNumber = pending.Count() });
                    }
                }
            };

        /// <summary>
        /// Takes the ServerInfo of one row of that day, whichever the database returns first;
        /// Operation_DoClientStatistics writes the same ServerInfo on every group's row.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, IQueryable<ServerSystemStatusInfo>> CompiledQuery_GetServerSystemInfoByDate =
            (ctx, day, groupID) => Materialize(ctx.Set<OverallSystemStatusStatistics>().Where(s => s.SampleTime == day.Date && s.ServerInfo != null).Take(1),
                s => ModelXml.FromXElement<ServerSystemStatusInfo>(s.ServerInfo));

        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<OverallSystemInfo>> CompiledQuery_GetOverallSystemInfoByDate =
            (ctx, day, groupID, withChildren) =>
            {
                // ServerStatus comes from the first row and the three counters are summed over all
                // rows of the tree; no rows gives an empty result.
                List<OverallSystemStatusStatistics> rows = OfDay<OverallSystemStatusStatistics>(ctx, day, groupID, withChildren).ToList();
                return rows.Take(1).Select(r => new OverallSystemInfo
                {
                    ServerStatus = r.ServerStatus,
                    ClientWithLatestUpdate = rows.Sum(x => x.ClientWithLatestUpdate),
                    CommandCompleted = rows.Sum(x => x.CommandCompleted),
                    TotalCommand = rows.Sum(x => x.TotalCommand)
                }).AsQueryable();
            };

        /// <summary>
        /// Reads the PM columns of the snapshot; the MBAE variant below reads the MBAE columns.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<ClientPMStatisticsInfo>> CompiledQuery_GetClientPMStatisticsByDate =
            (ctx, day, groupID, withChildren) => ProductOfDay(ctx, day, groupID, withChildren, false);

        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<ClientPMStatisticsInfo>> CompiledQuery_GetMBAEClientStatisticsByDate =
            (ctx, day, groupID, withChildren) => ProductOfDay(ctx, day, groupID, withChildren, true);

        /// <summary>
        /// Snapshot-based counterpart of CompiledQuery_GetClientGroupStatistics, limited to the
        /// tree.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientGroupStatisticsByDate =
            (ctx, day, groupID, withChildren) => GroupCountsOfDay(OfDay<ClientGroupStatistics>(ctx, day, groupID, withChildren));

        /// <summary>
        /// All groups of the day are loaded with ToList, so ordering and Take run in memory.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, int, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetTopClientGroupStatisticsByDate =
            (ctx, day, top) => GroupCountsOfDay(ctx.Set<ClientGroupStatistics>().Where(r => r.SampleTime == day.Date).ToList()).Take(top);

        private static IQueryable<SimpleStatisticInfo> SignaturesOfDay(ScDataContext ctx, DateTime day, Guid groupID, bool withChildren, bool byNumber)
        {
            // Sums the per-group ClientNumber per DatabaseVersion in SQL; for example, two groups
            // with 3 and 5 clients on one version give 8.
            var counts = OfDay<ClientSignatureStatistics>(ctx, day, groupID, withChildren)
                .GroupBy(r => r.DatabaseVersion).Select(g => new SimpleStatisticInfo { Name = g.Key, Number = g.Sum(r => r.ClientNumber) });
            // byNumber sorts by total descending, otherwise by version name ascending.
            return byNumber ? counts.OrderByDescending(s => s.Number) : counts.OrderBy(s => s.Name);
        }

        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientSignatureStatisticsByDate =
            (ctx, day, groupID, withChildren) => SignaturesOfDay(ctx, day, groupID, withChildren, false);

        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<SimpleStatisticInfo>> CompiledQuery_GetClientSignatureStatisticsByDateandClientNumber =
            (ctx, day, groupID, withChildren) => SignaturesOfDay(ctx, day, groupID, withChildren, true);

        /// <summary>
        /// Only applied-policy rows (ClientNumber &gt; 0) count, so pending-only rows drop out;
        /// totals are per name and version across the tree.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<ClientPolicyStatisticInfo>> CompiledQuery_GetClientPolicyStatisticsByDate =
            (ctx, day, groupID, withChildren) => OfDay<ClientPolicyStatistics>(ctx, day, groupID, withChildren)
                .Where(r => r.ClientNumber > 0).GroupBy(r => new { r.PolicyName, r.PolicyVersion })
                .Select(g => new ClientPolicyStatisticInfo { PolicyName = g.Key.PolicyName, PolicyVersion = g.Key.PolicyVersion, Number = g.Sum(r => r.ClientNumber) })
                .OrderBy(s => s.PolicyName).ThenBy(s => s.PolicyVersion);

        /// <summary>
        /// Grouped by name only, so all versions of a policy merge; DeployedNumber sums the applied
        /// rows and UndeployedNumber the pending rows.
        /// </summary>
        public static readonly Func<ScDataContext, DateTime, Guid, bool, IQueryable<ClientPolicyDeploymentStatisticsInfo>> CompiledQuery_GetClientPolicyDeploymentStatisticsByDate =
            (ctx, day, groupID, withChildren) => OfDay<ClientPolicyStatistics>(ctx, day, groupID, withChildren)
                .GroupBy(r => r.PolicyName)
                .Select(g => new ClientPolicyDeploymentStatisticsInfo { Name = g.Key, DeployedNumber = g.Sum(r => r.ClientNumber), UndeployedNumber = g.Sum(r => r.PendingNumber) })
                .OrderBy(s => s.Name);

        #endregion
    }
}
