using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SC.Server.DataAccess;
using Xunit;

// DataAccessHelper.ConnectionString is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SC.Server.Tests
{
    /// <summary>A fresh SQLite database file (schema and seed rows) that DataAccessHelper points at for one test.</summary>
    public sealed class TestDatabase : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "sc-test-" + Guid.NewGuid().ToString("N") + ".db");

        public TestDatabase()
        {
            DataAccessHelper.ConnectionString = "Data Source=" + path;
            DataAccessHelper.CreateDatabase();
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }
}
