/*
 * Exercises how the server handles clients through BusinessFacade, the process-wide ClientCache
 * and PolicyCache, and direct data-access queries, each test on its own TestDatabase. It covers
 * registration and the matching of returning clients, heartbeat-driven online and offline status,
 * version tracking, client list filtering and paging, system and security logs, syslog forwarding
 * and the command queue. Clients come from TestData's NewClient and Register, and the helpers here
 * build record objects and a comma-joined host-name view so assertions compare strings. Because
 * the caches are shared singletons, tests reload them or update entries explicitly after changing
 * the database, so cache and database agree before anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SC.Common.Syslog;
using SC.Server.Business;
using SC.Server.DataAccess;
using SC.Server.Model;
using SC.Server.WindowsService;
using Xunit;
using static SC.Server.Tests.TestData;
using Filter = SC.Server.Model.ClientSearchFilter;
using LogFilter = SC.Server.Model.ClientSecurityLogSearchFilter;

namespace SC.Server.Tests
{
    public class ClientsTests
    {
        private static (ClientInfo, ClientInfo) TwoClients(BusinessFacade f, Guid? groupOfB = null)
        {
            return (Register(f, NewClient("PC-A", "10.0.0.5")), Register(f, NewClient("PC-B", "10.0.0.6", groupOfB)));
        }

        /// <summary>
        /// Builds a Critical, Quarantined security log entry. trace and ev matter for MBRW entries:
        /// when two entries share a trace ID, only the later event is listed, as the security log
        /// test shows.
        /// </summary>
        private static ClientSecurityLogInfo Threat(ClientInfo client, string source, string name, DateTime time, string trace = null, string ev = "detected")
        {
            return new ClientSecurityLogInfo
            {
                ClientID = client.x_ID, Time = time, Source = source, ThreatName = name, ThreatLevel = (byte)ThreatLevelEnum.Critical, Action = (byte)ActionEnum.Quarantined,
                LogonUser = "(null)", ApplicationFullPath = "C:\\app.exe", Description = "d", Payload = "p", PayloadProc = "pp", MBRWTraceID = trace, Event = ev
            };
        }

        private static ClientSystemLogInfo SystemLog(ClientInfo client, LogTypeEnum type)
        {
            return new ClientSystemLogInfo { ClientID = client.x_ID, Time = DateTime.Now, LogType = (byte)type, LogonUser = "(null)", Description = type.ToString() };
        }

        /// <summary>
        /// The flag after sortBy is true exactly when a sort column is given; index 1 and rows 0
        /// are the defaults.
        /// </summary>
        private static string Hosts(BusinessFacade f, Filter filter, string sortBy = null, int index = 1, int rows = 0, bool isAllGroups = true)
        {
            return string.Join(",", f.GetClientList(filter, sortBy, sortBy != null, index, rows, isAllGroups).Select(c => c.HostName));
        }

        [Fact]
        public void ClientsRegisterByIdMacOrHostAndGetANewClientPolicy()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("System");
                PolicyInfo office = f.CreatePolicy(new PolicyContentInfo { Name = "Office", IsEnabled = true, Priority = 1 });
                var deployment = new PolicyDeploymentInfo { IsToNewClient = true };
                deployment.ClientList.Add(new DeploymentClientInfo { ClientType = DeploymentClientEnum.IPRange, BaseName = "10.0.0.1", ExtensionName = "10.0.0.50" });
                f.SetPolicyDeployment(office.PolicyContent, deployment);
                f.SetDefaultPolicy(f.CreatePolicy(new PolicyContentInfo { Name = "Lab", IsEnabled = true, Priority = 2 }).PolicyContent);
                // Both caches are reloaded so they see the new policies before any client
                // registers.
                PolicyCache.Current.Reload();
                ClientCache.Current.Reload();

                bool isNew;
                ClientInfo a = f.RegisterClient(NewClient("PC-A", "10.0.0.5", Guid.NewGuid()), false, null, out isNew), b = Register(f, NewClient("PC-B", "10.1.0.5"));
                // A client registered with a fresh ID is reported as new.
                Assert.True(isNew);
                foreach (ClientInfo client in new[] { a, b })
                {
                    PolicyContentInfo policy = PolicyCache.Current.FindMatchPolicyForNewClient(client).PolicyContent;
                    client.x_PolicyID = policy.x_ID;
                    f.UpdateClientPolicy(client.x_ID, policy.x_ID, policy.Name, policy.x_Version);
                    ClientCache.Current.AddClientToCache(client);
                }

                // byMac has a new host name and IP but PC-A's MAC, so it matches PC-A and renames
                // it. byName has an empty ID and an unknown MAC but PC-B's host name, so it
                // matches PC-B and overwrites its MAC.
                ClientInfo byMac = NewClient("PC-A2", "10.0.0.6"), byName = NewClient("PC-B", "10.1.0.9");
                byMac.MacAddress = "MAC-PC-A";
                byMac = f.RegisterClient(byMac, false, null, out isNew);
                Assert.False(isNew);
                ClientCache.Current.UpdateClientInCache(byMac);
                byName.x_ID = Guid.Empty;
                byName.MacAddress = "NEW-MAC";
                byName = Register(f, byName);
                // With true as the second argument, isNew comes back true, yet the database still
                // holds only two clients afterwards.
                f.RegisterClient(NewClient("PC-C", "10.0.0.7"), true, null, out isNew);

                Dictionary<Guid, ClientInfo> db = f.GetClientStatus();
                // Matched clients keep the Ungrouped group and the policies assigned above.
                Assert.Equal(new object[] { 2, Ungrouped, a.x_ID, "PC-A2", "Office", b.x_ID, "NEW-MAC", "Lab", 2, "PC-A2", true },
                    new object[] { db.Count, db[a.x_ID].GroupID, byMac.x_ID, db[a.x_ID].HostName, db[a.x_ID].x_PolicyName, byName.x_ID, db[b.x_ID].MacAddress,
                        db[b.x_ID].x_PolicyName, ClientCache.Current.ClientCount, ClientCache.Current.GetClientByID(a.x_ID).HostName, isNew });
            }
        }

        [Fact]
        public void HeartbeatsKeepClientsOnlineAndMissedCheckInsTakeThemOffline()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("System");
                var (a, b) = TwoClients(f);
                ClientCache cache = ClientCache.Current;
                cache.Reload();
                Assert.Equal(new[] { StatusEnum.Online, StatusEnum.Online, StatusEnum.Online }, new[] { cache.GetClientStatus(a.x_ID), cache.GetClientStatus(a.x_ID), cache.GetClientStatus(b.x_ID) });
                ClientLastSeen seen = f.GetClientLastSeen().Single(l => l.ClientID == a.x_ID);
                // Moving the next expected check-in into the past and reloading makes
                // JudgeClientStatus treat PC-A as having missed it.
                seen.NextExpectedCheckIn = DateTime.Now.AddMinutes(-1);
                f.UpdateClientLastSeen(seen);
                cache.Reload();

                cache.JudgeClientStatus();
                // Judging marks PC-A Offline in both database and cache, stamps x_LastOfflineTime
                // and removes its last-seen row, leaving only PC-B's.
                Assert.Equal(new object[] { (byte)StatusEnum.Offline, (byte)StatusEnum.Offline, true, (byte)StatusEnum.Online, b.x_ID },
                    new object[] { f.GetClientByID(a.x_ID).x_Status, cache.GetClientByID(a.x_ID).x_Status, f.GetClientByID(a.x_ID).x_LastOfflineTime.HasValue,
                        f.GetClientByID(b.x_ID).x_Status, Assert.Single(f.GetClientLastSeen()).ClientID });
                f.UpdateClientStatus(b.x_ID, StatusEnum.Scanning);
                cache.SetClientStatus(b.x_ID, StatusEnum.Scanning);
                // Recounting per group gives 1 online out of 2: PC-A is offline, and PC-B counts
                // as online while Scanning.
                cache.StatisticClientStatus(DateTime.Now);
                Assert.Equal(new[] { 1, 2 }, new[] { cache.GetOnlineClientCountByGroup(new List<Guid> { Ungrouped }), cache.GetTotalClientCountByGroup(new List<Guid> { Ungrouped }) });
                Guid pending = f.CreatePolicy(new PolicyContentInfo { Name = "Pending", IsEnabled = true, Priority = 1 }).PolicyContent.x_ID;
                // A pending new policy is assigned to PC-A in the cache; the 1 and true are passed
                // as they stand.
                cache.ResetClientPolicyID(new List<Guid> { a.x_ID }, pending, 1, true);
                cache.SetCommandFlagToClient(a.x_ID);
                f.UpdateClientStatus(a.x_ID, StatusEnum.Online);
                cache.SetClientStatus(a.x_ID, StatusEnum.Online);
                Assert.Equal(new object[] { pending, true }, new object[] { cache.GetClientNewPolicyID(a.x_ID), cache.GetCommandFlagFromClient(a.x_ID) });
                cache.UnsetCommandFlagToClient(a.x_ID);
                // Both now count as online without another StatisticClientStatus call, because
                // PC-A was set back to Online in the cache.
                Assert.Equal(new[] { 2, 2 }, new[] { cache.GetOnlineClientCountByGroup(new List<Guid> { Ungrouped }), cache.GetTotalClientCountByGroup(new List<Guid> { Ungrouped }) });
                Assert.Equal(new[] { StatusEnum.Online, StatusEnum.Scanning }, new[] { cache.GetClientStatus(a.x_ID), cache.GetClientStatus(b.x_ID) });
                // One of the status updates above restored PC-A's last-seen row.
                Assert.Equal(2, f.GetClientLastSeen().Count);

                f.UpdateClientLogonUser(a.x_ID, "alice");
                cache.SetCommandFlagToClient(b.x_ID);
                // Setting the current logon user leaves x_LastLogonUser at "user", and command
                // flags are kept per client.
                Assert.Equal(new object[] { "alice", "user", false, true, false }, new object[] { f.GetClientByID(a.x_ID).CurrentLogonUser, f.GetClientByID(a.x_ID).x_LastLogonUser,
                    cache.GetCommandFlagFromClient(a.x_ID), cache.GetCommandFlagFromClient(b.x_ID), cache.ClientExists(Guid.NewGuid()) });
                cache.UnsetCommandFlagToClient(b.x_ID);
                f.DeleteClientLastSeen(b.x_ID);
                Assert.Equal(new object[] { false, a.x_ID }, new object[] { cache.GetCommandFlagFromClient(b.x_ID), Assert.Single(f.GetClientLastSeen()).ClientID });
            }
        }

        [Fact]
        public void VersionsAreStoredCachedAndCounted()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("System");
                var (a, b) = TwoClients(f);
                ClientInfo noRansomware = NewClient("PC-C", "10.0.0.7");
                // PC-C is registered with an empty MbrwVersion, which affects the MBRW counts
                // below.
                noRansomware.MbrwVersion = "";
                Register(f, noRansomware);
                // UpdateClientVersion also sets MbamVersion, since both read back as 3.1.
                f.UpdateClientVersion(a.x_ID, "3.1");
                f.UpdateMBAEVersion(a.x_ID, "1.2");
                // An empty version string reads back as null, as the sb.MbaeVersion check shows.
                f.UpdateMBAEVersion(b.x_ID, "");
                f.UpdateMBRWVersion(b.x_ID, "0.9");
                f.UpdateClientDatabase(b.x_ID, "v2024", DateTime.Today);
                // The lambda is applied to the stored client found by this ID, so the other stored
                // fields, such as HostName, keep their values.
                f.UpdateClientInfo(new ClientInfo { x_ID = a.x_ID }, c => c.OS = "Windows 11");
                ClientInfo sa = f.GetClientByID(a.x_ID), sb = f.GetClientByID(b.x_ID);
                Assert.Equal(new object[] { "3.1", "3.1", "1.2", "Windows 11", "PC-A", null, "0.9", "v2024", DateTime.Today, "1.0" },
                    new object[] { sa.ClientVersion, sa.MbamVersion, sa.MbaeVersion, sa.OS, sa.HostName, sb.MbaeVersion, sb.MbrwVersion, sb.DatabaseVersion, sb.DatabaseDate, sb.ClientVersion });

                ClientCache cache = ClientCache.Current;
                cache.Reload();
                // These cache setters change only the cache; the database values asserted above
                // are not read again.
                cache.SetClientVersion(b.x_ID, "3.2");
                cache.SetClientDatabaseVersion(a.x_ID, "v2025");
                Assert.Equal(new[] { "3.1", "3.2", "1.2", "0.9", "v2025", "v2024" }, new[] { cache.GetClientVersion(a.x_ID), cache.GetClientVersion(b.x_ID),
                    cache.GetMBAEVersion(a.x_ID), cache.GetMBRWVersion(b.x_ID), cache.GetClientDatabaseVersion(a.x_ID), cache.GetClientDatabaseVersion(b.x_ID) });
                // Database and cache agree: three clients count for MBAM, one for MBAE and one for
                // MBRW.
                Assert.Equal(new[] { 3, 1, 1, 3, 1, 1 }, new[] { f.GetMBAMClientCount(), f.GetMBAEClientCount(), f.GetMBRWClientCount(),
                    cache.GetMBAMClientCount(), cache.GetMBAEClientCount(), cache.GetMBRWClientCount() });
            }
        }

        [Fact]
        public void ClientListFiltersSortsPagesAndDeletes()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("tester");
                Guid g1 = NewGroup(f, "G1", AllClients);
                Guid g2 = NewGroup(f, "G2", g1);
                Guid p = f.CreatePolicy(new PolicyContentInfo { Name = "P", IsEnabled = true, Priority = 1 }).PolicyContent.x_ID;
                // PC-A is in G1 and PC-B stays ungrouped. LAB-C is in G2, a child of G1, with
                // domain lab.local, while the other two carry NewClient's domain, which the "corp"
                // filter matches.
                ClientInfo a = Register(f, NewClient("PC-A", "10.0.0.5", g1)), b = Register(f, NewClient("PC-B", "10.0.1.5"));
                ClientInfo c = Register(f, NewClient("LAB-C", "10.0.0.77", g2, "lab.local"));
                f.UpdateClientInfo(new ClientInfo { x_ID = a.x_ID }, x => x.x_LastScanTime = DateTime.Now);
                f.UpdateClientDatabase(b.x_ID, "v2", DateTime.Now);
                f.UpdateClientPolicy(a.x_ID, p, "P", 1);
                f.UpdateClientNewPolicy(false, new List<Guid> { b.x_ID }, p);
                f.UpdateClientStatus(b.x_ID, StatusEnum.Offline);

                Assert.Equal(new[] { "LAB-C,PC-A,PC-B", "PC-A,PC-B", "LAB-C", "LAB-C,PC-A", "PC-B", "PC-B", "LAB-C", "PC-A", "LAB-C,PC-B", "PC-A", "PC-B", "PC-B", "LAB-C,PC-A", "LAB-C,PC-A,PC-B" },
                    new[] { new Filter(), new Filter { HostName = "pc-" }, new Filter { Domain = "lab" }, new Filter { IP = "10.0.0." }, new Filter { DatabaseVersion = "v2" },
                        new Filter { IPAndSubnetMask = new IPAndSubnetMask { IP = "10.0.1.0", SubnetMask = "255.255.255.0" } }, new Filter { ID = c.x_ID },
                        new Filter { MacAddress = "MAC-PC-A" }, new Filter { NoScanTime = 7 }, new Filter { PolicyID = p }, new Filter { IsNewPolicy = true },
                        new Filter { Status = (byte)StatusEnum.Offline }, new Filter { GroupID = g1 }, new Filter { GroupID = AllClients } }.Select(filter => Hosts(f, filter)));
                Assert.Equal(new[] { "PC-A", "PC-B,PC-A", "PC-A,PC-B" }, new[] { Hosts(f, new Filter { GroupID = g1 }, isAllGroups: false),
                    Hosts(f, new Filter { HostName = "PC" }, "IPAddress"), Hosts(f, null, index: 2, rows: 3) });
                // For the "corp" domain, PC-A counts as online and PC-B as offline.
                ClientStatusStatisticInfo counts = f.GetClientCount(new Filter { Domain = "corp" }, true);
                Assert.Equal(new[] { 1, 1, 0 }, new[] { counts.OnlineClientCount, counts.OfflineClientCount, counts.ScanningClientCount });
                Assert.Equal(b.x_ID, f.GetClientByMacAddress("MAC-PC-B").x_ID);

                // Only clients offline for more than 30 days go. PC-B, just set offline, survives
                // the first call and is removed once its offline time is backdated 40 days.
                f.RemoveClient(c.x_ID);
                f.DeleteOfflineClients(30);
                Assert.Equal("PC-A,PC-B", Hosts(f, null));
                f.UpdateClientInfo(new ClientInfo { x_ID = b.x_ID }, x => x.x_LastOfflineTime = DateTime.Now.AddDays(-40));
                f.DeleteOfflineClients(30);
                Assert.Equal("PC-A", Hosts(f, null));
                // The batch delete empties the client table and logs the removal by host name.
                f.BatchDeleteClients(new[] { a }, true);
                Assert.Empty(f.GetClientStatus());
                Assert.Contains("Remove client [PC-A].", AdminLog(f));
            }
        }

        [Fact]
        public void SystemLogsAreAddedFilteredAndDeletedPerClient()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("tester");
                var (a, b) = TwoClients(f);
                // The owning client ID is passed separately, and each entry in the batch belongs
                // to that client.
                f.BatchAddSystemLog(a.x_ID, new List<ClientSystemLogInfo> { SystemLog(a, LogTypeEnum.Information), SystemLog(a, LogTypeEnum.Error) });
                f.AddSystemLog(SystemLog(b, LogTypeEnum.Error));

                ClientSystemLogInfo error = Assert.Single(f.GetSystemLogByClientID(a.x_ID, new ClientSystemLogSearchFilter { LogType = (byte)LogTypeEnum.Error }));
                // The "(null)" logon user is stored as an empty string. A null filter returns both
                // entries, and a StartTime in the future returns none.
                Assert.Equal(new object[] { "Error", "", 2, 0 }, new object[] { error.Description, error.LogonUser, f.GetSystemLogByClientID(a.x_ID, null).Count,
                    f.GetSystemLogByClientID(a.x_ID, new ClientSystemLogSearchFilter { StartTime = DateTime.Now.AddHours(1) }).Count });
                // Deleting is per client: PC-B's log stays, and the clear is logged with PC-A's
                // host name.
                f.DeleteSystemLog(a);
                Assert.Equal(new[] { 0, 1 }, new[] { f.GetSystemLogByClientID(a.x_ID, null).Count, f.GetSystemLogByClientID(b.x_ID, null).Count });
                Assert.Contains("Clear client [PC-A] system logs.", AdminLog(f));
            }
        }

        [Fact]
        public void SystemLogOfAnotherClientIsRefused()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("System");
                var (a, b) = TwoClients(f);
                // An entry belonging to another client raises ArgumentException, and nothing is
                // stored for either client.
                Assert.Throws<ArgumentException>(() => f.BatchAddSystemLog(a.x_ID, new List<ClientSystemLogInfo> { SystemLog(b, LogTypeEnum.Warning) }));
                Assert.Empty(f.GetSystemLogByClientID(a.x_ID, null).Concat(f.GetSystemLogByClientID(b.x_ID, null)));
            }
        }

        [Fact]
        public void SecurityLogsAreCountedTracedSearchedAndDeleted()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("tester");
                Guid g = NewGroup(f, "G", AllClients);
                var (a, b) = TwoClients(f, g);
                // Entries are anchored at 9:00 today so that all but T2, one day earlier, fall on
                // the same date for the daily statistics.
                DateTime day = DateTime.Today.AddHours(9);
                ClientSecurityLogInfo resolved = Threat(a, "MBAM", "T1", day), exploit = Threat(a, "MBAE", "E1", day.AddHours(1));
                resolved.IsResolved = true;
                exploit.Payload = new string('x', 300);
                f.AddSecurityLog(resolved, a);
                f.AddSecurityLog(exploit, a);
                // The two batches add R1 as queued and then as completed under the same trace ID
                // t1, and T2 is one day older.
                f.BatchAddSecurityLog(b, new List<ClientSecurityLogInfo> { Threat(b, "MBRW", "R1", day.AddHours(2), "t1", "DorQueued"), Threat(b, "MBAM", "T2", day.AddDays(-1)) });
                f.BatchAddSecurityLog(b, new List<ClientSecurityLogInfo> { Threat(b, "MBRW", "R1", day.AddHours(3), "t1", "Completed") });

                // For Ungrouped on that date: the resolved T1 gives one detection and one
                // correction, and E1 gives one exploit detection.
                ThreatStatisticsInfo threats = DataAccessHelper.GetObject<ThreatStatisticsInfo, DateTime, Guid>(day.Date, Ungrouped, LinqQueries.CompiledQuery_GetThreatStatisticsInfoByGroupID);
                ExploitsStatisticsInfo exploits = DataAccessHelper.GetObject<ExploitsStatisticsInfo, DateTime, Guid>(day.Date, Ungrouped, LinqQueries.CompiledQuery_GetExploitStatisticsInfoByGroupID);
                Assert.Equal(new[] { 1, 1, 1 }, new[] { threats.DetectionNumber, threats.CorrectionNumber, exploits.DetectionNumber });

                var all = new LogFilter { GroupID = AllClients };
                // The helper lists threat names from the first page of 10, appending the event for
                // MBRW entries; the comma-separated license string limits which sources appear.
                Func<LogFilter, string, string> names = (filter, license) => string.Join(",",
                    f.GetSecurityLogListByCondition(filter, null, false, 1, 10, license, true).Select(l => l.ThreatName + (l.Source == "MBRW" ? ":" + l.Event : "")));
                // Newest first. The queued R1 is hidden by its completed successor with the same
                // trace ID. The filter for group G keeps only PC-B's entries.
                Assert.Equal(new[] { "R1:Completed,E1,T1,T2", "T1,T2", "R1:Completed,T2" }, new[] { names(all, "MBAM,MBAE,MBRW"), names(all, "MBAM"), names(new LogFilter { GroupID = g }, "MBAM,MBRW") });
                // The 300-character exploit payload comes back 256 characters long.
                Assert.Equal(256, f.GetSecurityLogListByCondition(new LogFilter { ClientID = a.x_ID }, null, false, 1, 10, "MBAE", true).Single().Payload.Length);
                // Counts match the lists: 4 overall and 2 in G. Filtering by ClientID yields -1.
                Assert.Equal(new[] { 4, 2, -1 }, new[] { f.GetSecurityLogCountByCondition(all, "MBAM,MBAE,MBRW", true),
                    f.GetSecurityLogCountByCondition(new LogFilter { GroupID = g }, "MBAM,MBRW", true), f.GetSecurityLogCountByCondition(new LogFilter { ClientID = a.x_ID }, "MBAM", true) });
                // Counting with an empty filter, which has no group, matches the facade's All
                // Clients count.
                Assert.Equal(4, AdvancedQueries.GetSecurityLogCountByCondition(new LogFilter(), "MBAM,MBAE,MBRW", true));
                ClientSecurityLogInfo bad = Threat(a, "MBAM", "Bad", day);
                bad.ThreatLevel = 7;
                // An out-of-range threat level and a batch entry for another client are both
                // refused.
                Assert.Throws<Exception>(() => f.AddSecurityLog(bad, a));
                Assert.Throws<ArgumentException>(() => f.BatchAddSecurityLog(a, new List<ClientSecurityLogInfo> { Threat(b, "MBAM", "Other", day) }));

                // T2 is deleted by its ID, then every remaining security log of PC-B goes.
                f.BatchDeleteClientSecurityLog(f.GetSecurityLogListByCondition(all, null, false, 1, 10, "MBAM", true).Where(l => l.ThreatName == "T2").Select(l => l.ID).ToList());
                f.DeleteSecurityLog(b);
                Assert.Equal("E1,T1", names(all, "MBAM,MBAE,MBRW"));
                f.AddSystemLog(SystemLog(a, LogTypeEnum.Information));
                f.AddSystemLog(SystemLog(b, LogTypeEnum.Information));
                // Prints the remaining MBAM/MBAE names, a bar, then the system log counts of PC-A
                // and PC-B as two digits.
                Func<string> left = () => names(all, "MBAM,MBAE") + "|" + f.GetSystemLogByClientID(a.x_ID, null).Count + f.GetSystemLogByClientID(b.x_ID, null).Count;
                // Clearing PC-A's logs removes both its security and system logs and leaves PC-B's
                // system log.
                f.DeleteClientLog(new[] { a });
                Assert.Equal("|01", left());
                f.AddSecurityLog(Threat(b, "MBAM", "T3", day), b);
                // Deleting all security logs removes T3 but keeps the system logs (still 01),
                // while DeleteAllClientLog below removes both kinds.
                f.DeleteAllClientSecurityLog();
                Assert.Equal("|01", left());
                f.AddSecurityLog(Threat(b, "MBAM", "T4", day), b);
                f.DeleteAllClientLog();
                Assert.Equal("|00", left());
                ClientSecurityLogInfo bare = Threat(a, "MBAE", "E2", day);
                // Optional text fields may be null on a stored entry.
                bare.ApplicationFullPath = bare.Description = bare.Payload = bare.PayloadProc = null;
                f.AddSecurityLog(bare, a);
                Assert.Equal("E2", names(all, "MBAE"));
                Assert.Contains("Clear client [PC-B] security logs.", AdminLog(f));
            }
        }

        [Fact]
        public void SecurityLogIsForwardedToTheSyslogServerWhenEnabled()
        {
            // A loopback listener on a free port receives what the server sends. The 5-second
            // timeout turns a missing message into a failure instead of a hang.
            using (new TestDatabase())
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                listener.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                var f = new BusinessFacade("System");
                var (a, b) = TwoClients(f);
                ClientCache.Current.Reload();
                Assert.False(f.GetSyslogConfiguration().Enabled);
                try
                {
                    // Facility 4 and severity 2 give the syslog priority 4*8+2 = 34 checked in the
                    // header below, and the space in the application name appears as a dash there.
                    var config = new SyslogConfiguration { Enabled = true, ServerAddress = "127.0.0.1", Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port,
                        Protocol = "UDP", Facility = 4, Severity = 2, ApplicationName = "SC Server", PayloadFormat = "CEF" };
                    f.SetSyslogConfiguration(config);
                    f.AddSecurityLog(Threat(a, "MBAM", "Trojan.Cef", DateTime.Now), a);
                    Assert.Matches("^<34>1 .* SC-Server - - - CEF:0\\|Draberia\\|MBMC\\|[0-9.]+ MBAM:1.0\\|detected\\|Trojan.Cef\\|", Encoding.UTF8.GetString(listener.Receive(ref from)));
                    ClientSecurityLogInfo lines = Threat(a, "MBAM", "Trojan\nForged", new DateTime(2024, 10, 3, 8, 5, 0));
                    lines.Description = "one\rtwo\nthree";
                    CultureInfo culture = CultureInfo.CurrentCulture;
                    // Switching the culture to German proves that the rt timestamp uses English
                    // month abbreviations whatever the current culture is; the culture is restored
                    // right after the call.
                    CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                    try { f.AddSecurityLog(lines, a); } finally { CultureInfo.CurrentCulture = culture; }
                    string cef = Encoding.UTF8.GetString(listener.Receive(ref from));
                    // Line breaks in the threat name and description are escaped as \r and \n, so
                    // the message stays on one line.
                    Assert.True(cef.Contains("|Trojan\\nForged|") && cef.Contains(" rt=Oct 03 2024 08:05:00 ") && cef.Contains(" msg=one\\rtwo\\nthree "), cef);

                    config.PayloadFormat = "JSON";
                    f.SetSyslogConfiguration(config);
                    f.BatchAddSecurityLog(b, new List<ClientSecurityLogInfo> { Threat(b, "MBAM", "Trojan.Json", DateTime.Now) });
                    Assert.Contains("\"ThreatName\":\"Trojan.Json\"", Encoding.UTF8.GetString(listener.Receive(ref from)));
                    Assert.Equal("JSON", f.GetSyslogConfiguration().PayloadFormat);
                }
                finally
                {
                    // Reconfigures the shared SysLogger instance so that the settings made here do
                    // not carry over into other tests.
                    SysLogger.Instance.Configure(1, 1, null, "UDP", 1, null, false, "CEF");
                }
            }
        }

        [Fact]
        public void CommandsAreSentFetchedStartedAndFinished()
        {
            using (new TestDatabase())
            {
                var f = new BusinessFacade("tester");
                var (a, b) = TwoClients(f);
                List<Guid> valid;
                Assert.True(f.SendCommand(CommandTypeEnum.FullScan, true, null, new[] { a, b }, out valid));
                Assert.False(f.SendCommand(CommandTypeEnum.FullScan, false, null, new[] { a, b }, out valid));
                // The client list contains a duplicate but yields two valid IDs.
                Assert.True(f.SendCommand(CommandTypeEnum.GetDBVersion, false, "Ungrouped Clients", new[] { a, b, a }, out valid));
                Assert.Equal(2, valid.Count);
                // The path string has a prefix before a bar. The command stored for PC-B, its
                // third after the full scan and the database-version query, holds the path with
                // that prefix replaced by "1".
                f.SendRestoreCommand(new List<ClientInfo> { b }, new List<string> { "MBAM|C:\\q\\bad.exe" });
                Assert.Equal(new[] { a.x_ID, b.x_ID }.OrderBy(g => g), f.GetHasCommandClient().OrderBy(g => g));
                Assert.Equal(1, f.GetScanningCommandCountByClient(a.x_ID));

                // Fetching returns commands in the order sent and marks them as taken, so a second
                // fetch for the same client is empty.
                List<ClientCommandInfo> commandsA = f.GetNewCommandByClientID(a.x_ID), commandsB = f.GetNewCommandByClientID(b.x_ID);
                Assert.Equal(new[] { (byte)CommandTypeEnum.FullScan, (byte)CommandTypeEnum.GetDBVersion }, commandsA.Select(c => c.CommandType));
                Assert.Equal(new[] { "Remove Threats", "1,C:\\q\\bad.exe" }, new[] { commandsA[0].Content.Value, commandsB[2].Content.Element("Path").Value });
                Assert.Empty(f.GetNewCommandByClientID(a.x_ID));

                // Finishing the GetDBVersion command with a result string stores that string as
                // the client's DatabaseVersion.
                f.StartCommand(a.x_ID, CommandTypeEnum.FullScan, commandsA[0].ClientCommandID, DateTime.Now);
                f.FinishCommand(a.x_ID, CommandTypeEnum.FullScan, commandsA[0].ClientCommandID, DateTime.Now, DateTime.Now, 0, "");
                f.FinishCommand(a.x_ID, CommandTypeEnum.GetDBVersion, commandsA[1].ClientCommandID, DateTime.Now, DateTime.Now, 0, "v2024.05");
                // Reads the shared CommandInfo row of a command type. The full scan sent to both
                // clients counts as finished only after PC-B also reports, and the
                // database-version query stays unfinished while PC-B's copy is still open.
                Func<CommandTypeEnum, bool> finished = type => DataAccessHelper.GetList<CommandInfo>(ctx => ctx.Set<CommandInfo>()).Single(c => c.CommandType == (byte)type).isFinished;
                Assert.Equal(new object[] { 0, "v2024.05", b.x_ID, false }, new object[] { f.GetScanningCommandCountByClient(a.x_ID),
                    f.GetClientByID(a.x_ID).DatabaseVersion, Assert.Single(f.GetHasCommandClient()), finished(CommandTypeEnum.FullScan) });
                // A non-zero result stores its message on PC-B's per-client command row.
                f.FinishCommand(b.x_ID, CommandTypeEnum.FullScan, commandsB[0].ClientCommandID, DateTime.Now, DateTime.Now, 5, "Access denied");
                Assert.Equal("Access denied", DataAccessHelper.GetList<CommandToClientInfo>(ctx => ctx.Set<CommandToClientInfo>()).Single(c => c.ID == commandsB[0].ClientCommandID).ErrorMessage);
                Assert.Equal(new[] { true, false }, new[] { finished(CommandTypeEnum.FullScan), finished(CommandTypeEnum.GetDBVersion) });
                // The send is logged once, naming both target hosts comma-joined.
                Assert.Contains("Send full scan command to clients [PC-A,PC-B].", AdminLog(f));
            }
        }
    }
}
