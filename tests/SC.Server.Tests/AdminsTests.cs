/*
 * Exercises administrator management through BusinessFacade: creating, editing, renaming,
 * re-passwording and removing local admins, logon and its audit entries, and merging roles and
 * managed groups from domain-group admins. It also covers the UserCache of accessible groups,
 * admin-log filtering and paging, stored settings, and alert thresholds written into the service
 * config file. Every test but the threshold one runs inside its own TestDatabase. Each facade is
 * built with an acting user name, optionally with an IP and a server name, and those values appear
 * in the admin log entries read back through AdminLog. Group fixtures come from TestData's
 * NewGroup and AllClients, combined with the local helpers below.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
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
    public class AdminsTests
    {
        /// <summary>
        /// Creates an enabled Department-role local admin whose full name is the upper-cased user
        /// name, and returns the ID that CreateAdmin gives back. With no groups the params array is
        /// empty, so ManagedClientGroups becomes an empty list rather than null.
        /// </summary>
        private static Guid Local(BusinessFacade facade, string name, string password, long permission = 0, params Guid[] groups)
        {
            return facade.CreateAdmin(new AdminInfo
            {
                UserName = name, FullName = name.ToUpper(), Password = password, IsEnabled = true, Permission = permission,
                Role = AdminRoleEnum.Department, ManagedClientGroups = groups.Select(g => new ClientGroup(g.ToString())).ToList()
            }, null, null);
        }

        [Fact]
        public void LocalAdminsAreCreatedModifiedAndRemovedButTheBuiltInAdminStays()
        {
            using (new TestDatabase())
            {
                // The facade acts as "tester", and every change made through it feeds the admin
                // log compared at the end of this test.
                BusinessFacade facade = new BusinessFacade("tester", "10.0.0.1");
                Guid alice = Local(facade, "alice", "pw-a", 5);
                Guid bob = Local(facade, "bob", "pw-b");

                AdminInfo stored = facade.GetAdminByUserID(alice);
                // Passwords are stored as BCrypt hashes, so the check verifies the plain text
                // against the hash instead of comparing strings.
                Assert.True(BCrypt.Net.BCrypt.Verify("pw-a", stored.Password));
                stored.FullName = "Alice A";
                stored.Permission = 7;
                stored.IsEnabled = false;
                // The re-read below shows that ModifyAdmin saves name, permission and the disabled
                // state while the hash still matches the original password, so an edit that
                // carries the stored hash keeps the old password.
                Assert.Equal(5, facade.ModifyAdmin(stored));
                stored = facade.GetAdminByUserID(alice);
                Assert.True(stored.FullName == "Alice A" && stored.Permission == 7 && !stored.IsEnabled && BCrypt.Net.BCrypt.Verify("pw-a", stored.Password));
                facade.EnableAdmin(stored, true);
                Assert.True(facade.GetAdminByUserID(alice).IsEnabled);

                // Renaming keeps the ID, so later lookups with the same Guid find the admin under
                // its new name.
                facade.RenameAdmin(bob, "robert");
                // A wrong old password is refused with a plain Exception carrying the
                // OldPasswordInvalid message.
                Assert.Equal(GlobalStrings.OldPasswordInvalid_Message, Assert.Throws<Exception>(() => facade.ModifyAdminPassword(bob, "wrong", "pw-new")).Message);
                Assert.NotNull(facade.ModifyAdminPassword(bob, "pw-b", "pw-new").x_LastPasswordChange);
                Assert.True(BCrypt.Net.BCrypt.Verify("pw-new", facade.GetAdminByUserID(bob).Password));
                // A reset sets the password to the literal "Admin", as the BCrypt check two lines
                // down proves.
                facade.ResetAdminPassword(bob);
                AdminInfo robert = facade.GetAdminByUserID(bob);
                Assert.True(robert.UserName == "robert" && BCrypt.Net.BCrypt.Verify("Admin", robert.Password));
                // The built-in "Admin" account is listed alongside the two local admins, in the
                // order given.
                Assert.Equal(new[] { "Admin", "alice", "robert" }, facade.GetAdminList().Select(a => a.UserName));

                facade.RemoveAdmin(facade.GetAdminByUserID(alice));
                // The batch removal is handed the whole list, the built-in account included, yet
                // that account survives, as the next line asserts.
                facade.BatchRemoveAdmin(facade.GetAdminList());
                Assert.Equal("Admin", facade.GetAdminList().Single().UserName);
                // Entries come back newest first. The batch removal logs a single entry naming
                // only the removed local admin. The rename adds no entry, and across the three
                // password calls only one "Change" entry appears.
                Assert.Equal(new[] { "Remove users [robert].", "Remove user [alice].", "Change user [robert] password.", "Enable user [alice].", "Edit user [alice].",
                    "Create user [bob].", "Create user [alice]." }, AdminLog(facade));
            }
        }

        [Fact]
        public void LocalLogonStoresLastLogonAndReturnsTheRights()
        {
            using (new TestDatabase())
            {
                Guid group = Guid.NewGuid();
                // The admin is created by a facade acting as the built-in account. A second facade
                // then acts as the new user, so the logon and its log entry are attributed to that
                // user.
                Guid carol = Local(new BusinessFacade("Admin"), "carol", "pw", 3, group);
                BusinessFacade facade = new BusinessFacade("carol", "10.1.1.1");

                AdminInfo logon = facade.AdminLogon("carol", "pw", "10.1.1.1");
                // A Department-role local admin logs on with GroupRole User and gets back the
                // permission and managed group it was created with.
                Assert.True(logon.x_ID == carol && logon.Permission == 3 && logon.Role == AdminRoleEnum.Department && logon.GroupRole == GroupRoleEnum.User);
                Assert.Equal(group.ToString(), logon.ManagedClientGroups.Single().ID);
                AdminInfo stored = facade.GetAdminByUserID(carol);
                // A successful logon stamps the last-logon time and the caller's IP onto the
                // stored record.
                Assert.True(stored.x_LastLogon.HasValue && stored.x_LastLogonIP == "10.1.1.1");
                Assert.Contains(facade.GetAdminLogList(new AdminLogSearchFilter { AdminUser = "carol" }, null, 1, 10),
                    l => l.EventCategory == "SystemLogon" && l.EventID == (int)AdminEventEnum.Logon && l.ConsoleIP == "10.1.1.1");

                // The built-in account logs on with an extra false argument and receives
                // Permission -1, SuperAdmin and Administrator, yet its stored x_LastLogon stays
                // null afterwards.
                AdminInfo admin = new BusinessFacade("Admin").AdminLogon("Admin", "Admin", "10.1.1.2", false);
                Assert.True(admin.Permission == -1L && admin.Role == AdminRoleEnum.SuperAdmin && admin.GroupRole == GroupRoleEnum.Administrator);
                Assert.Null(facade.GetAdminByUserID(admin.x_ID).x_LastLogon);

                // An unknown name and a wrong password produce the same UserNotExist message, so
                // the error does not reveal which of the two was wrong.
                Assert.Equal(GlobalStrings.UserNotExist_Message, Assert.Throws<Exception>(() => facade.AdminLogon("nobody", "pw", "10.1.1.1")).Message);
                Assert.Equal(GlobalStrings.UserNotExist_Message, Assert.Throws<Exception>(() => facade.AdminLogon("carol", "wrong", "10.1.1.1")).Message);
                // The record read before this call is disabled; after that, even the correct
                // password yields the DisabledAccount message formatted with the user name.
                facade.EnableAdmin(stored, false);
                Assert.Equal(string.Format(GlobalStrings.DisabledAccount_Message, "carol"), Assert.Throws<Exception>(() => facade.AdminLogon("carol", "pw", "10.1.1.1")).Message);
            }
        }

        /// <summary>Groups G1 > G1a and G2 under All Clients, and the local admin dave who manages G1.</summary>
        private static (Guid g1, Guid g1a, Guid g2, Guid dave) DaveManagesG1(BusinessFacade facade)
        {
            // G1a is a child of G1, so an admin managing G1 reaches G1a through the tree, while
            // the sibling G2 stays out of its scope.
            Guid g1 = NewGroup(facade, "G1", AllClients), g1a = NewGroup(facade, "G1a", g1), g2 = NewGroup(facade, "G2", AllClients);
            return (g1, g1a, g2, Local(facade, "dave", "pw", 1, g1));
        }

        /// <summary>
        /// Adds an enabled AD-group entry with a caller-chosen ID, SuperAdmin and Administrator
        /// roles and one managed group through BatchCreateAdmin, passing an unsignalled
        /// ManualResetEvent. The returned ID is what tests put in a user's list of domain groups.
        /// </summary>
        private static Guid DomainGroupAdmin(BusinessFacade facade, Guid managed)
        {
            Guid ops = Guid.NewGuid();
            facade.BatchCreateAdmin(new List<AdminInfo>
            {
                new AdminInfo { x_ID = ops, UserName = "CORP\\Ops", IsADGroup = true, IsEnabled = true, Role = AdminRoleEnum.SuperAdmin,
                    GroupRole = GroupRoleEnum.Administrator, ManagedClientGroups = { new ClientGroup(managed.ToString()) } }
            }, new System.Threading.ManualResetEvent(false));
            return ops;
        }

        [Fact]
        public void RolesAndAccessGroupsMergeTheUserAndItsDomainGroups()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("Admin");
                var (g1, g1a, g2, dave) = DaveManagesG1(facade);
                Guid ops = DomainGroupAdmin(facade, g2);
                // This list stands for the domain groups the user belongs to; passing null means
                // none.
                List<Guid> opsList = new List<Guid> { ops };
                Guid builtIn = facade.GetAdminList().Single(a => a.UserName == "Admin").x_ID;

                // On its own the G1 admin is only a group User, its domain group lifts it to
                // Administrator, and the built-in account is Administrator by itself.
                Assert.Equal(new[] { GroupRoleEnum.User, GroupRoleEnum.Administrator, GroupRoleEnum.Administrator },
                    new[] { facade.GetGroupRoleByID(dave, null), facade.GetGroupRoleByID(dave, opsList), facade.GetGroupRoleByID(builtIn, null) });
                // A Department local admin alone maps to AdminRoleEnum.Invalid here, and
                // membership in the SuperAdmin domain group raises it to SuperAdmin.
                Assert.Equal(new[] { AdminRoleEnum.Invalid, AdminRoleEnum.SuperAdmin, AdminRoleEnum.SuperAdmin },
                    new[] { facade.GetUserRole(dave, null), facade.GetUserRole(dave, opsList), facade.GetUserRole(builtIn, null) });
                // Managed groups are the union of the user's own G1 and the domain group's G2, in
                // that order.
                Assert.Equal(new[] { g1.ToString(), g2.ToString() }, facade.GetUserManagedClientGroup(dave, opsList).Select(g => g.ID));
                // Access groups expand managed groups to their descendants, so managing G1 yields
                // G1 and then G1a.
                List<Guid> access = facade.GetAllAccessGroups(dave, null);
                Assert.Equal(new[] { g1, g1a }, access);
                // With the domain group, G2 joins the set. OrderBy moves G2 last because true
                // sorts after false, so the check does not depend on where G2 is returned.
                Assert.Equal(new[] { g1, g1a, g2 }, facade.GetAllAccessGroups(dave, opsList).OrderBy(g => g == g2));

                // The tree built from the accessible IDs keeps the All Clients root but names it
                // "<Inaccessible>" because it is not in the list, and G2 does not appear under it.
                ClientGroupInfo root = facade.GetClientGroupInfo(access);
                Assert.True(root.ID == AllClients && root.GroupName == "<Inaccessible>");
                Assert.Equal(g1, root.ChildGroupInfo.Single().ID);
                Assert.Equal(g1a, root.ChildGroupInfo.Single().ChildGroupInfo.Single().ID);
            }
        }

        [Fact]
        public void UserCacheFollowsUsersAndGroups()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("Admin");
                var (g1, g1a, g2, dave) = DaveManagesG1(facade);
                // Logging on as the built-in account yields the AdminInfo that is handed to
                // SetUserGroups below.
                AdminInfo admin = facade.AdminLogon("Admin", "Admin", "127.0.0.1");
                UserCache cache = UserCache.Current;
                // The cache is cleared so the lookups that follow rebuild their entries instead of
                // reusing anything cached earlier in the process.
                cache.ClearUserCache();

                // The buffered lookup returns the same descendant-expanded set as
                // GetAllAccessGroups: G1 and G1a.
                Assert.Equal(new[] { g1, g1a }, cache.GetBufferredClientGroupID(dave, null));
                cache.SetUserGroups(admin);
                Assert.True(cache.CanAccessGroup(dave, g1a) && !cache.CanAccessGroup(dave, g2) && !cache.isAllGroupsRole(dave) && cache.isAllGroupsRole(admin.x_ID));

                Guid g1b = Guid.NewGuid();
                // G1b exists only through these cache calls. Adding it under G1 makes it reachable
                // at once, and moving G1a under G2 takes G1a out of the G1 admin's reach.
                cache.AddGroup(g1b, g1);
                cache.MoveGroup(new ClientGroupInfo { ID = g1a, PID = g1 }, new ClientGroupInfo { ID = g2 });
                Assert.True(cache.CanAccessGroup(dave, g1b) && !cache.CanAccessGroup(dave, g1a) && cache.AllGroupIDList.Contains(g1b));
                // Giving the user G1 and G2 as managed groups in the cache makes G2 accessible
                // without touching the database.
                cache.UpdateUserGroups(new AdminInfo { x_ID = dave }, new List<Guid> { g1, g2 });
                Assert.True(cache.CanAccessGroup(dave, g2));
                // Deleting groups removes them both from per-user access and from the global group
                // list.
                cache.DeleteGroups(new List<Guid> { g2, g1b });
                Assert.True(!cache.CanAccessGroup(dave, g2) && !cache.AllGroupIDList.Contains(g2));

                // Dropping the users' cache entries takes away their access and their all-groups
                // role.
                cache.DeleteUser(dave);
                cache.BatchDeleteUser(new List<AdminInfo> { admin });
                Assert.True(!cache.CanAccessGroup(dave, g1) && !cache.isAllGroupsRole(admin.x_ID));
                // Clearing resets the global group list, which is then checked only by its count.
                cache.ClearUserCache();
                Assert.Equal(5, cache.AllGroupIDList.Count);
            }
        }

        [Fact]
        public void AdminLogIsFilteredSortedPagedAndCleared()
        {
            using (new TestDatabase())
            {
                // The two facades act as different users with different IPs, and only the first
                // one carries a server name.
                BusinessFacade ann = new BusinessFacade("ann", "1.1.1.1", "SRV"), ben = new BusinessFacade("ben", "2.2.2.2");
                ann.LogAdminEvent(AdminEventCategoryEnum.Administrators, AdminEventEnum.CreateAdmin, "a1");
                ben.LogAdminEvent(AdminEventCategoryEnum.Signature, AdminEventEnum.ChangeSignatureUpdateSetting, "b1");
                ann.LogAdminEvent(AdminEventCategoryEnum.Signature, AdminEventEnum.ChangeSignatureUpdateSetting, "a2");

                AdminLogSearchFilter annSignature = new AdminLogSearchFilter { AdminUser = "ann", EventCategory = "Signature" };
                // The first user has two entries, Signature has two (one per user), both filters
                // together match one, and a StartTime one minute ahead matches none.
                Assert.Equal(new[] { 2, 2, 1, 0 }, new[] { ann.GetAdminLogCount(new AdminLogSearchFilter { AdminUser = "ann" }),
                    ann.GetAdminLogCount(new AdminLogSearchFilter { EventCategory = "Signature" }), ann.GetAdminLogCount(annSignature),
                    ann.GetAdminLogCount(new AdminLogSearchFilter { StartTime = DateTime.Now.AddMinutes(1) }) });
                // Each entry records the facade's console IP and server name next to the
                // description.
                Assert.Equal("1.1.1.1 SRV a2", string.Join(" ", ann.GetAdminLogList(annSignature, null, 1, 10).Select(l => l.ConsoleIP + " " + l.ServerName + " " + l.Description)));
                // The helper passes the sort expression, a 1-based page index and the page size
                // with an empty filter, and joins the descriptions.
                Func<string, int, int, string> page = (sortBy, index, rows) => string.Join(",", ann.GetAdminLogList(new AdminLogSearchFilter(), sortBy, index, rows).Select(l => l.Description));
                // Default order is newest first, so page 1 of size 2 is a2,b1 and page 2 holds a1.
                // "Description" sorts ascending. "AdminUser DESC" puts the second user first and
                // leaves the first user's two entries in the order a2, a1.
                Assert.Equal(new[] { "a2,b1", "a1", "a1,a2,b1", "b1,a2,a1" }, new[] { page(null, 1, 2), page(null, 2, 2), page("Description", 1, 10), page("AdminUser DESC", 1, 10) });

                // Clearing removes every entry and leaves a single new one naming the user who
                // cleared; a null filter and a null sort then list everything.
                ben.ClearAdminLog();
                Assert.Equal(new[] { "ben Clear the admin logs." }, ann.GetAdminLogList(null, null, 1, 10).Select(l => l.AdminUser + " " + l.Description));
            }
        }

        [Fact]
        public void SettingsAreStoredAndReadBack()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("Admin");
                // A fresh database has no auto-download interval.
                Assert.Null(facade.GetSignatureConfigInfo().AutoDownloadInterval);
                // Version fields and the interval are written by separate calls, and the combined
                // read-back shows that neither call erases what the other stored.
                facade.ModifySignatureVersionInfo(new SignatureConfigInfo { Version = "1.2", Timestamp = "t1", LastUpdateTime = new DateTime(2024, 5, 1) });
                facade.ModifySignatureConfigInfo(new SignatureConfigInfo { AutoDownloadInterval = 60 });
                SignatureConfigInfo signature = facade.GetSignatureConfigInfo();
                Assert.True(signature.AutoDownloadInterval == 60 && signature.Version == "1.2" && signature.Timestamp == "t1" && signature.LastUpdateTime == new DateTime(2024, 5, 1));

                Assert.Null(facade.GetNotificationInfo());
                // Two passes: the first saves into an empty store, the second saves over the
                // first.
                foreach (string password in new[] { "smtp-secret", "other-secret" })
                {
                    Notification notification = new Notification();
                    notification.EmailNotification.SmtpServer.Password = password;
                    facade.SetNotificationInfo(notification);
                    // Saving must leave the caller's object holding the plain password.
                    Assert.Equal(password, notification.EmailNotification.SmtpServer.Password);
                    Assert.Equal(password, facade.GetNotificationInfo().EmailNotification.SmtpServer.Password);
                    // The raw Content of the MiscInfo row with this ID must not contain the
                    // password as plain text, while GetNotificationInfo still returns it readable.
                    Assert.DoesNotContain(password, DataAccessHelper.GetObject<MiscInfo, Guid>(new Guid("7C850A14-CAEB-419E-9188-134B9DD5027A"), LinqQueries.CompiledQuery_GetMiscInfoById).Content);
                }

                Assert.Equal(10, facade.GetCheckOUInterval());
                facade.SetCheckOUInterval(30);
                facade.SetCheckOUInterval(45);
                Assert.Equal(45, facade.GetCheckOUInterval());
                // The log entry text carries the latest interval.
                Assert.Contains("Set synchronization interval: 45 minutes.", AdminLog(facade));
            }
        }

        [Fact]
        public void ThreatThresholdIsWrittenToTheServiceConfigFile()
        {
            // The test edits the real config file next to the service executable, so it saves the
            // bytes and the write time first and restores both in finally.
            string configFile = Utility.GetServicePath("mbMgmtSvc") + ".config";
            byte[] original = File.ReadAllBytes(configFile);
            DateTime written = File.GetLastWriteTimeUtc(configFile);
            try
            {
                BusinessFacade facade = new BusinessFacade("Admin");
                facade.SetThreatDetectedThreshold(new ThreatDetectedThreshold { MaxAlertPerTrunk = 3, TrunkPeriod = 30, MinAlertInterval = 2, MaxEventDisplayedPerAlert = 8 }, AlertProducts.MBAE);
                ThreatDetectedThreshold mbae = facade.GetThreatDetectedThreshold(AlertProducts.MBAE), mbam = facade.GetThreatDetectedThreshold(AlertProducts.MBAM);
                Assert.Equal(new[] { 3, 30, 2, 8 }, new[] { mbae.MaxAlertPerTrunk, mbae.TrunkPeriod, mbae.MinAlertInterval, mbae.MaxEventDisplayedPerAlert });
                // Setting the threshold for one product leaves the other product on its own
                // values.
                Assert.Equal(new[] { 10, 60, 5, 20 }, new[] { mbam.MaxAlertPerTrunk, mbam.TrunkPeriod, mbam.MinAlertInterval, mbam.MaxEventDisplayedPerAlert });
                // The value is an appSettings entry keyed by product, holding the four numbers
                // comma-joined in the order MaxAlertPerTrunk, TrunkPeriod, MinAlertInterval,
                // MaxEventDisplayedPerAlert.
                Assert.Contains("AlertMBAEThreatDetectedThreshold\" value=\"3,30,2,8\"", File.ReadAllText(configFile));
                Configuration config = ConfigurationManager.OpenExeConfiguration(Utility.GetServicePath("mbMgmtSvc"));
                // Removing a product's key, saving and refreshing the cached section makes the
                // getter see the key missing; it then returns a threshold whose MaxAlertPerTrunk
                // is 0.
                config.AppSettings.Settings.Remove("AlertMBRWThreatDetectedThreshold");
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                Assert.Equal(0, facade.GetThreatDetectedThreshold(AlertProducts.MBRW).MaxAlertPerTrunk);
                // AP_None is refused with ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => facade.SetThreatDetectedThreshold(new ThreatDetectedThreshold(), AlertProducts.AP_None));
            }
            finally
            {
                // Restoring the bytes and write time, then refreshing the section, keeps later
                // readers from seeing the test's values.
                File.WriteAllBytes(configFile, original);
                File.SetLastWriteTimeUtc(configFile, written);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void DuplicateNameOrMissingPasswordIsRefused()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("Admin");
                // Name comparison ignores case, so "admin" collides with the built-in "Admin".
                Assert.Equal(GlobalStrings.ExistsUser_Message, Assert.Throws<Exception>(() => Local(facade, "admin", "pw")).Message);
                Assert.Equal(string.Format(GlobalStrings.ValidateEmpty_Message, "Password"), Assert.Throws<Exception>(() => Local(facade, "erin", "")).Message);
                // Neither refused attempt left a row, so only the built-in account remains.
                Assert.Single(facade.GetAdminList());
            }
        }
    }
}
