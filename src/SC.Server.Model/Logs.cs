/*
 * Defines the stored log rows for client security events, client system events and administrator
 * actions, plus the filters for searching each of them. The time bounds of every filter are
 * nullable, so each can be left unset.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_ClientSecurityLog; every public property goes into the JSON syslog payload.</summary>
    public class ClientSecurityLogInfo
    {
        public long ID { get; set; }
        public Guid ClientID { get; set; }
        public DateTime Time { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string LogonUser { get; set; }
        public string Source { get; set; }
        public string ThreatName { get; set; }
        /// <summary>
        /// Uses byte, the same underlying type as ThreatLevelEnum; ObjectTypeScanned and Action
        /// likewise match ObjectTypeEnum and ActionEnum.
        /// </summary>
        public byte ThreatLevel { get; set; }
        public byte ObjectTypeScanned { get; set; }
        public string ObjectScanned { get; set; }
        public byte Action { get; set; }
        public bool IsResolved { get; set; }
        public string Description { get; set; }
        public string Application { get; set; }
        public string ApplicationFullPath { get; set; }
        public string Operation { get; set; }
        public string Data { get; set; }
        public string Payload { get; set; }
        public string PayloadChecksum { get; set; }
        public string PayloadProc { get; set; }
        public string PayloadUrl { get; set; }
        public string Event { get; set; }
        public string MBRWTraceID { get; set; }
    }

    /// <summary>Row of TBL_ClientSystemLog.</summary>
    public class ClientSystemLogInfo
    {
        public long x_ID { get; set; }
        public Guid ClientID { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// Uses byte, the same type as LogTypeEnum and ClientSystemLogSearchFilter.LogType.
        /// </summary>
        public byte LogType { get; set; }
        public string LogonUser { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Row of TBL_AdminLog.</summary>
    public class AdminLogInfo
    {
        public long ID { get; set; }
        public DateTime Time { get; set; }
        public string AdminUser { get; set; }
        public string ConsoleIP { get; set; }
        public string ServerName { get; set; }
        /// <summary>
        /// Holds an AdminEventCategoryEnum member's name, e.g. "Client", not its number.
        /// </summary>
        public string EventCategory { get; set; }
        /// <summary>
        /// Holds an AdminEventEnum value as int, e.g. 100 for Logon.
        /// </summary>
        public int EventID { get; set; }
        public string Description { get; set; }
    }

    public class ClientSecurityLogSearchFilter
    {
        /// <summary>
        /// GroupID and ClientID are both nullable, so a filter can name a group, a client, both or
        /// neither.
        /// </summary>
        public Guid? GroupID { get; set; }
        public Guid? ClientID { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public class ClientSystemLogSearchFilter
    {
        public byte? LogType { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public class AdminLogSearchFilter
    {
        public string AdminUser { get; set; }
        public string EventCategory { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
