using System;
using SC.Server.Business;
using SC.Server.Model;
using Xunit;

namespace SC.Server.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CreatedAdminIsListedAndAudited()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("tester", "127.0.0.1");

                Guid id = facade.CreateAdmin(new AdminInfo { UserName = "operator1", FullName = "Operator One", Password = "secret", IsEnabled = true }, null, null);

                Assert.Contains(facade.GetAdminList(), a => a.x_ID == id && a.UserName == "operator1" && a.FullName == "Operator One");
                Assert.Contains(facade.GetAdminLogList(new AdminLogSearchFilter(), null, 1, 10),
                    l => l.AdminUser == "tester" && l.EventID == (int)AdminEventEnum.CreateAdmin && l.Description == "Create user [operator1].");
            }
        }

        [Fact]
        public void UpdateClientVersionWritesOnlyTheVersionColumns()
        {
            using (new TestDatabase())
            {
                BusinessFacade facade = new BusinessFacade("System");
                bool isNewClient;
                ClientInfo client = facade.RegisterClient(new ClientInfo
                {
                    x_ID = Guid.NewGuid(), HostName = "PC-01", Domain = "corp.local", MacAddress = "00-11-22-33-44-55",
                    IPAddress = "10.0.0.5", CurrentLogonUser = "user1", OS = "Windows 10", ClientVersion = "1.0"
                }, false, null, out isNewClient);

                facade.UpdateClientVersion(client.x_ID, "2.0");

                ClientInfo stored = facade.GetClientByID(client.x_ID);
                Assert.True(isNewClient);
                Assert.Equal("2.0", stored.ClientVersion);
                Assert.Equal("2.0", stored.MbamVersion);
                Assert.Equal("PC-01", stored.HostName);
                Assert.Equal("00-11-22-33-44-55", stored.MacAddress);
                Assert.Equal(new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F"), stored.GroupID);
            }
        }
    }
}
