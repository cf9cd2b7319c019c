/*
 * Starts the Windows service host with two clients last seen an hour ago: one whose expected
 * check-in passed five minutes ago and one due in an hour. The caches are reloaded or cleared
 * first so the service reads the seeded rows. The test polls until the late client is marked
 * Offline. It then checks that the on-time client stays Online and that each product had a licence
 * check attempt without becoming licensed.
 */
using System;
using System.Threading;
using SC.Server.Business;
using SC.Server.Business.Licensing;
using SC.Server.Model;
using SC.Server.WindowsService;
using Xunit;
using static SC.Server.Tests.TestData;

namespace SC.Server.Tests
{
    public class ServiceStartTests : IClassFixture<KeystoneStandIn>
    {
        [Fact]
        public void StartSweepsTimedOutClientsAndRunsTheLicenceCheck()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("System");
                Guid late = Seen(facade, "PC-LATE", DateTime.Now.AddMinutes(-5));
                Guid onTime = Seen(facade, "PC-ONTIME", DateTime.Now.AddHours(1));
                ClientCache.Current.Reload();
                PolicyCache.Current.Reload();
                UserCache.Current.ClearUserCache();

                Program service = new Program();
                service.Start();
                try
                {
                    // Polls at most 100 times at 100 ms; the assertion after the loop reports a
                    // sweep that never ran.
                    for (int i = 0; i < 100 && facade.GetClientByID(late).x_Status != (byte)StatusEnum.Offline; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal((byte)StatusEnum.Offline, facade.GetClientByID(late).x_Status);
                    Assert.Equal((byte)StatusEnum.Online, facade.GetClientByID(onTime).x_Status);

                    using (LicenseManager licenseManager = LicenseManager.CreateObject())
                    {
                        foreach (string productCode in new[] { "MBAM-C", "MBAE-C", "MBRW-C" })
                        {
                            Assert.NotNull(licenseManager.GetProductLicenseInfo(productCode).LastCheckAttempt);
                            Assert.False(licenseManager.GetIsProductLicensed(productCode));
                        }
                    }
                }
                finally
                {
                    // Stop runs even when an assertion fails, so the service does not keep running
                    // into later tests.
                    service.Stop();
                }
            }
        }

        /// <summary>
        /// Registers a client whose LastSeen is an hour ago with the given next expected check-in,
        /// and returns its ID.
        /// </summary>
        private static Guid Seen(BusinessFacade facade, string hostName, DateTime nextExpectedCheckIn)
        {
            ClientInfo client = Register(facade, NewClient(hostName, "10.0.0.5"));
            facade.AddClientLastSeen(new ClientLastSeen { ClientID = client.x_ID, LastSeen = DateTime.Now.AddHours(-1), NextExpectedCheckIn = nextExpectedCheckIn });
            return client.x_ID;
        }
    }
}
