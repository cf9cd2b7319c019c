/*
 * Maps a fixed set of model types onto named tables of a SQLite database through Entity Framework
 * Core, one context instance per connection string. While the model is built, every XElement
 * property on a listed type is stored as compact XML text, a few types get explicit keys and a
 * foreign key, and every string or Guid column is then given NOCASE collation. The file also
 * defines the row classes for the daily per-group snapshot tables, which share the IDailyGroupRow
 * shape of sample time and group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    /// <summary>
    /// Takes its connection string in the constructor and applies it in OnConfiguring, so a caller
    /// needs no DbContextOptions to create one.
    /// </summary>
    public class ScDataContext : DbContext
    {
        /// <summary>
        /// OnModelCreating walks this map to register each type under its table name and to attach
        /// XML conversion, so a new entity type needs an entry here to get either.
        /// </summary>
        private static readonly Dictionary<Type, string> Tables = new Dictionary<Type, string>
        {
            { typeof(ClientInfo), "TBL_Client" },
            { typeof(ClientLastSeen), "TBL_ClientLastSeen" },
            { typeof(ClientGroupInfo), "TBL_ClientGroup" },
            { typeof(RemoteInstallClientInfo), "TBL_RemoteInstallClient" },
            { typeof(AdminEntity), "TBL_Admin" },
            { typeof(AdminLogInfo), "TBL_AdminLog" },
            { typeof(MiscInfo), "TBL_Misc" },
            { typeof(SyslogConfiguration), "TBL_SyslogConfiguration" },
            { typeof(PolicyEntity), "TBL_Policy" },
            { typeof(CommandInfo), "TBL_Command" },
            { typeof(CommandToClientInfo), "TBL_CommandToClient" },
            { typeof(ClientSecurityLogInfo), "TBL_ClientSecurityLog" },
            { typeof(ClientSystemLogInfo), "TBL_ClientSystemLog" },
            { typeof(ThreatStatisticsInfo), "TBL_ThreatStatistics" },
            { typeof(ExploitsStatisticsInfo), "TBL_ExploitsStatistics" },
            { typeof(ClientStatusStatisticsInfo), "TBL_ClientStatusStatistics" },
            { typeof(OverallSystemStatusStatistics), "TBL_OverallSystemStatusStatistics" },
            { typeof(ClientGroupStatistics), "TBL_ClientGroupStatistics" },
            { typeof(ClientPolicyStatistics), "TBL_ClientPolicyStatistics" },
            { typeof(ClientSignatureStatistics), "TBL_ClientSignatureStatistics" },
            { typeof(ProductLicenseInfo), "TBL_ProductLicenseInfo" },
            { typeof(LicenseInfo), "TBL_LicenseInfo" }
        };

        private readonly string connectionString;

        public ScDataContext(string connectionString)
        {
            this.connectionString = connectionString;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Suppresses the warning EF Core raises when it detects an ambient System.Transactions
            // transaction, so work done inside a TransactionScope does not produce it.
            optionsBuilder.UseSqlite(connectionString)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.AmbientTransactionWarning));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // XElement is a mutable reference type, so change tracking needs this comparer: the
            // snapshot is a deep copy made with new XElement(x), and DeepEquals compares
            // structure, so an element edited in place still counts as modified on SaveChanges. A
            // null element hashes to 0 and snapshots as null.
            ValueComparer<XElement> xmlComparer = new ValueComparer<XElement>(
                (a, b) => XNode.DeepEquals(a, b),
                x => x == null ? 0 : x.ToString().GetHashCode(),
                x => x == null ? null : new XElement(x));

            foreach (KeyValuePair<Type, string> table in Tables)
            {
                var entity = modelBuilder.Entity(table.Key).ToTable(table.Value);
                // GetProperties returns public instance properties only, so an XElement property
                // that is not public gets no converter.
                foreach (PropertyInfo property in table.Key.GetProperties())
                {
                    if (property.PropertyType == typeof(XElement))
                    {
                        // DisableFormatting writes the XML without indentation or line breaks, and
                        // reading parses it back with XElement.Parse.
                        entity.Property(property.Name).HasConversion(
                            new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<XElement, string>(
                                x => x.ToString(SaveOptions.DisableFormatting), s => XElement.Parse(s)), xmlComparer);
                    }
                }
            }

            // The key names here do not fit EF's ID or type-name-plus-ID convention, so each is
            // declared explicitly; the other listed types rely on the convention, such as the long
            // ID of the statistics rows.
            modelBuilder.Entity<ClientInfo>().HasKey(c => c.x_ID);
            modelBuilder.Entity<ClientSystemLogInfo>().HasKey(l => l.x_ID);
            modelBuilder.Entity<ClientLastSeen>().HasKey(l => l.ClientID);
            modelBuilder.Entity<ProductLicenseInfo>().HasKey(p => p.ProductCode);
            // Ties each ProductLicenseInfo through LicenseInfoID to one LicenseInfo, which lists
            // them in ProductLicenseInfos.
            modelBuilder.Entity<ProductLicenseInfo>().HasOne(p => p.LicenseInfo).WithMany(l => l.ProductLicenseInfos).HasForeignKey(p => p.LicenseInfoID);

            // SQL Server compared text case-insensitively; Guids are text in SQLite and raw SQL passes them in lower case.
            foreach (IMutableEntityType entityType in modelBuilder.Model.GetEntityTypes())
            {
                // Runs after every entity and key above is configured, so the loop sees every
                // property of every registered type.
                foreach (IMutableProperty property in entityType.GetProperties())
                {
                    // Unwraps Nullable so a Guid? column such as PolicyID gets the same collation
                    // as a Guid one.
                    Type type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    if (type == typeof(string) || type == typeof(Guid))
                    {
                        // SQLite's NOCASE folds only ASCII letters, which covers the hex digits of
                        // a Guid, so "ABC…" and "abc…" compare equal.
                        property.SetCollation("NOCASE");
                    }
                }
            }
        }
    }

    /// <summary>A row of a daily per-group snapshot table.</summary>
    public interface IDailyGroupRow
    {
        DateTime SampleTime { get; }
        Guid GroupID { get; }
    }

    /// <summary>Row of TBL_OverallSystemStatusStatistics: the daily snapshot of one group, with the server's state.</summary>
    public class OverallSystemStatusStatistics : IDailyGroupRow
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        public Guid GroupID { get; set; }
        public string ServerStatus { get; set; }
        /// <summary>
        /// Stored as compact XML text by the converter set up in OnModelCreating.
        /// </summary>
        public XElement ServerInfo { get; set; }
        public int ClientNumber { get; set; }
        public int OnlineClientNumber { get; set; }
        public int ClientWithLatestUpdate { get; set; }
        public int CommandCompleted { get; set; }
        public int TotalCommand { get; set; }
        public int PMEnabled { get; set; }
        public int PMDisabled { get; set; }
        public int PMUnknown { get; set; }
        public int MBAEEnabled { get; set; }
        public int MBAEDisabled { get; set; }
        public int MBAEUnknown { get; set; }
    }

    /// <summary>Row of TBL_ClientGroupStatistics: the clients of one group on a day.</summary>
    public class ClientGroupStatistics : IDailyGroupRow
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        public Guid GroupID { get; set; }
        public string GroupName { get; set; }
        public int ClientNumber { get; set; }
    }

    /// <summary>Row of TBL_ClientPolicyStatistics: per day and group, the clients holding a policy version and those waiting for the policy.</summary>
    public class ClientPolicyStatistics : IDailyGroupRow
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        public Guid GroupID { get; set; }
        /// <summary>
        /// Nullable, so both this column and PolicyVersion can hold no value for a row.
        /// </summary>
        public Guid? PolicyID { get; set; }
        public string PolicyName { get; set; }
        public int? PolicyVersion { get; set; }
        public int ClientNumber { get; set; }
        public int PendingNumber { get; set; }
    }

    /// <summary>Row of TBL_ClientSignatureStatistics: per day and group, the clients on a signature version.</summary>
    public class ClientSignatureStatistics : IDailyGroupRow
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        public Guid GroupID { get; set; }
        /// <summary>
        /// A string column, so comparisons on it use the NOCASE collation.
        /// </summary>
        public string DatabaseVersion { get; set; }
        public int ClientNumber { get; set; }
    }
}
