/*
 * Plain data classes for client rows, client search criteria and client status counts, plus a
 * one-column id row. Only properties marked NotMapped are left out of the stored columns.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_Client.</summary>
    public class ClientInfo
    {
        public Guid x_ID { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public bool IsDomainOrWorkgroup { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string MacAddress { get; set; }
        public string CurrentLogonUser { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }
        public string ClientVersion { get; set; }
        public string MbamVersion { get; set; }
        public string MbaeVersion { get; set; }
        public string MbrwVersion { get; set; }
        public string DatabaseVersion { get; set; }
        public DateTime? DatabaseDate { get; set; }
        /// <summary>
        /// Status is stored as a single byte; ClientSearchFilter.Status filters on the same byte
        /// type.
        /// </summary>
        public byte x_Status { get; set; }
        public string x_LastLogonUser { get; set; }
        public DateTime? x_CurrentLogonTime { get; set; }
        public DateTime? x_LastLogonTime { get; set; }
        public DateTime? x_LastOfflineTime { get; set; }
        public string x_LastScanResult { get; set; }
        public DateTime? x_LastScanTime { get; set; }
        public Guid? x_PolicyID { get; set; }
        public string x_PolicyName { get; set; }
        public int? x_PolicyVersion { get; set; }
        public Guid? x_NewPolicyID { get; set; }
        public Guid? GroupID { get; set; }
        public Guid? DomainHostUUID { get; set; }

        /// <summary>
        /// NotMapped keeps Operation out of TBL_Client. It holds only in-memory state and defaults
        /// to the enum's zero value on every load.
        /// </summary>
        [NotMapped]
        public OperationEnum Operation { get; set; }
    }

    /// <summary>Row of TBL_ClientLastSeen.</summary>
    public class ClientLastSeen
    {
        /// <summary>
        /// DeleteClientLastSeen removes rows by this id, and UpdateClientLastSeen overwrites every
        /// column of the matching row.
        /// </summary>
        public Guid ClientID { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime? NextExpectedCheckIn { get; set; }
    }

    public class IPAndSubnetMask
    {
        public string IP { get; set; }
        public string SubnetMask { get; set; }
    }

    /// <summary>
    /// Each criterion is nullable or a reference type, so any one of them can be left without a
    /// value.
    /// </summary>
    public class ClientSearchFilter
    {
        public Guid? ID { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string IP { get; set; }
        public IPAndSubnetMask IPAndSubnetMask { get; set; }
        public string MacAddress { get; set; }
        public string DatabaseVersion { get; set; }
        /// <summary>Days without a scan.</summary>
        public int? NoScanTime { get; set; }
        public Guid? PolicyID { get; set; }
        public bool? IsNewPolicy { get; set; }
        public byte? Status { get; set; }
        public Guid? GroupID { get; set; }
    }

    /// <summary>
    /// Holds four separate client counts, one for each state.
    /// </summary>
    public class ClientStatusStatisticInfo
    {
        public int OnlineClientCount { get; set; }
        public int OfflineClientCount { get; set; }
        public int ScanningClientCount { get; set; }
        public int UnRegisteredClientCount { get; set; }
    }

    /// <summary>Row of TBL_RemoteInstallClient.</summary>
    public class RemoteInstallClientInfo
    {
        public Guid ID { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string IPAddress { get; set; }
        public string MbamVersion { get; set; }
        public string MbaeVersion { get; set; }
        public string ManagedClientVersion { get; set; }
        public string ServerAddress { get; set; }
        public bool IsManagedClient { get; set; }
        public string ExecutionResult { get; set; }
        public byte Status { get; set; }
        public DateTime LastDetectionTime { get; set; }
    }

    /// <summary>Row of a query returning only ids.</summary>
    public class GuidWrapper
    {
        /// <summary>
        /// Lets a query that selects only an id be read into an object.
        /// </summary>
        public Guid ID { get; set; }
    }
}
