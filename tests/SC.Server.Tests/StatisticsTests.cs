/*
 * Checks BusinessFacade's statistics and maintenance calls against a known set of clients and
 * security log entries in a fresh TestDatabase. Seed builds the groups and four clients, and Log
 * adds entries. Expected results are Name=Number strings, compared in order by Is and Numbers. A
 * group argument and a boolean together set the scope: Sales with true covers PC-01, PC-02 and
 * PC-04, with false only PC-01 and PC-04. Other tests cover status sampling, daily snapshots,
 * cleanup retention and database validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SC.Common;
using SC.Server.Business;
using SC.Server.DataAccess;
using SC.Server.Model;
using SC.Server.WindowsService;
using Xunit;
using static SC.Server.Tests.TestData;

namespace SC.Server.Tests
{
    public class StatisticsTests
    {
        private const ThreatLevelEnum Minor = ThreatLevelEnum.Minor, Moderate = ThreatLevelEnum.Moderate;
        /// <summary>
        /// xUnit builds a new class instance per test, so this facade and the fields filled by Seed
        /// are fresh in each test.
        /// </summary>
        private readonly BusinessFacade f = new BusinessFacade("tester", "127.0.0.1");
        private Guid sales, east;
        private ClientInfo pc1, pc2, pc3, pc4;

        /// <summary>Groups Sales > East; PC-01 and PC-04 in Sales, PC-02 in East, PC-03 ungrouped.</summary>
        private void Seed()
        {
            sales = NewGroup(f, "Sales", AllClients);
            east = NewGroup(f, "East", sales);
            pc1 = Client("PC-01", sales, "2024.1", "1.1");
            pc2 = Client("PC-02", east, "2024.2", null);
            pc3 = Client("PC-03", null, "2024.2", null);
            pc4 = Client("PC-04", sales, "2024.2", null);
        }

        private ClientInfo Client(string host, Guid? group, string dbVersion, string mbae)
        {
            char n = host.Last();
            ClientInfo client = NewClient(host, "10.0.0." + n, group, "corp");
            client.CurrentLogonUser = "user" + n;
            client.MbaeVersion = mbae;
            client.DatabaseVersion = dbVersion;
            return Register(f, client);
        }

        /// <summary>
        /// The defaults make an unresolved Critical Trojan.A entry from source MBAM with no
        /// application; calls override only what a case needs.
        /// </summary>
        private void Log(ClientInfo client, DateTime time, string threat = "Trojan.A", ThreatLevelEnum level = ThreatLevelEnum.Critical, bool resolved = false, string source = "MBAM", string application = "")
        {
            f.AddSecurityLog(new ClientSecurityLogInfo
            {
                ClientID = client.x_ID, HostName = client.HostName, LogonUser = client.CurrentLogonUser, Time = time, ThreatName = threat, ThreatLevel = (byte)level,
                IsResolved = resolved, Source = source, Application = application, ApplicationFullPath = "", Description = "", Payload = "", PayloadProc = ""
            }, client);
        }

        /// <summary>
        /// Turns each row into name=number and compares the whole sequence, so order and row count
        /// matter as well as values.
        /// </summary>
        private static void Numbers<T>(IEnumerable<T> rows, Func<T, string> name, Func<T, int> number, params string[] expected)
        {
            Assert.Equal(expected, rows.Select(r => name(r) + "=" + number(r)));
        }

        /// <summary>Name=Number of SimpleStatisticInfo or ThreatStatisticInfo rows, in order.</summary>
        private static void Is(IEnumerable<dynamic> rows, params string[] expected)
        {
            // dynamic lets one helper read Name and Number from any row type that has them.
            Assert.Equal(expected, rows.Select(r => (string)(r.Name + "=" + r.Number)));
        }

        [Fact]
        public void DashboardCountsThreatsPerGroupClientUserAndDay()
        {
            using (new TestDatabase())
            {
                Seed();
                // The two-hour window around now excludes the entry logged three days back.
                DateTime now = DateTime.Now.AddMinutes(-1), from = now.AddHours(-1), to = now.AddHours(1);
                Log(pc1, now);
                Log(pc1, now, resolved: true);
                Log(pc1, now, "Worm.B", Minor);
                Log(pc2, now, resolved: true);
                Log(pc2, now, "Exploit.X", Moderate, source: "MBAE", application: "iexplore.exe");
                Log(pc3, now, "Worm.B", Minor);
                Log(pc1, now.AddDays(-3));

                // Sales with subgroups gives Trojan.A = 3: PC-01's two entries, resolved or not,
                // plus PC-02's in East. PC-03 is outside the group, leaving Worm.B=1.
                Is(f.GetTop10Threat(from, to, 10, sales, true), "Trojan.A=3", "Worm.B=1");
                // Starting four days back brings in the old PC-01 entry, 3 + 1 = 4, and the limit
                // of 1 keeps only the top threat.
                Is(f.GetTop10Threat(now.AddDays(-4), to, 1, AllClients, true), "Trojan.A=4");
                Is(f.GetTop10Exploits(from, to, 10, AllClients, true), "Exploit.X=1");
                Is(f.GetTop10Application(from, to, 10, AllClients, true), "iexplore.exe=1");
                // PC-01 has three entries in the window. PC-02 counts 1, because its MBAE exploit
                // entry is not counted here. The limit of 2 drops PC-03.
                Is(f.GetTop10ClientWithMostAlerts(from, to, 2, AllClients, true), "PC-01=3", "PC-02=1");
                Is(f.GetTop10UserWithMostAlerts(from, to, 10, east, true), "user2=1");
                Is(f.GetTop10UserWithMostExploits(from, to, 10, east, true), "user2=1");

                // Last 24 hours split by level: Trojan.A 3, Worm.B 2 (PC-01 and PC-03) and the
                // Moderate exploit 1.
                SimpleThreatStatisticInfo last24 = f.GetThreatDetectedIn24Hours();
                Is(last24.CriticalThreat, "Trojan.A=3");
                Is(last24.MinorThreat, "Worm.B=2");
                Is(last24.ModerateThreat, "Exploit.X=1");

                MachineStatisticsByThreatFilter filter = new MachineStatisticsByThreatFilter { ThreatName = "Trojan.A", StartTime = now.AddDays(-4), EndTime = to };
                // Trojan.A over four days per machine is PC-01 3 and PC-02 1. Page 2 with one row
                // per page holds only PC-02.
                Numbers(f.GetThreatOnMachineStatistics(filter, 1, 10), s => s.HostName, s => s.Number, "PC-01=3", "PC-02=1");
                Numbers(f.GetThreatOnMachineStatistics(filter, 2, 1), s => s.HostName, s => s.Number, "PC-02=1");
                Assert.Equal(2, f.GetThreatOnMachineCount(filter));
                // The lower-case filter still matches PC-02, so host name matching ignores case.
                filter.HostName = "pc-02";
                Assert.Equal(1, f.GetThreatOnMachineCount(filter));

                // Row names are dates in the current culture's short format, so the expected keys
                // are built the same way.
                string today = now.Date.ToShortDateString(), old = now.Date.AddDays(-3).ToShortDateString(), next = now.Date.AddDays(1).ToShortDateString();
                Is(f.GetThreatDetectionTrend(), old + "=1", today + "=5", next + "=3");
                Is(f.GetThreatCorrectionTrend(), old + "=0", today + "=2", next + "=1");
                Assert.Equal(4, f.GetDeployedClient());

                ServerSystemStatusInfo server = f.GetServerSystemStatus(DateTime.Today, Guid.Empty);
                // Memory, disk space and OS depend on the machine, so only their presence is
                // checked.
                Assert.True(server.PhysicalMemory > 0 && server.SystemDiskSpace > 0 && !string.IsNullOrEmpty(server.OS));
            }
        }

        private static string Policy(ClientPolicyStatisticInfo s)
        {
            return s.PolicyName + "/" + s.PolicyVersion;
        }

        private static long Count<T>() where T : class
        {
            return DataAccessHelper.GetCount(ctx => ctx.Set<T>().Count());
        }

        [Fact]
        public void StatisticsCountCommandsTrendsVersionsPoliciesAndGroups()
        {
            using (new TestDatabase())
            {
                Seed();
                List<Guid> ids;
                // FullScan goes to PC-01, FullScan to PC-02, and UpdateDatabase to PC-02 and
                // PC-03; only PC-01's command is then finished.
                f.SendCommand(CommandTypeEnum.FullScan, false, null, new[] { pc1 }, out ids);
                f.SendCommand(CommandTypeEnum.FullScan, false, null, new[] { pc2 }, out ids);
                f.SendCommand(CommandTypeEnum.UpdateDatabase, false, null, new[] { pc2, pc3 }, out ids);
                ClientCommandInfo sent = f.GetNewCommandByClientID(pc1.x_ID).Single();
                f.FinishCommand(pc1.x_ID, CommandTypeEnum.FullScan, sent.ClientCommandID, DateTime.Now, DateTime.Now, 0, "");
                DateTime from = DateTime.Now.AddHours(-1), to = DateTime.Now.AddHours(1);

                Numbers(f.GetCommandStatistics(from, to, AllClients, true), c => c.IsFinished.ToString(), c => c.Number, "True=1", "False=1");
                // Sales without subgroups means PC-01 and PC-04. PC-01's finished command gives
                // True=1, and PC-04 had none, so False=0.
                Numbers(f.GetCommandStatistics(from, to, sales, false), c => c.IsFinished.ToString(), c => c.Number, "True=1", "False=0");
                Numbers(f.GetNoCompletedCommandClient(from, to, AllClients, true), c => c.HostName + "/" + c.CommandType, c => (int)c.CommandID, "PC-02/1=1", "PC-02/3=2", "PC-03/3=2");
                OverallSystemInfo overall = f.GetOverallSystemInfo(DateTime.Today, "2024.2", sales, true);
                // Sales with subgroups: PC-02 and PC-04 are on 2024.2, giving 2, and one of the
                // three commands to PC-01 and PC-02 is completed.
                Assert.Equal(new[] { 2, 1, 3 }, new[] { overall.ClientWithLatestUpdate, overall.CommandCompleted, overall.TotalCommand });

                // 15 May 2024 is a Wednesday, so the later entries fall on Thursday and the
                // following Monday.
                DateTime wed = new DateTime(2024, 5, 15, 10, 0, 0);
                Log(pc1, wed);
                Log(pc2, wed);
                Log(pc3, wed.AddDays(1), "Worm.B", Minor);
                Log(pc4, wed.AddDays(5), "Worm.B", Minor);
                Log(pc2, wed.AddDays(5), "Exploit.X", Moderate, source: "MBAE", application: "winword.exe");
                Func<int, string> day = d => wed.Date.AddDays(d).ToShortDateString();
                DateTime mayFirst = new DateTime(2024, 5, 1), mayLast = new DateTime(2024, 5, 31);
                // Wednesday has PC-01 and PC-02 (2), Thursday PC-03 (1) and Monday PC-04's Worm.B
                // (1). PC-02's exploit that Monday is not counted here.
                Is(f.GetThreatDetectionStatisticsByDay(mayFirst, mayLast, AllClients, true), day(0) + "=2", day(1) + "=1", day(5) + "=1");
                Is(f.GetThreatDetectionStatisticsByDay(mayFirst, wed.Date.AddDays(4), sales, false), day(0) + "=1");
                // Weeks are keyed by their Sunday: 12 May (day -3) holds Wednesday and Thursday, 3
                // entries, and 19 May (day 4) holds Monday's 1.
                Is(f.GetThreatDetectionStatisticsByWeek(mayFirst, mayLast, AllClients, true), day(-3) + "=3", day(4) + "=1");
                // PC-02's Monday exploit counts for Sales through East.
                Is(f.GetExploitsDetectionStatisticsByDay(mayFirst, mayLast, sales, true), day(5) + "=1");

                // With 0, the expected rows run by version. With 1 they run by count, largest
                // first: Sales and East hold two clients on 2024.2 and one on 2024.1.
                Is(f.GetClientDatabaseVersionStatistics(0, AllClients, true), "2024.1=1", "2024.2=3");
                Is(f.GetClientDatabaseVersionStatistics(1, sales, true), "2024.2=2", "2024.1=1");
                Guid standard = Guid.NewGuid(), strict = Guid.NewGuid();
                f.UpdateClientPolicy(pc1.x_ID, standard, "Standard", 3);
                f.UpdateClientPolicy(pc2.x_ID, standard, "Standard", 3);
                f.UpdateClientPolicy(pc4.x_ID, standard, "Standard", 2);
                f.UpdateClientPolicy(pc3.x_ID, strict, "Strict", 1);
                // PC-04 is on Standard 2, PC-01 and PC-02 on Standard 3, and PC-03 on Strict 1.
                Numbers(f.GetClientPolicyVersionStatistics(AllClients, true), Policy, s => s.Number, "Standard/2=1", "Standard/3=2", "Strict/1=1");
                Is(f.GetClientPMStatistics(sales, true), "Enabled=3", "Disabled=0", "Unknown=0");
                // Only PC-01 was given an MBAE version, so one client counts as Enabled and three
                // as Disabled.
                Is(f.GetMBAEClientStatistics(AllClients, true), "Enabled=1", "Disabled=3", "Unknown=0");
                // Each group counts only its direct clients: Sales 2 (PC-01, PC-04) and East 1,
                // with PC-03 ungrouped.
                Is(f.GetClientGroupStatistics(AllClients, true), "Ungrouped Clients=1", "Sales=2", "East=1");
                Is(f.GetTopClientGroupStatistics(1), "Sales=2");
            }
        }

        [Fact]
        public void StartTimeBeforeSqlMinimumIsClampedNotRefused()
        {
            using (new TestDatabase())
            {
                Seed();
                Log(pc1, new DateTime(1900, 1, 1));
                Log(pc2, DateTime.Now);
                // A start of DateTime.MinValue lies below SQL Server's lowest datetime, yet the
                // 1900 entry and today's entry are both counted.
                Is(f.GetTop10Threat(DateTime.MinValue, DateTime.Now.AddHours(1), 10, AllClients, true), "Trojan.A=2");
                // A range from MinValue to MinValue returns no rows rather than failing.
                Assert.Empty(f.GetThreatDetectionStatisticsByDay(DateTime.MinValue, DateTime.MinValue, AllClients, true));
            }
        }

        [Fact]
        public void SamplingWritesPerGroupStatusAndDailySnapshots()
        {
            using (new TestDatabase())
            {
                Seed();
                f.UpdateClientStatus(pc2.x_ID, StatusEnum.Offline);
                f.UpdateClientStatus(pc4.x_ID, StatusEnum.Scanning);
                DateTime sample = DateTime.Today.AddHours(9);
                ClientCache.Current.Reload();
                // The sample 30 hours back falls outside the 24-hour window ending at 11:00, and
                // the repeated 9:00 sample still yields one 09 row below.
                ClientCache.Current.StatisticClientStatus(sample.AddHours(-30));
                ClientCache.Current.StatisticClientStatus(sample);
                ClientCache.Current.StatisticClientStatus(sample);
                f.UpdateClientStatus(pc3.x_ID, StatusEnum.Offline);
                ClientCache.Current.Reload();
                ClientCache.Current.StatisticClientStatus(sample.AddHours(1));

                Func<OnlineClientStatisticInfo, string> at = s => s.SampleTime.ToString("HH") + "/" + s.OfflineClientNumber + "/" + s.ScanningClientNumber;
                // At 9:00 PC-01, PC-03 and the scanning PC-04 count as online, with one client
                // offline and one scanning. At 10:00 PC-03 is also offline, giving 2 online and 2
                // offline.
                Numbers(f.GetOnlineClientNumberIn24Hours(sample.AddHours(2), 24, AllClients, true), at, s => s.OnlineClientNumber, "09/1/1=3", "10/2/1=2");
                // PC-03 is ungrouped, so within Sales both hours read one offline, one scanning
                // and two online.
                Numbers(f.GetOnlineClientNumberIn24Hours(sample.AddHours(2), 24, sales, true), at, s => s.OnlineClientNumber, "09/1/1=2", "10/1/1=2");

                f.ModifySignatureVersionInfo(new SignatureConfigInfo { Version = "2024.2" });
                f.UpdateClientPolicy(pc1.x_ID, Guid.NewGuid(), "Standard", 3);
                f.UpdateClientPolicy(pc2.x_ID, Guid.NewGuid(), "Standard", 3);
                Guid pending = Guid.NewGuid();
                DataAccessHelper.Insert(new PolicyEntity { ID = pending, Name = "Strict", IsEnabled = true, Version = 1 });
                // PC-03 and PC-04 get a pending Strict policy inserted directly, while PC-01 and
                // PC-02 report Standard version 3.
                f.UpdateClientNewPolicy(true, new List<Guid> { pc3.x_ID, pc4.x_ID }, pending);
                DateTime yesterday = DateTime.Today.AddDays(-1);
                // The snapshot for yesterday is taken twice; the counts below match a single run.
                f.DoClientStatistic(yesterday);
                f.DoClientStatistic(yesterday);

                Assert.Equal(f.GetServerSystemStatus(DateTime.Today, Guid.Empty).OS, f.GetServerSystemStatus(yesterday, AllClients).OS);
                OverallSystemInfo overall = f.GetOverallSystemInfo(yesterday, null, sales, true);
                // PC-02 and PC-04 in Sales are on 2024.2, the version just set. No commands were
                // sent in this test.
                Assert.Equal(new[] { 2, 0, 0 }, new[] { overall.ClientWithLatestUpdate, overall.CommandCompleted, overall.TotalCommand });
                Assert.Contains(overall.ServerStatus, new[] { "Good", "Normal", "Bad" });
                Is(f.GetClientGroupStatistics(yesterday, AllClients, true), "Ungrouped Clients=1", "Sales=2", "East=1");
                Is(f.GetTopClientGroupStatistics(yesterday, 1), "Sales=2");
                Is(f.GetClientDatabaseVersionStatisticsbyDate(yesterday, 1, AllClients, true), "2024.2=3", "2024.1=1");
                Numbers(f.GetClientPolicyVersionStatisticsbyDate(yesterday, sales, true), Policy, s => s.Number, "Standard/3=2");
                // Standard is deployed on PC-01 and PC-02 with none pending; Strict is pending on
                // PC-03 and PC-04 and deployed on none.
                Numbers(f.GetClientPolicyDepolymentStatisticsbyDate(yesterday, AllClients, true), s => s.Name + "/" + s.UndeployedNumber, s => s.DeployedNumber, "Standard/0=2", "Strict/2=0");
                Is(f.GetClientPMStatistics(yesterday, east, false), "Enabled=1", "Disabled=0", "Unknown=0");
                Is(f.GetMBAEClientStatistics(yesterday, AllClients, true), "Enabled=1", "Disabled=3", "Unknown=0");

                Log(pc1, DateTime.Now);
                f.CreateEmptyThreatStatistics();
                f.CreateEmptyExploitsStatistics();
                f.CreateEmptyExploitsStatistics();
                // After one new log entry and the empty-row calls, the exploit call included
                // twice, one threat row and four exploit rows exist.
                Assert.Equal(new long[] { 1, 4 }, new[] { Count<ThreatStatisticsInfo>(), Count<ExploitsStatisticsInfo>() });
            }
        }

        [Fact]
        public void CleanupPurgesExpiredRowsInBatchesAndSizeGrows()
        {
            using (new TestDatabase())
            {
                Seed();
                DateTime now = DateTime.Now;
                long emptySize = f.GetDatabaseSize();
                // 2500 admin log rows 40 days old, all past the 30-day limit passed to cleanup
                // below.
                DataAccessHelper.InsertBatch(Enumerable.Range(0, 2500).Select(i => new AdminLogInfo { Time = now.AddDays(-40), AdminUser = "old", Description = "old" }));
                f.LogAdminEvent(AdminEventCategoryEnum.General, AdminEventEnum.ClientLog_Remove, "recent");
                Log(pc1, now.AddDays(-40));
                Log(pc1, now.AddDays(-10));
                f.AddSystemLog(new ClientSystemLogInfo { ClientID = pc1.x_ID, Time = now.AddDays(-10), LogonUser = "u", Description = "old" });
                f.AddSystemLog(new ClientSystemLogInfo { ClientID = pc1.x_ID, Time = now.AddDays(-1), LogonUser = "u", Description = "new" });
                f.AddClientStatusStatistics(new List<ClientStatusStatisticsInfo> { new ClientStatusStatisticsInfo { GroupID = sales, SampleTime = now.AddDays(-31) } }, now.AddDays(-31));

                // With 30 and 7, the 40-day security entry goes and the 10-day one stays, while
                // the 10-day system log goes and the 1-day one stays. The 31-day status sample and
                // the old admin rows are removed.
                f.DatabaseCleanup(30, 7);

                Assert.Equal(new long[] { 3, 1, 1, 1, 0 },
                    new[] { Count<AdminLogInfo>(), Count<ClientSecurityLogInfo>(), Count<ThreatStatisticsInfo>(), Count<ClientSystemLogInfo>(), Count<ClientStatusStatisticsInfo>() });
                // After the inserts and the purge, the database is still larger than when it was
                // empty.
                Assert.True(emptySize > 0 && f.GetDatabaseSize() > emptySize);
            }
        }

        [Fact]
        public void DatabaseChecksMapFailuresAndRefuseADatabaseBoundElsewhere()
        {
            using (new TestDatabase())
            {
                string own = DataAccessHelper.ConnectionString, version = DataAccessHelper.DatabaseVersion;
                string missing = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
                Assert.Equal(GlobalStrings.DataBaseNotMatchServer_Message, Assert.Throws<Exception>(() => f.ValidateDatabase(own, "0.9", false)).Message);
                Assert.Equal(GlobalStrings.DataBaseNotExist_Message, Assert.Throws<Exception>(() => f.ValidateDatabase(missing, version, false)).Message);
                // The failed check leaves no new database file behind.
                Assert.False(File.Exists(missing.Substring("Data Source=".Length)));
                // An unknown connection keyword yields the connect-failed message.
                Assert.Equal(GlobalStrings.ConnectDataBaseFailed_Message, Assert.Throws<Exception>(() => f.ValidateDatabase("Data Source=x.db;Bogus=1", version, false)).Message);
                using (new TestDatabase())
                {
                    string other = DataAccessHelper.ConnectionString;
                    // The nested TestDatabase points DataAccessHelper.ConnectionString at a second
                    // database, so it is set back to own before the facade is used.
                    DataAccessHelper.ConnectionString = own;
                    // Records this machine's upper-cased FQDN as the server bound to the other
                    // database, which then validates with the last argument true.
                    f.UpdateOtherDBMEEServerInfo(other, Utility.GetFQDN().ToUpper());
                    Assert.True(f.ValidateDatabase(other, version, true));
                    // Once it is bound to another name, the check with true fails naming that
                    // server, while the check with false passes.
                    f.UpdateOtherDBMEEServerInfo(other, "elsewhere");
                    Assert.Equal(string.Format(GlobalStrings.DataBaseUsed_Message, "elsewhere"),
                        Assert.Throws<Exception>(() => f.ValidateDatabase(other, version, true)).Message);
                    Assert.True(f.ValidateDatabase(other, version, false));
                    Assert.True(f.ValidateDatabase(own, version, true));
                }

                f.UpdateOtherDBMEEServerInfo(own, "elsewhere");
                // ResetMEEServerInfo clears the elsewhere binding on own, so the check with true
                // passes again.
                f.ResetMEEServerInfo();
                Assert.True(f.ValidateDatabase(own, version, true));
                Assert.True(f.ValidateDatabaseVersion(version));
                Assert.False(f.ValidateDatabaseVersion("0.9"));
                Assert.False(f.IsExpressEdition());
                // The version check still passes after own is detached.
                f.DetachDatabase(own);
                Assert.True(f.ValidateDatabaseVersion(version));
            }
        }
    }
}
