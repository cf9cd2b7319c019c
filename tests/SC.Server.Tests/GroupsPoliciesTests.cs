/*
 * Exercises the server's business facade and its in-memory client and policy caches against a
 * scratch database that each test opens with TestDatabase and disposes at the end. Tests build
 * client groups, clients, policies and remote-install targets through the facade, then check the
 * stored results and the counts the caches report. Changes made through the facade do not appear
 * in ClientCache or PolicyCache by themselves, so each test either calls Reload or repeats every
 * change on the cache, in the same order as the facade call. Group trees are expected to hang off
 * the predefined AllClients group, with Ungrouped as its first child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SC.Server.Business;
using SC.Server.Model;
using SC.Server.WindowsService;
using Xunit;
using static SC.Server.Tests.TestData;
using static SC.Server.Model.DeploymentClientEnum;
using R = SC.Server.Model.RemoteComputerStatusEnum;

namespace SC.Server.Tests
{
    public class GroupsPoliciesTests
    {
        /// <summary>
        /// One facade instance, built with fixed operator and host values, is shared by all tests
        /// in the class; only the database changes from test to test.
        /// </summary>
        private readonly BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");

        /// <summary>
        /// Registers a client through the shared TestData helpers and returns what Register gives
        /// back; a null group leaves the choice to those helpers, and the later tests expect such a
        /// client in Ungrouped.
        /// </summary>
        private ClientInfo Client(string host, string ip, Guid? group = null, string domain = "corp.local", string mask = null)
        {
            return Register(facade, NewClient(host, ip, group, domain, mask));
        }

        /// <summary>
        /// Builds one deployment include or exclude rule; the meaning of BaseName and ExtensionName
        /// depends on the type, for example the start and end of an IP range, or an address and
        /// mask.
        /// </summary>
        private static DeploymentClientInfo Rule(DeploymentClientEnum type, string baseName, string extension = null)
        {
            return new DeploymentClientInfo { ClientType = type, BaseName = baseName, ExtensionName = extension };
        }

        [Fact]
        public void GroupTreeIsBuiltRenamedMovedAndQueried()
        {
            using (new TestDatabase())
            {
                Guid a = NewGroup(facade, "A", AllClients), b = NewGroup(facade, "B", AllClients), c = NewGroup(facade, "C", a), d = NewGroup(facade, "D", a, "OU=D,DC=corp");

                // A null ID yields the root, whose children are Ungrouped, A and B in that order,
                // so index 1 is A and its children are C and D.
                ClientGroupInfo root = facade.GetClientGroupInfo(null);
                List<ClientGroupInfo> tree = root.ChildGroupInfo.Concat(root.ChildGroupInfo[1].ChildGroupInfo).ToList();
                Assert.Equal(new[] { Ungrouped, a, b, c, d }, tree.Select(g => g.ID));
                // Order is a 1-based position among siblings, so A's children restart at 1.
                Assert.Equal(new[] { 1, 2, 3, 1, 2 }, tree.Select(g => g.Order));
                // Six IDs: AllClients, Ungrouped, A, B, C and D.
                Assert.Equal(6, facade.GetClientGroupIDList().Count);
                // With true the result holds the group itself plus every descendant; with false it
                // holds only the group.
                Assert.Equal(new[] { a, c, d }.OrderBy(g => g), facade.GetChildGroupByGroupID(a, true).OrderBy(g => g));
                Assert.Equal(new[] { a }, facade.GetChildGroupByGroupID(a, false));
                Assert.Equal(d, facade.GetClientGroupInfoByOU("OU=D,DC=corp").ID);
                // The path joins group names under the root with backslashes and leaves AllClients
                // out.
                Assert.Equal("A\\C", facade.GetGroupFullPath(c));

                facade.ModifyClientGroupName(new ClientGroupInfo { ID = c, GroupName = "C" }, "C2");
                // The first argument carries the group with its current parent and the second
                // names the new parent.
                facade.MoveGroup(new ClientGroupInfo { ID = c, PID = a, GroupName = "C2" }, new ClientGroupInfo { ID = b, GroupName = "B" });
                Assert.True(facade.GroupExists(c));
                Assert.Equal("B\\C2", facade.GetGroupFullPath(c));

                // The facade is expected to throw for a reserved name under AllClients, a child of
                // Ungrouped, an unknown parent, and any move of Ungrouped itself.
                Assert.Throws<Exception>(() => NewGroup(facade, "ungrouped clients", AllClients));
                Assert.Throws<Exception>(() => NewGroup(facade, "X", Ungrouped));
                Assert.Throws<Exception>(() => NewGroup(facade, "X", Guid.NewGuid()));
                Assert.Throws<Exception>(() => facade.MoveGroup(new ClientGroupInfo { ID = Ungrouped }, new ClientGroupInfo { ID = a }));
                Assert.Equal("The group \"A\" cannot be moved into its own subgroup \"D\".", Assert.Throws<Exception>(() =>
                    facade.MoveGroup(new ClientGroupInfo { ID = a, PID = AllClients, GroupName = "A" }, new ClientGroupInfo { ID = d, GroupName = "D" })).Message);
                // A second D, now under B, makes the next move collide by name with the D that is
                // already there.
                NewGroup(facade, "D", b);
                Assert.Throws<Exception>(() => facade.MoveGroup(new ClientGroupInfo { ID = d, PID = a, GroupName = "D" }, new ClientGroupInfo { ID = b }));
            }
        }

        [Fact]
        public void DuplicateGroupNameUnderOneParentIsRefused()
        {
            using (new TestDatabase())
            {
                // The inner Sales sits under the outer one, so the same name under different
                // parents is allowed.
                NewGroup(facade, "Sales", NewGroup(facade, "Sales", AllClients));

                // The name check ignores case, yet the message repeats the new name as typed; the
                // refused group adds nothing, leaving AllClients, Ungrouped and both Sales groups.
                Assert.Equal("A group named \"SALES\" already exists.", Assert.Throws<Exception>(() => NewGroup(facade, "SALES", AllClients)).Message);
                Assert.Equal(4, facade.GetClientGroupIDList().Count);
            }
        }

        [Fact]
        public void ClientsMoveBetweenGroupsAndGoWithADeletedSubtree()
        {
            using (new TestDatabase())
            {
                Guid a = NewGroup(facade, "A", AllClients), c = NewGroup(facade, "C", a), b = NewGroup(facade, "B", AllClients);
                // PC-01 sits in A, PC-02 in C beneath A, and PC-03 has no group.
                ClientInfo c1 = Client("PC-01", "10.0.0.1", a), c2 = Client("PC-02", "10.0.0.2", c), c3 = Client("PC-03", "10.0.0.3");
                facade.UpdateClientStatus(c3.x_ID, StatusEnum.Offline);
                facade.UpdateMBAEVersion(c2.x_ID, "1.1");
                // Status and version were written through the facade, so the cache must reload
                // before the counts can reflect them.
                ClientCache.Current.Reload();
                ClientCache cache = ClientCache.Current;
                List<Guid> groupC = new List<Guid> { c }, ungrouped = new List<Guid> { Ungrouped };
                // The subtree of A holds PC-01 and PC-02; Ungrouped holds only PC-03, which is
                // offline, so it counts 1 in total and 0 online; two clients are online overall.
                Assert.Equal(new[] { 2, 1, 0, 2 }, new[] { cache.GetTotalClientCountByGroup(facade.GetChildGroupByGroupID(a, true)),
                    cache.GetTotalClientCountByGroup(ungrouped), cache.GetOnlineClientCountByGroup(ungrouped), cache.GetAllOnlineClientCount() });

                List<ClientInfo> moving = new List<ClientInfo> { c1, c3 };
                facade.MoveClientsToGroup(moving, new ClientGroupInfo { ID = c, GroupName = "C" });
                // The cache is not reloaded again, so the same move is applied to it by hand right
                // after the database move.
                cache.MoveClientsToGroup(moving, c);
                // Looking up clients by A is expected to reach clients in its subgroups, so all
                // three come back.
                Assert.Equal(new[] { c1.x_ID, c2.x_ID, c3.x_ID }.OrderBy(id => id), facade.GetClientIDsByClientGroup(a).Select(w => w.ID).OrderBy(id => id));
                Assert.Equal(3, facade.GetClientInfosByClientGroup(c).Count(ci => ci.GroupID == c));
                // Group C now has 3 clients, 2 of them online (PC-03 is offline), 3 MBAM and 1
                // MBAE (only PC-02 got a version). Counting A and Ungrouped gives 0 because A
                // keeps no direct clients and per-group totals do not include subgroups. The
                // undeployed count for A is 3 with subgroups and 0 without.
                Assert.Equal(new[] { 3, 2, 3, 1, 0, 3, 0 }, new[] { cache.GetTotalClientCountByGroup(groupC), cache.GetOnlineClientCountByGroup(groupC),
                    cache.GetMBAMClientCountByGroup(groupC), cache.GetMBAEClientCountByGroup(groupC), cache.GetTotalClientCountByGroup(new List<Guid> { a, Ungrouped }),
                    cache.GetUnDeployClientCount(a, true), cache.GetUnDeployClientCount(a, false) });

                // Deleting A with true takes C and all three clients with it, and the returned
                // list has three entries.
                Assert.Equal(3, facade.DeleteClientGroupInfo(new ClientGroupInfo { ID = a, GroupName = "A" }, true).Count);
                Assert.Null(facade.GetClientByID(c2.x_ID));
                Assert.Equal(new[] { AllClients, Ungrouped, b }, facade.GetClientGroupIDList());
            }
        }

        [Fact]
        public void PoliciesAreStoredVersionedDeployedAndRemoved()
        {
            using (new TestDatabase())
            {
                PolicyInfo p1 = facade.CreatePolicy(new PolicyContentInfo { Name = "Office", IsEnabled = true, Priority = 1, Updater = new UpdaterInfo { CheckInterval = 600 } });
                // Lab sets no IsEnabled, yet the check further down expects it to read as enabled.
                PolicyContentInfo p2 = facade.CreatePolicy(new PolicyContentInfo { Name = "Lab", Priority = 2 }).PolicyContent;
                Guid id1 = p1.PolicyContent.x_ID, id2 = p2.x_ID;
                p1.PolicyContent.Name = "Office 2";
                // The rename is expected to raise Office to version 2.
                facade.ModifyPolicy(p1.PolicyContent);
                PolicyDeploymentInfo deployment = new PolicyDeploymentInfo { IsToNewClient = true };
                deployment.ClientList.Add(Rule(IPRange, "10.0.0.1", "10.0.0.50"));
                deployment.ExclusionClientList.Add(Rule(Hostname, "KIOSK-*"));
                facade.SetPolicyDeployment(p1.PolicyContent, deployment);
                facade.SetDefaultPolicy(p2);
                // Swapping priorities puts Lab first; the policy list is expected in priority
                // order.
                facade.ResetPolicyPriority(new Dictionary<Guid, int> { { id1, 2 }, { id2, 1 } });

                PolicyCollection policies = facade.GetPolicyList();
                // The expected values start with the default policy ID and then list the names in
                // list order.
                Assert.Equal(new object[] { id2, "Lab", "Office 2" }, policies.PolicyInfoList.Select(p => (object)p.PolicyContent.Name).Prepend(policies.DefaultPolicy));
                PolicyInfo stored = facade.GetPolicyListEx()[id1];
                // The expected values are, in order: version 2 after one change, the swapped
                // priority, the saved check interval, the deployment flag, the end of the stored
                // range, the exclusion pattern, and Lab being enabled.
                Assert.Equal(new object[] { 2, 2, 600, true, "10.0.0.50", "KIOSK-*", true }, new object[] { stored.PolicyContent.x_Version, stored.PolicyContent.Priority,
                    stored.PolicyContent.Updater.CheckInterval, stored.PolicyDeployment.IsToNewClient, stored.PolicyDeployment.ClientList[0].ExtensionName,
                    stored.PolicyDeployment.ExclusionClientList[0].BaseName, policies.PolicyInfoList[0].PolicyContent.IsEnabled });

                facade.EnablePolicy(p1.PolicyContent, false);
                facade.UnSetDefaultPolicy();
                // With Lab removed and the default cleared, only the now-disabled Office remains.
                facade.RemovePolicy(p2);
                policies = facade.GetPolicyList();
                Assert.Null(policies.DefaultPolicy);
                Assert.False(Assert.Single(policies.PolicyInfoList).PolicyContent.IsEnabled);

                Guid c1 = Client("PC-01", "10.0.0.5").x_ID, c2 = Client("PC-02", "10.0.0.6").x_ID;
                // Both clients first get Office as pending; PC-01 then records Office version 2 as
                // applied. The second pending call is expected to give PC-01 the removed Lab ID
                // while PC-02 keeps Office.
                facade.UpdateClientNewPolicy(false, new List<Guid> { c1, c2 }, id1);
                facade.UpdateClientPolicy(c1, id1, "Office 2", 2);
                facade.UpdateClientNewPolicy(false, new List<Guid> { c1, c2 }, id2);
                ClientInfo s1 = facade.GetClientByID(c1);
                Assert.Equal(new object[] { id1, "Office 2", 2, id2, id1 }, new object[] { s1.x_PolicyID, s1.x_PolicyName, s1.x_PolicyVersion, s1.x_NewPolicyID, facade.GetClientByID(c2).x_NewPolicyID });

                // The added rule has a mask octet above 255, so saving the whole deployment again
                // must fail.
                deployment.ClientList.Add(Rule(IP, "10.0.0.5", "255.255.0.300"));
                Assert.Throws<Exception>(() => facade.SetPolicyDeployment(p1.PolicyContent, deployment));
            }
        }

        /// <summary>
        /// Creates an enabled policy and saves its deployment in both the database and PolicyCache,
        /// because the cache is not reloaded afterwards; the cache call needs the version that
        /// CreatePolicy returned.
        /// </summary>
        private Guid Deploy(string name, int priority, bool isToNew, bool isAll, DeploymentClientInfo[] include, params DeploymentClientInfo[] exclude)
        {
            PolicyInfo policy = facade.CreatePolicy(new PolicyContentInfo { Name = name, IsEnabled = true, Priority = priority, Updater = new UpdaterInfo { CheckInterval = 600 } });
            PolicyCache.Current.AddPolicyToCache(policy);
            PolicyDeploymentInfo deployment = new PolicyDeploymentInfo { IsToNewClient = isToNew, IsAllClients = isAll, ClientList = include.ToList(), ExclusionClientList = exclude.ToList() };
            facade.SetPolicyDeployment(policy.PolicyContent, deployment);
            PolicyCache.Current.SetPolicyDeployment(policy.PolicyContent.x_ID, policy.PolicyContent.x_Version, deployment);
            return policy.PolicyContent.x_ID;
        }

        [Fact]
        public void PolicyCacheDeploysByRulesAndClientsPullTheirPolicy()
        {
            using (new TestDatabase())
            {
                Guid b = NewGroup(facade, "B", AllClients);
                // Clients by index: 0 and 1 are corp.local machines whose IPs fit Office's range
                // rule and its address-and-mask rule; 2 is LAB-1 in lab.example; 3 is SRV-9 in
                // group B on other.net; 4 is KIOSK on other.net.
                ClientInfo[] c = { Client("PC-01", "10.0.0.5", mask: "255.255.255.0"), Client("PC-02", "10.0.1.7", mask: "255.255.0.0"),
                    Client("LAB-1", "192.168.1.10", domain: "lab.example"), Client("SRV-9", "172.16.0.9", b, "other.net"), Client("KIOSK", "172.16.0.20", domain: "other.net") };
                ClientCache.Current.Reload();
                PolicyCache.Current.Reload();
                ClientCache cache = ClientCache.Current;
                PolicyCache policies = PolicyCache.Current;
                Func<int, Guid?> pending = i => cache.GetClientNewPolicyID(c[i].x_ID);
                Func<Guid, Guid> pull = id => policies.RequestPolicyByClientID(id).PolicyContent.x_ID;

                // Office matches clients 3 and 4 through the domain pattern, but its exclusions
                // drop 3 by group and 4 by the KIO?K pattern. That leaves 0, 1 and LAB-1, which
                // matches lab-? whatever the case.
                Guid office = Deploy("Office", 1, false, false, new[] { Rule(IPRange, "10.0.0.1", "10.0.0.50"), Rule(IP, "10.0.1.7", "255.255.0.0"),
                    Rule(Hostname, "lab-?"), Rule(Domain, "*.net") }, Rule(Group, b.ToString()), Rule(Hostname, "KIO?K"));
                Guid servers = Deploy("Servers", 2, false, false, new[] { Rule(Group, b.ToString()) });
                // Client 3 is pending Servers through its group; client 4 matches no include rule
                // yet.
                Assert.Equal(new Guid?[] { servers, null }, new[] { pending(3), pending(4) });
                // Others covers all clients but excludes the corp.local pair by domain and LAB-1
                // by range, which leaves clients 3 and 4.
                Guid others = Deploy("Others", 3, true, true, new DeploymentClientInfo[0], Rule(Domain, "CORP.*"), Rule(IPRange, "192.168.0.1", "192.168.255.255"));
                // Client 3 matches both Servers and Others and ends up pending Others.
                Assert.Equal(new Guid?[] { office, office, office, others, others }, Enumerable.Range(0, 5).Select(pending));
                // Three policies, highest priority 3; no client has applied Office yet, while
                // three are pending it.
                Assert.Equal(new[] { 3, 3, 0, 3 }, new[] { policies.GetPolicyCount(), policies.GetMaxPolicyPriority(), cache.GetClientCountByPolicyID(office),
                    cache.GetUnDeployClientCountByPolicyID(office) });

                // Pulling a policy records it as applied in the database and cache and clears the
                // pending entry; after that two clients count under Office.
                Assert.Equal(new[] { office, office }, new[] { pull(c[0].x_ID), pull(c[1].x_ID) });
                ClientInfo stored = facade.GetClientByID(c[0].x_ID);
                Assert.Equal(new object[] { office, 1, null, null, 2 }, new object[] { stored.x_PolicyID, stored.x_PolicyVersion, stored.x_NewPolicyID, pending(0), cache.GetClientByPolicy(office).Count });

                // Saving Office unchanged still raises its version to 2, which makes Office
                // pending again for the two clients that hold version 1.
                facade.ModifyPolicy(policies.GetPolicyByID(office).PolicyContent);
                policies.ModifyPolicyInCache(policies.GetPolicyByID(office).PolicyContent);
                Assert.Equal(new Guid?[] { office, office }, new[] { pending(0), pending(1) });
                Assert.Equal(new int?[] { 2, 2 }, new int?[] { policies.RequestPolicyByClientID(c[0].x_ID).PolicyContent.x_Version, facade.GetClientByID(c[0].x_ID).x_PolicyVersion });

                facade.SetDefaultPolicy(policies.GetPolicyByID(servers).PolicyContent);
                policies.SetDefaultPolicy(servers);
                // A new other.net client gets Others, which targets new clients, rather than the
                // default Servers.
                Assert.Equal(others, policies.FindMatchPolicyForNewClient(new ClientInfo { HostName = "NEW", Domain = "other.net" }).PolicyContent.x_ID);
                // The name check with an empty ID finds Others; passing Others' own ID with false
                // is expected to report no match. Office is not deletable while clients use it.
                Assert.Equal(new[] { true, true, false, false }, new[] { policies.IsDefaultPolicy(servers), policies.HasSamePolicyName("Others", Guid.Empty, true),
                    policies.HasSamePolicyName("Others", others, false), policies.CanDeletePoicy(office) });

                // Removing a policy takes three steps: database, policy cache, and the pending
                // entries in the client cache.
                facade.RemovePolicy(policies.GetPolicyByID(office).PolicyContent);
                policies.RemovePolicyFromCache(office);
                cache.RemoveUndeployClientPolicy(office);
                Assert.Null(pending(2));
                // Client 0 had Office applied and now falls back to the default Servers; client 4
                // still pulls its pending Others.
                Assert.Equal(new[] { servers, others }, new[] { pull(c[0].x_ID), pull(c[4].x_ID) });
                policies.UnSetDefaultPolicy();
                Assert.Null(policies.GetDefaultPolicyInfo());
                // With no default and nothing pending for LAB-1, a pull returns null.
                Assert.Null(policies.RequestPolicyByClientID(c[2].x_ID));
            }
        }

        [Fact]
        public void RemoteInstallTargetsFollowScanInstallAndUninstall()
        {
            using (new TestDatabase())
            {
                // The finish time is four and a half minutes after the start, so the scan task
                // round trip can be checked exactly.
                DateTime start = new DateTime(2024, 3, 1, 14, 5, 0), finish = start.AddMinutes(4.5);
                facade.UpdateComputerScanTask(new ComputerScanTaskInfo { StartIP = "10.0.0.1", EndIP = "10.0.0.254", StartTaskTime = start, FinishTaskTime = finish });
                ComputerScanTaskInfo task = facade.GetComputerScanTaskInfo();
                Assert.Equal(new object[] { "10.0.0.1", "10.0.0.254", start, finish }, new object[] { task.StartIP, task.EndIP, task.StartTaskTime, task.FinishTaskTime });

                foreach (int i in new[] { 1, 2, 3 })
                {
                    facade.CreateRemoteInstallClient(new RemoteInstallClientInfo { HostName = "PC-" + i, IPAddress = "10.0.0." + i, LastDetectionTime = start });
                }
                // Each lookup reads the target list again, so every assertion sees what is stored
                // now; Single also checks that host names stay unique.
                Func<string, RemoteInstallClientInfo> target = host => facade.GetRemoteInstallClientInfo().Single(t => t.HostName == host);
                Guid pc1 = target("PC-1").ID, pc2 = target("PC-2").ID, pc3 = target("PC-3").ID;

                // The call with true is expected to replace the IP, version, managed flag and
                // detection time.
                facade.ModifyRemoteInstallClient(true, new RemoteInstallClientInfo { ID = pc1, HostName = "PC-1", IPAddress = "10.0.0.11",
                    ManagedClientVersion = "1.2", IsManagedClient = true, LastDetectionTime = finish });
                Assert.Equal(new object[] { "10.0.0.11", "1.2", true, finish }, new object[] { target("PC-1").IPAddress, target("PC-1").ManagedClientVersion, target("PC-1").IsManagedClient, target("PC-1").LastDetectionTime });

                facade.StartComputerAction(pc2, RemoteComputerActionEnum.Install);
                facade.StartComputerAction(pc3, RemoteComputerActionEnum.Uninstall);
                Assert.Equal(new[] { (byte)R.In_Installation, (byte)R.In_Removal }, new[] { target("PC-2").Status, target("PC-3").Status });
                // The call with null stores the result and managed flag; the test does not check
                // this target's status afterwards.
                facade.ModifyRemoteInstallClient(null, new RemoteInstallClientInfo { ID = pc2, HostName = "PC-2", IPAddress = "10.0.0.2",
                    ExecutionResult = "Installed", Status = (byte)R.Succeeded_Removal, IsManagedClient = true, LastDetectionTime = finish });
                facade.ModifyRemoteInstallClient(false, new RemoteInstallClientInfo { ID = pc3, HostName = "PC-3", IPAddress = "10.0.0.3",
                    ExecutionResult = "Access denied", Status = (byte)R.Failed, LastDetectionTime = finish });
                Assert.Equal(new object[] { "Installed", true, "Access denied", (byte)R.Failed },
                    new object[] { target("PC-2").ExecutionResult, target("PC-2").IsManagedClient, target("PC-3").ExecutionResult, target("PC-3").Status });
                // A failed target is expected to be written to the admin log as quoted host,
                // bracketed IP, then the result text.
                Assert.Contains("\"PC-3\" [10.0.0.3]: Access denied", AdminLog(facade));

                facade.StartComputerAction(pc1, RemoteComputerActionEnum.Check);
                facade.CancelComputerAction(pc2, RemoteComputerActionEnum.Install, "Stopped by admin");
                facade.SetRemoteInstallClientAsIgnoreObject(pc3, true, (byte)R.Skipped);
                // The reset is expected to turn the running check on PC-1 back to None, leave PC-2
                // Aborted with the cancel reason, and keep PC-3's Skipped mark.
                facade.ResetRemoteInstallClientStatus();
                Assert.Equal(new object[] { (byte)R.None, (byte)R.Aborted, "Stopped by admin", (byte)R.Skipped },
                    new object[] { target("PC-1").Status, target("PC-2").Status, target("PC-2").ExecutionResult, target("PC-3").Status });
                facade.BatchUpdateRemoteInstallComputerStatus(new List<Guid> { pc1, pc2 }, R.Canceled);
                // The batch call sets both listed targets to Canceled; PC-3 is untouched.
                Assert.Equal(2, facade.GetRemoteInstallClientInfo().Count(t => t.Status == (byte)R.Canceled));

                facade.BatchDeleteRemoteInstallComputer(new List<Guid> { pc1, pc3 });
                Assert.Equal(pc2, Assert.Single(facade.GetRemoteInstallClientInfo()).ID);
                // Clearing the scan result removes the remaining target as well.
                facade.ClearScanResult();
                Assert.Empty(facade.GetRemoteInstallClientInfo());
            }
        }
    }
}
