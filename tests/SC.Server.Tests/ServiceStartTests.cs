using System;
using System.Threading;
using SC.Server.Business;
using SC.Server.Business.Licensing;
using SC.Server.Model;
using SC.Server.WindowsService;
using Xunit;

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
                Guid late = Register(facade, "PC-LATE", "00-11-22-33-44-01", DateTime.Now.AddMinutes(-5));
                Guid onTime = Register(facade, "PC-ONTIME", "00-11-22-33-44-02", DateTime.Now.AddHours(1));
                ClientCache.Current.Reload();
                PolicyCache.Current.Reload();
                UserCache.Current.ClearUserCache();

                Program service = new Program();
                service.Start();
                try
                {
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
                    service.Stop();
                }
            }
        }

        private static Guid Register(BusinessFacade facade, string hostName, string macAddress, DateTime nextExpectedCheckIn)
        {
            bool isNewClient;
            ClientInfo client = facade.RegisterClient(new ClientInfo
            {
                x_ID = Guid.NewGuid(), HostName = hostName, Domain = "corp.local", MacAddress = macAddress, IPAddress = "10.0.0.5", CurrentLogonUser = "user", OS = "Windows 10", ClientVersion = "1.0"
            }, false, null, out isNewClient);
            facade.AddClientLastSeen(new ClientLastSeen { ClientID = client.x_ID, LastSeen = DateTime.Now.AddHours(-1), NextExpectedCheckIn = nextExpectedCheckIn });
            return client.x_ID;
        }
    }
}
