/*
 * Tests the licensing manager against a local licence server on port 8642 whose requests every
 * test here expects to be refused. KeystoneStandIn is the shared xUnit class fixture: it starts
 * the server script once before the first test and kills it after the last, unless something
 * already answers on the port. Each test opens a fresh TestDatabase and drives LicenseManager
 * through registration, redeem, checks or direct row edits. Each test then asserts that no product
 * became licensed or evaluating. The repository field writes rows directly, so tests can plant
 * tokens, keys and terms that the server never grants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using SC.Common;
using SC.Server.Business.Licensing;
using SC.Server.DataAccess;
using SC.Server.DataAccess.Enums;
using SC.Server.Model;
using Xunit;

namespace SC.Server.Tests
{
    /// <summary>Starts the refusing licence server stand-in (stubs/keystone) on 127.0.0.1:8642 unless something answers there already.</summary>
    public sealed class KeystoneStandIn : IDisposable
    {
        /// <summary>
        /// Passed to the script as its argument and probed by Answers, so both use the same port.
        /// </summary>
        private const int Port = 8642;
        /// <summary>
        /// Stays null when a listener already answered, which makes Dispose do nothing, so a server
        /// started elsewhere is never killed.
        /// </summary>
        private readonly Process process;

        public KeystoneStandIn()
        {
            // An existing listener is reused as is and no process is started.
            if (Answers())
            {
                return;
            }
            // The test output folder is searched first. When it lies outside the repository, the
            // search starts again from this source file's folder. Each walk climbs parent by
            // parent until stubs/keystone/keystone.py is found.
            DirectoryInfo root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(SourceDirectory());
            process = Process.Start(new ProcessStartInfo("python3", "stubs/keystone/keystone.py " + Port) { WorkingDirectory = root.FullName });
            // Waits at most 100 × 100 ms, about ten seconds, for the port to accept connections.
            // If it never does, construction still finishes without an error.
            for (int i = 0; i < 100 && !Answers(); i++)
            {
                Thread.Sleep(100);
            }
        }

        // For a build with its own output folder, the repository is found above this source file.
        private static string SourceDirectory([CallerFilePath] string sourceFile = null)
        {
            // CallerFilePath supplies this file's compile-time path, so the result does not depend
            // on the folder the tests run from.
            return Path.GetDirectoryName(sourceFile);
        }

        private static DirectoryInfo FindRoot(string start)
        {
            DirectoryInfo dir = new DirectoryInfo(start);
            // Returns null once the filesystem root is passed without finding the script.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "keystone", "keystone.py")))
            {
                dir = dir.Parent;
            }
            return dir;
        }

        /// <summary>
        /// True only if a TCP connection to the port completes; a refused connection raises
        /// SocketException and yields false. The client is disposed either way, closing the probe.
        /// </summary>
        private static bool Answers()
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    client.Connect("127.0.0.1", Port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            // Only a process this instance started is killed, then waited for so it has exited
            // before disposal finishes.
            if (process != null)
            {
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one KeystoneStandIn for all tests in this class and dispose
    /// it after them.
    /// </summary>
    public class LicensingTests : IClassFixture<KeystoneStandIn>
    {
        private const string Mbam = "MBAM-C";
        /// <summary>
        /// Reads and writes licence rows of the current TestDatabase directly, bypassing
        /// LicenseManager's registration and redeem calls.
        /// </summary>
        private readonly LocalLicenseRepository repository = new LocalLicenseRepository(new LoggingService());

        /// <summary>
        /// Fails if any product's info reports licensed or evaluation, or if the manager reports it
        /// licensed; a null info value passes.
        /// </summary>
        private static void AssertUnlicensed(LicenseManager manager)
        {
            foreach (KeyValuePair<SCHelper.LicenseTypeEnum, ProductLicenseInfo> product in manager.GetAllProductLicenseInfo())
            {
                Assert.False(product.Value != null && (product.Value.IsLicensed || product.Value.IsEval));
                Assert.False(manager.GetIsProductLicensed(product.Key));
            }
        }

        [Fact]
        public void InitialDataGivesOneUnlicensedRowPerProduct()
        {
            using (new TestDatabase())
            {
                LicenseManager.EnsureInitialLicensingDataIsSetUp();
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    manager.SetUpInitialLicensingData();

                    var all = manager.GetAllProductLicenseInfo();
                    // The expected order of rows is MBAM-C, MBAE-C, MBRW-C.
                    Assert.Equal(new[] { "MBAM-C", "MBAE-C", "MBRW-C" }, all.Values.Select(p => p.ProductCode));
                    Assert.Equal("Draberia Anti-Malware Premium", all[SCHelper.LicenseTypeEnum.MBAM].ProductName);
                    // Both the static setup and the instance setup ran, yet the table holds
                    // exactly three rows, so repeating setup adds no duplicates.
                    Assert.Equal(3, DataAccessHelper.GetList<ProductLicenseInfo>(ctx => ctx.Set<ProductLicenseInfo>()).Count);
                    // Every state query on a fresh row reports false: no registration, key, term,
                    // entitlement, volume or enabled state is set.
                    Assert.False(manager.GetIsProductRegistered(Mbam) || manager.GetIsKeyActive(Mbam) || manager.GetIsProducTermInEvaluation(Mbam)
                        || manager.GetProductTermIsInSubscription(Mbam) || manager.GetIsProductEntitlementActive(Mbam)
                        || manager.GetIsProductEntitlementIsExpired(Mbam) || manager.GetIsProductVolumeMaxedOut(Mbam)
                        || manager.GetIsProductVolumeInGrace(Mbam) || manager.GetIsProductVolumeInLegalUsage(Mbam) || manager.GetIsProductInLegalEvaluation(Mbam)
                        || manager.GetIsInAbusedState(Mbam) || manager.GetIsInEnabledState(Mbam));
                    AssertUnlicensed(manager);
                }
            }
        }

        [Fact]
        public void RegistrationRefusedLeavesTheProductUnregistered()
        {
            using (new TestDatabase())
            {
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    // The refused registration surfaces as an UnknownResponseException with the
                    // message Forbidden.
                    Assert.Equal("Forbidden", Assert.Throws<UnknownResponseException>(() => manager.RegisterProduct(Mbam, "1.0", "en")).Message);

                    ProductLicenseInfo stored = manager.GetProductLicenseInfo(Mbam);
                    // Although registration failed, the attempt stored a machine ID in upper-case
                    // GUID form (8-4-4-4-12 hex digits) and a last-attempt time. It stored no
                    // installation token and no successful contact.
                    Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", stored.MachineID);
                    Assert.True(stored.LastAttempt.HasValue);
                    Assert.Null(stored.InstallationToken);
                    Assert.Null(stored.LastSuccessfulContact);

                    // The install-time call that registers and redeems every product with one key
                    // fails the same way and registers nothing.
                    Assert.Throws<UnknownResponseException>(() => LicenseManager.RegisterAndRedeemAllProductsOnInstall("KEY-ALL"));
                    Assert.False(manager.GetIsProductRegistered(Mbam));
                    AssertUnlicensed(manager);
                }
            }
        }

        [Fact]
        public void RedeemRefusedKeepsTheKeyProvisioned()
        {
            using (new TestDatabase())
            {
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    // The key is saved before the redeem is refused, so KEY-1 remains stored as
                    // Provisioned.
                    Assert.Equal("Cannot find License", Assert.Throws<LicenseInvalidException>(() => manager.SaveKeyAndRedeemProduct(Mbam, "KEY-1")).Message);

                    ProductLicenseInfo stored = manager.GetProductLicenseInfo(Mbam, true);
                    Assert.Equal("KEY-1", stored.LicenseInfo.LicenseKeyValue);
                    Assert.Equal(KeyStatusEnum.Provisioned, stored.LicenseInfo.KeyStatus);
                    Assert.True(stored.HasKeyInAnyState);
                    // Unlike the refused registration above, this path leaves no machine ID.
                    Assert.Null(stored.MachineID);
                    Assert.False(manager.GetIsKeyActive(Mbam));
                    // With KEY-1 already held, saving a second key is rejected with
                    // ArgumentException. A direct redeem of KEY-9 fails as invalid, as KEY-1 did.
                    Assert.Throws<ArgumentException>(() => manager.SaveKeyAndRedeemProduct(Mbam, "KEY-9"));
                    Assert.Throws<LicenseInvalidException>(() => manager.RedeemProduct(Mbam, "KEY-9"));

                    // An unknown product code next to a known one: the call fails, no NOPE-X row
                    // is created and MBAE-C gets no token.
                    Assert.Throws<LicenseInvalidException>(() => LicenseManager.RegisterStartTrialForProducts(
                        new Dictionary<string, string> { { "NOPE-X", "KEY-2" }, { "MBAE-C", "KEY-2" } }));
                    Assert.Null(manager.GetProductLicenseInfo("NOPE-X"));
                    Assert.Null(manager.GetProductLicenseInfo("MBAE-C").InstallationToken);
                    AssertUnlicensed(manager);
                }
            }
        }

        [Fact]
        public void ChecksOfAnUnregisteredProductReturnNothing()
        {
            using (new TestDatabase())
            {
                int checks = 0;
                Action counter = () => checks++;
                LicenseManager.LicenseCheckPerformed += counter;
                try
                {
                    using (LicenseManager manager = LicenseManager.CreateObject())
                    {
                        // A product without a token yields null, yet the check still counts as
                        // performed once.
                        Assert.Null(manager.Check(Mbam, 5));
                        Assert.Equal(1, checks);

                        // The timer pass checks each of the three products, raising the count from
                        // 1 to 4. It stamps every row's LastCheckAttempt and leaves tokens null.
                        manager.BeginCheckTimerWork();
                        Assert.Equal(4, checks);
                        Assert.All(manager.GetAllProductLicenseInfo().Values, p => Assert.True(p.LastCheckAttempt.HasValue && p.InstallationToken == null));
                        AssertUnlicensed(manager);
                    }
                }
                finally
                {
                    // LicenseCheckPerformed is static, so the handler is removed here; otherwise
                    // it would keep counting checks in later tests.
                    LicenseManager.LicenseCheckPerformed -= counter;
                }
            }
        }

        // The refusing server never hands out a token: the test stores one to reach the calls that need it.
        [Fact]
        public void RefusalsForARegisteredProduct()
        {
            using (new TestDatabase())
            {
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    // The refused registration creates the MBAM-C row that the repository then
                    // loads and fills.
                    Assert.Throws<UnknownResponseException>(() => manager.RegisterProduct(Mbam, "1.0", "en"));
                    ProductLicenseInfo pli = repository.GetProductLicenseInfo(Mbam);
                    pli.InstallationToken = "TOKEN-1";
                    repository.CreateOrUpdateLicenseInfo("KEY-1", pli, KeyStatusEnum.Provisioned);
                    repository.SaveProductLicenseInfo(pli);

                    // Check returns the stored info unchanged: the same token, no entitlement
                    // status and a key still Provisioned.
                    ProductLicenseInfo checkedInfo = manager.Check(Mbam, 2);
                    Assert.Equal("TOKEN-1", checkedInfo.InstallationToken);
                    Assert.Null(checkedInfo.EntitlementStatus);
                    Assert.Equal(KeyStatusEnum.Provisioned, checkedInfo.LicenseInfo.KeyStatus);

                    Assert.Contains("license_invalid", Assert.Throws<LicenseInvalidException>(() => manager.RedeemProduct(Mbam, "KEY-1")).Message);
                    Assert.Equal("Forbidden", Assert.Throws<UnknownResponseException>(() => manager.UnredeemProduct(Mbam)).Message);
                    // UnredeemProductsOnUninstall gathers failures into an AggregateException.
                    // With a token stored for MBAM-C alone, exactly one UnknownResponseException
                    // is expected inside.
                    Assert.IsType<UnknownResponseException>(Assert.Throws<AggregateException>(() => LicenseManager.UnredeemProductsOnUninstall()).InnerExceptions.Single());

                    Assert.Equal("KEY-1", manager.GetProductLicenseInfo(Mbam).LicenseInfo.LicenseKeyValue);
                    // After every refusal the key stays stored and the product counts as
                    // registered, unlike the tokenless case where GetIsProductRegistered was
                    // false.
                    Assert.True(manager.GetIsProductRegistered(Mbam));
                    AssertUnlicensed(manager);
                }
            }
        }

        /// <summary>
        /// Two ways to be unlicensed despite an active subscription and entitlement: an Active key
        /// whose term ended a day ago (-1), or a Blacklisted key with 30 days left.
        /// </summary>
        [Theory]
        [InlineData(KeyStatusEnum.Active, -1)]
        [InlineData(KeyStatusEnum.Blacklisted, 30)]
        public void AnExpiredTermOrAnInactiveKeyIsNotLicensed(KeyStatusEnum keyStatus, int termDays)
        {
            using (new TestDatabase())
            {
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    manager.SetUpInitialLicensingData();
                    ProductLicenseInfo pli = repository.GetProductLicenseInfo(Mbam);
                    pli.TermStatus = TermTypeEnum.Subscription;
                    pli.EntitlementStatus = EntitlementStatus.Active;
                    pli.TermExpiresUtc = DateTime.UtcNow.AddDays(termDays);
                    repository.CreateOrUpdateLicenseInfo("KEY-1", pli, keyStatus);
                    repository.SaveProductLicenseInfo(pli);

                    Assert.True(manager.GetProductTermIsInSubscription(Mbam) && manager.GetIsProductEntitlementActive(Mbam));
                    // The key queries follow the stored status alone: GetIsKeyActive is true only
                    // for Active, and IsBlacklisted only for Blacklisted.
                    Assert.Equal(keyStatus == KeyStatusEnum.Active, manager.GetIsKeyActive(Mbam));
                    Assert.Equal(keyStatus == KeyStatusEnum.Blacklisted, manager.GetProductLicenseInfo(Mbam, true).IsBlacklisted);
                    AssertUnlicensed(manager);
                }
            }
        }

        [Fact]
        public void ARowChangedOutsideTheCodeLosesItsEntitlement()
        {
            using (new TestDatabase())
            {
                using (LicenseManager manager = LicenseManager.CreateObject())
                {
                    manager.SetUpInitialLicensingData();
                    // Grace and a volume limit of 10 are written through the repository, and the
                    // grace query reports them.
                    ProductLicenseInfo pli = repository.GetProductLicenseInfo(Mbam);
                    pli.EntitlementStatus = EntitlementStatus.Grace;
                    pli.VolumeLimit = 10;
                    repository.SaveProductLicenseInfo(pli);
                    Assert.True(manager.GetIsProductEntitlementIsGrace(Mbam));

                    // Raw SQL sets VolumeLimit to 1000 without going through the repository; {0}
                    // is filled with the product code and {1} with 1000.
                    DataAccessHelper.ExecuteNonQuery(DataAccessHelper.ConnectionString,
                        "UPDATE TBL_ProductLicenseInfo SET VolumeLimit={1} WHERE ProductCode={0}", Mbam, 1000);

                    // Reading back returns the row with volume limit and entitlement cleared, so
                    // the grace state is gone rather than the altered limit being taken as stored.
                    ProductLicenseInfo reset = manager.GetProductLicenseInfo(Mbam);
                    Assert.Null(reset.VolumeLimit);
                    Assert.Null(reset.EntitlementStatus);
                    Assert.False(manager.GetIsProductEntitlementIsGrace(Mbam));
                    AssertUnlicensed(manager);
                }
            }
        }
    }
}
