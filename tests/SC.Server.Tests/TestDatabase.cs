/*
 * Gives each test its own throwaway SQLite file and helpers that seed it through BusinessFacade. A
 * TestDatabase must be constructed first, since its constructor points the static DataAccessHelper
 * connection string at the new file and builds the schema there; disposing it removes that file.
 * TestData then registers clients, creates groups and reads the admin log against whichever
 * database was set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SC.Server.Business;
using SC.Server.DataAccess;
using SC.Server.Model;
using Xunit;

// DataAccessHelper.ConnectionString is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SC.Server.Tests
{
    /// <summary>A fresh SQLite database file (schema and seed rows) that DataAccessHelper points at for one test.</summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives every instance a distinct file
        /// name in the temp folder.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "sc-test-" + Guid.NewGuid().ToString("N") + ".db");

        public TestDatabase()
        {
            DataAccessHelper.ConnectionString = "Data Source=" + path;
            DataAccessHelper.CreateDatabase();
        }

        public void Dispose()
        {
            // Pooled connections can keep the file open, which would make the delete fail on
            // Windows, so the pools are emptied first.
            SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }

    /// <summary>Set-up shared by the test classes.</summary>
    public static class TestData
    {
        public static readonly Guid AllClients = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1"), Ungrouped = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");

        /// <summary>
        /// The MAC address is built from the host name, so "pc1" gives "MAC-pc1".
        /// </summary>
        public static ClientInfo NewClient(string host, string ip, Guid? group = null, string domain = "corp.local", string mask = null)
        {
            return new ClientInfo
            {
                x_ID = Guid.NewGuid(), HostName = host, Domain = domain, IsDomainOrWorkgroup = true, IPAddress = ip, SubnetMask = mask, MacAddress = "MAC-" + host,
                CurrentLogonUser = "user", OS = "Windows 10", ClientVersion = "1.0", MbamVersion = "1.0", GroupID = group
            };
        }

        public static ClientInfo Register(BusinessFacade facade, ClientInfo client)
        {
            bool isNew;
            // The isNew flag is discarded; only the returned ClientInfo is passed on.
            return facade.RegisterClient(client, false, null, out isNew);
        }

        public static Guid NewGroup(BusinessFacade facade, string name, Guid parent, string description = null)
        {
            return facade.CreateClientGroup(new ClientGroupInfo { GroupName = name, PID = parent, Description = description });
        }

        /// <summary>The admin log's descriptions, newest first.</summary>
        public static List<string> AdminLog(BusinessFacade facade)
        {
            return facade.GetAdminLogList(null, null, 1, 0).Select(l => l.Description).ToList();
        }
    }
}
