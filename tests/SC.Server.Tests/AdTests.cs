/*
 * Integration tests that drive BusinessFacade against a directory server reached through the
 * DomainController setting, with each test wrapped in a TestDatabase that is disposed when the
 * test ends. The expected Guids are the objectGUIDs the directory holds, so the assertions show
 * that the facade takes admin, group and client identities from the directory.
 * SyncFollowsTheDirectory changes the directory over LDAP and restores it in a finally block, so
 * the later tests again see the original tree. Import and Sync wrap the facade calls that read the
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Threading;
using SC.Common;
using SC.Server.Business;
using SC.Server.Model;
using Xunit;
using static SC.Server.Tests.TestData;

namespace SC.Server.Tests
{
    /// <summary>Against the directory stand-in (stubs/directory, domain sc.test) that the test command starts.</summary>
    public class AdTests
    {
        private const string Query = @"SC\scquery", QueryPass = "Query#2024";
        /// <summary>
        /// objectGUIDs of directory entries, compared with the ids the facade stores for the
        /// matching admins, groups and clients.
        /// </summary>
        private static readonly Guid Domain = new Guid("5c0d0001-1000-4000-8000-5c0000000000"), Workstations = new Guid("5c0d0002-1001-4001-8001-5c0000000001"),
            Lab = new Guid("5c0d0003-1002-4002-8002-5c0000000002"), Office = new Guid("5c0d0004-1003-4003-8003-5c0000000003"),
            Servers = new Guid("5c0d0005-1004-4004-8004-5c0000000004"), LabPc01 = new Guid("5c0d0007-1006-4006-8006-5c0000000006"),
            LabPc02 = new Guid("5c0d0008-1007-4007-8007-5c0000000007"), Alice = new Guid("5c0d000d-100c-400c-800c-5c000000000c"),
            Bob = new Guid("5c0d000e-100d-400d-800d-5c000000000d"), Admins = new Guid("5c0d000f-100e-400e-800e-5c000000000e");

        [Fact]
        public void CreateAdminTakesDomainUserAndGroupFromTheDirectory()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");

                Guid user = facade.CreateAdmin(new AdminInfo { UserName = "alice@sc.test", IsEnabled = true }, Query, QueryPass);
                Guid group = facade.CreateAdmin(new AdminInfo { UserName = @"SC\SC Admins", IsADGroup = true, IsEnabled = true }, Query, QueryPass);

                Assert.Equal(Alice, user);
                Assert.Equal(Admins, group);
                Assert.Contains(facade.GetAdminList(), a => a.x_ID == Alice && a.FullName == "Alice Admin");
                // An account missing from the directory is rejected. Assert.Throws<Exception>
                // passes only for exactly System.Exception, not a subclass.
                Assert.Throws<Exception>(() => facade.CreateAdmin(new AdminInfo { UserName = @"SC\nobody", IsEnabled = true }, Query, QueryPass));
                Assert.Throws<Exception>(() => facade.CreateAdmin(new AdminInfo { UserName = @"SC\alice", IsEnabled = true }, Query, QueryPass));
            }
        }

        [Fact]
        public void BatchCreateAdminStoresDomainAccountsOnce()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");
                List<AdminInfo> batch = new List<AdminInfo>();
                // The ids and alternate names are read from the directory here, because
                // BatchCreateAdmin receives fully filled AdminInfo objects.
                using (ADHelper ad = new ADHelper("sc.test", Query, QueryPass))
                {
                    string other, display;
                    Guid id;
                    Assert.True(ad.UserExists(@"SC\bob", out other, out id, out display));
                    batch.Add(new AdminInfo { x_ID = id, UserName = @"SC\bob", AnotherName = other, FullName = display, IsEnabled = true });
                    Assert.True(ad.GroupExists(@"SC\SC Admins", Query, QueryPass, "SC", out other, out id, out display));
                    batch.Add(new AdminInfo { x_ID = id, UserName = @"SC\SC Admins", AnotherName = other, FullName = display, IsADGroup = true, IsEnabled = true });
                }

                Assert.True(facade.BatchCreateAdmin(batch, new ManualResetEvent(false)));

                Assert.Contains(facade.GetAdminList(), a => a.x_ID == Bob && a.AnotherName == "bob@sc.test" && a.FullName == "Bob User");
                Assert.Contains(facade.GetAdminList(), a => a.x_ID == Admins && a.IsADGroup);
                // The batch carries a fresh x_ID but bob's two names swapped, and it is still
                // refused. The duplicate is recognised by name, not by id.
                Assert.Throws<Exception>(() => facade.BatchCreateAdmin(new List<AdminInfo> { new AdminInfo { x_ID = Guid.NewGuid(), UserName = "bob@sc.test", AnotherName = @"SC\bob" } },
                    new ManualResetEvent(false)));
            }
        }

        [Fact]
        public void DomainUserLogonMergesItsGroupAndRefusesAWrongPassword()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");
                // Permission and role are set on the group only, so the assertions below show the
                // logging-on member inheriting them.
                facade.CreateAdmin(new AdminInfo { UserName = @"SC\SC Admins", IsADGroup = true, IsEnabled = true, Permission = -1L, GroupRole = GroupRoleEnum.Administrator }, Query, QueryPass);
                AESEncryption aes = new AESEncryption();

                // The password is sent AES-encrypted, and the user logs on by UPN without being an
                // admin row of its own.
                AdminInfo admin = facade.AdminLogon("alice@sc.test", aes.Encrypt("Alice#2024"), "10.0.0.9");

                Assert.Equal(Alice, admin.x_ID);
                Assert.Equal(new List<Guid> { Admins }, admin.Groups);
                Assert.Equal(-1L, admin.Permission);
                Assert.Equal(GroupRoleEnum.Administrator, admin.GroupRole);
                // The logon IP is recorded on the group's admin row.
                Assert.Equal("10.0.0.9", facade.GetAdminByUserID(Admins).x_LastLogonIP);
                Assert.Throws<Exception>(() => facade.AdminLogon(@"SC\alice", aes.Encrypt("wrong"), "10.0.0.9"));
            }
        }

        [Fact]
        public void DomainQueryAccountIsCheckedStoredAndRemoved()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");
                string name, pass;

                facade.SetDomainAdmin(Query, QueryPass, true);
                facade.GetDomainAdmin(out name, out pass);
                // Joining with "|" compares both values in one assertion.
                Assert.Equal(Query + "|" + QueryPass, name + "|" + pass);

                facade.RemoveDomainAdmin(Query);
                facade.GetDomainAdmin(out name, out pass);
                // "|" means both values came back empty or null, since concatenating null gives an
                // empty string.
                Assert.Equal("|", name + "|" + pass);
            }
        }

        [Fact]
        public void ImportedDomainBecomesGroupsAndClients()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");

                // An extra virtual-root OU is placed first among the tree's children. The
                // assertions show the domain still maps to the Domain id with exactly three child
                // groups.
                List<ClientInfo> clients = Import(facade, new OrganizationUnit { Name = "sub.sc.test", Guid = Guid.NewGuid(), IsVirtualRoot = true });

                ClientGroupInfo domain = facade.GetClientGroupInfo(null).ChildGroupInfo.Single(g => g.ID == Domain);
                Assert.Equal("DOMAIN", domain.ClientGroupType);
                Assert.Equal(new[] { "Servers", "Staff", "Workstations" }, domain.ChildGroupInfo.Select(g => g.GroupName).OrderBy(n => n));
                // OU groups are found by their path in Description, written as domain\OU\OU.
                Assert.Equal(@"sc.test\Workstations\Lab", facade.GetClientGroupInfoByOU(@"sc.test\Workstations\Lab").Description);
                // The directory tree imported here yields five clients.
                Assert.Equal(5, clients.Count);
                ClientInfo lab = facade.GetClientByID(clients.Single(c => c.HostName == "LAB-PC01").x_ID);
                Assert.Equal(Lab, lab.GroupID);
                Assert.Equal(LabPc01, lab.DomainHostUUID);
                Assert.Equal("sc.test", lab.Domain);
                // ServicePack holds the value the import took from the directory for this
                // computer.
                Assert.Equal("22H2", lab.ServicePack);
            }
        }

        [Fact]
        public void RegisteringAgentKeepsItsImportedGroup()
        {
            using (new TestDatabase())
            {
                // The single-argument facade is the one the agent registration path uses here.
                BusinessFacade facade = new BusinessFacade("System");
                Guid imported = Import(facade).Single(c => c.HostName == "LAB-PC02").x_ID;
                bool isNew;

                // The agent registers with its OU path and domain. It is matched to the imported
                // row instead of creating a new one.
                ClientInfo client = facade.RegisterClient(NewClient("LAB-PC02", "10.0.0.6", domain: "sc.test"), false, @"sc.test\Workstations\Lab", out isNew);

                Assert.False(isNew);
                Assert.Equal(imported, client.x_ID);
                Assert.Equal(Lab, facade.GetClientByID(imported).GroupID);
                Assert.Equal(LabPc02, facade.GetClientByID(imported).DomainHostUUID);
            }
        }

        [Fact]
        public void SyncFollowsTheDirectory()
        {
            using (new TestDatabase())
            using (LdapConnection ldap = AdminConnection())
            {
                BusinessFacade facade = new BusinessFacade("System");
                Guid labPc02 = Import(facade).Single(c => c.HostName == "LAB-PC02").x_ID;
                try
                {
                    // Renames Office to Front Office, removes LAB-PC02, and adds a Branch OU with
                    // one computer. One sync must report all of these changes.
                    ldap.SendRequest(new ModifyDNRequest("ou=Office,ou=Workstations,dc=sc,dc=test", "ou=Workstations,dc=sc,dc=test", "ou=Front Office"));
                    ldap.SendRequest(new DeleteRequest("cn=LAB-PC02,ou=Lab,ou=Workstations,dc=sc,dc=test"));
                    ldap.SendRequest(new AddRequest("ou=Branch,dc=sc,dc=test", new DirectoryAttribute("objectClass", "organizationalUnit", "extensibleObject"),
                        new DirectoryAttribute("objectGUID", Guid.NewGuid().ToByteArray())));
                    ldap.SendRequest(Computer("BR-PC01,ou=Branch", Guid.NewGuid()));

                    List<ClientGroupInfo> groups = Sync(facade);
                    ClientGroupInfo branch = groups.Single(g => g.GroupName == "Branch");
                    // A group created by the sync is reported with Operation ADD.
                    Assert.Equal(OperationEnum.ADD, branch.Operation);
                    // The rename keeps the group id (Office) and changes its name and its path in
                    // Description.
                    Assert.Equal(@"sc.test\Workstations\Front Office", facade.GetClientGroupInfo(null).ChildGroupInfo.Single(g => g.ID == Domain)
                        .ChildGroupInfo.Single(g => g.ID == Workstations).ChildGroupInfo.Single(g => g.ID == Office && g.GroupName == "Front Office").Description);
                    // A computer deleted from the directory is removed from the clients.
                    Assert.Null(facade.GetClientByID(labPc02));
                    Assert.Equal(branch.ID, facade.GetClientStatus().Values.Single(c => c.HostName == "BR-PC01").GroupID);

                    ldap.SendRequest(new DeleteRequest("cn=BR-PC01,ou=Branch,dc=sc,dc=test"));
                    ldap.SendRequest(new DeleteRequest("ou=Branch,dc=sc,dc=test"));
                    // Removing the computer and then its OU makes the next sync report the Branch
                    // group as DELETE and drop it.
                    Assert.Equal(OperationEnum.DELETE, Sync(facade).Single(g => g.ID == branch.ID).Operation);
                    Assert.DoesNotContain(facade.GetClientGroupIDList(), id => id == branch.ID);
                }
                finally
                {
                    // The computer is deleted before its OU because LDAP refuses to delete an
                    // entry that still has children. Each step ignores
                    // DirectoryOperationException, since the try block may already have removed
                    // the entry.
                    foreach (string dn in new[] { "cn=BR-PC01,ou=Branch,dc=sc,dc=test", "ou=Branch,dc=sc,dc=test" })
                    {
                        try { ldap.SendRequest(new DeleteRequest(dn)); } catch (DirectoryOperationException) { }
                    }
                    // Restores the Office name and re-adds LAB-PC02 with its original objectGUID,
                    // so the other tests find the directory as they expect.
                    try { ldap.SendRequest(new ModifyDNRequest("ou=Front Office,ou=Workstations,dc=sc,dc=test", "ou=Workstations,dc=sc,dc=test", "ou=Office")); } catch (DirectoryOperationException) { }
                    try { ldap.SendRequest(Computer("LAB-PC02,ou=Lab,ou=Workstations", LabPc02, new DirectoryAttribute("sAMAccountName", "LAB-PC02$"),
                        new DirectoryAttribute("dNSHostName", "lab-pc02.sc.test"), new DirectoryAttribute("operatingSystem", "Windows 11 Pro"))); } catch (DirectoryOperationException) { }
                }
            }
        }

        /// <summary>
        /// Example: cnAndOu "BR-PC01,ou=Branch" gives DN "cn=BR-PC01,ou=Branch,dc=sc,dc=test" and
        /// sn "BR-PC01". The Guid is stored as its ToByteArray bytes, and the extra attributes are
        /// appended after the base set.
        /// </summary>
        private static AddRequest Computer(string cnAndOu, Guid guid, params DirectoryAttribute[] more)
        {
            AddRequest add = new AddRequest("cn=" + cnAndOu + ",dc=sc,dc=test", new DirectoryAttribute("objectClass", "top", "person", "organizationalPerson", "user", "computer", "extensibleObject"),
                new DirectoryAttribute("sn", cnAndOu.Split(',')[0]), new DirectoryAttribute("instanceType", "4"), new DirectoryAttribute("nTSecurityDescriptor", "D:"),
                new DirectoryAttribute("objectCategory", "cn=Computer,cn=Schema,cn=Configuration,dc=sc,dc=test"), new DirectoryAttribute("objectGUID", guid.ToByteArray()));
            add.Attributes.AddRange(more);
            return add;
        }

        private static List<ClientInfo> Import(BusinessFacade facade, OrganizationUnit firstChild = null)
        {
            OrganizationUnit tree;
            using (ADHelper ad = new ADHelper("sc.test", Query, QueryPass))
            {
                // The tree is read and the ADHelper disposed before the import writes anything.
                tree = ad.GetOUTree(false);
            }
            if (firstChild != null)
            {
                // Insert at index 0 puts the extra OU ahead of every OU read from the directory.
                tree.Children.Insert(0, firstChild);
            }
            List<ClientGroupInfo> groups = new List<ClientGroupInfo>();
            // The current group tree from GetClientGroupInfo(null) is passed as the import's
            // starting point. The groups list is passed by ref, and the clients returned by the
            // import are handed back to the caller.
            return facade.ImportOUToClientGroup(new ADDomain { Name = "sc.test", FlatName = "SC" }, Query, QueryPass, tree,
                facade.GetClientGroupInfo(null), true, DateTime.Today, ref groups);
        }

        private static List<ClientGroupInfo> Sync(BusinessFacade facade)
        {
            bool needRefresh = false;
            List<ClientInfo> clients = new List<ClientInfo>();
            List<ClientGroupInfo> groups = new List<ClientGroupInfo>();
            facade.SyncClientGroup(Query, QueryPass, DateTime.Today, ref needRefresh, ref clients, ref groups);
            // Every call site changes the directory first, so a sync that reports no refresh means
            // the changes were missed.
            Assert.True(needRefresh);
            return groups;
        }

        private static LdapConnection AdminConnection()
        {
            // The setting must read host:port. Without a port, server[1] throws
            // IndexOutOfRangeException.
            string[] server = ConfigurationManager.AppSettings["DomainController"].Split(':');
            // Binds with Basic authentication as the directory's admin entry, which may write
            // entries, unlike the query account.
            LdapConnection ldap = new LdapConnection(new LdapDirectoryIdentifier(server[0], int.Parse(server[1])), new NetworkCredential("cn=admin,dc=sc,dc=test", "Admin#2024"), AuthType.Basic);
            ldap.SessionOptions.ProtocolVersion = 3;
            ldap.Bind();
            // The caller owns the bound connection and disposes it.
            return ldap;
        }
    }
}
