/*
 * Defines the statistics rows sampled into the database and the result shapes that reports return.
 * The three stored tables each key a sample by time and group. The other classes carry names with
 * counts, per-client details or overall figures.
 */
using System;
using System.Collections.Generic;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_ThreatStatistics: threats detected and corrected per day and group.</summary>
    public class ThreatStatisticsInfo
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        /// <summary>
        /// Nullable here but not in ClientStatusStatisticsInfo, so a threat sample can belong to no
        /// group.
        /// </summary>
        public Guid? GroupID { get; set; }
        public int DetectionNumber { get; set; }
        public int CorrectionNumber { get; set; }
    }

    /// <summary>Row of TBL_ExploitsStatistics: exploits detected and corrected per day and group.</summary>
    public class ExploitsStatisticsInfo
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        public Guid? GroupID { get; set; }
        public int DetectionNumber { get; set; }
        public int CorrectionNumber { get; set; }
    }

    /// <summary>Row of TBL_ClientStatusStatistics: client counts per sample time and group.</summary>
    public class ClientStatusStatisticsInfo
    {
        public long ID { get; set; }
        public DateTime SampleTime { get; set; }
        /// <summary>
        /// Not nullable, so every client status sample names a group.
        /// </summary>
        public Guid GroupID { get; set; }
        public int OnlineClientNumber { get; set; }
        public int OfflineClientNumber { get; set; }
        public int ScanningClientNumber { get; set; }
    }

    /// <summary>The server machine's state; XML-serialized into the daily statistics. Disk sizes in MB, memory in MB.</summary>
    public class ServerSystemStatusInfo
    {
        public int CPUUsage { get; set; }
        /// <summary>
        /// Memory sizes are uint, while disk sizes use long.
        /// </summary>
        public uint PhysicalMemory { get; set; }
        public uint MemoryUsage { get; set; }
        public long SystemDiskSpace { get; set; }
        public long SystemDiskFreeSpace { get; set; }
        public long DatabaseDiskSpace { get; set; }
        public long DatabaseDiskFreeSpace { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }
    }

    public class OverallSystemInfo
    {
        /// <summary>"Good", "Normal" or "Bad".</summary>
        public string ServerStatus { get; set; }
        public int ClientWithLatestUpdate { get; set; }
        public int CommandCompleted { get; set; }
        public int TotalCommand { get; set; }
    }

    public class OnlineClientStatisticInfo
    {
        /// <summary>
        /// Has the same counts as ClientStatusStatisticsInfo, without ID or group.
        /// </summary>
        public DateTime SampleTime { get; set; }
        public int OnlineClientNumber { get; set; }
        public int OfflineClientNumber { get; set; }
        public int ScanningClientNumber { get; set; }
    }

    public class SimpleStatisticInfo
    {
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public class SimpleThreatStatisticInfo
    {
        /// <summary>
        /// These lists stay null until they are filled; there is one list per ThreatLevelEnum
        /// level.
        /// </summary>
        public List<SimpleStatisticInfo> CriticalThreat { get; set; }
        public List<SimpleStatisticInfo> ModerateThreat { get; set; }
        public List<SimpleStatisticInfo> MinorThreat { get; set; }
    }

    /// <summary>A top-N row: a threat, exploit, client or user name with its count.</summary>
    public class ThreatStatisticInfo
    {
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public class ThreatOnMachineStatisticsInfo
    {
        public Guid ClientID { get; set; }
        public string HostName { get; set; }
        public string ThreatName { get; set; }
        public int Number { get; set; }
        public DateTime LastDetectionTime { get; set; }
    }

    public class MachineStatisticsByThreatFilter
    {
        public string ThreatName { get; set; }
        public string HostName { get; set; }
        /// <summary>
        /// StartTime and EndTime are required, unlike the nullable bounds of the log filters.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class CommandStatisticInfo
    {
        /// <summary>
        /// Typed as CommandTypeEnum, while CommandInfo keeps the same value as a raw byte.
        /// </summary>
        public CommandTypeEnum CommandType { get; set; }
        public bool IsFinished { get; set; }
        /// <summary>
        /// Not nullable, unlike CommandInfo.FinishTime.
        /// </summary>
        public DateTime FinishTime { get; set; }
        public int Number { get; set; }
    }

    /// <summary>A client with an unfinished command; rows come ordered by CommandID.</summary>
    public class ClientCommandStatisticInfo
    {
        public long CommandID { get; set; }
        /// <summary>
        /// These are raw bytes: CommandType holds a CommandTypeEnum value, and Status holds a
        /// CommandToClientInfo.Status value such as 1 for sent.
        /// </summary>
        public byte CommandType { get; set; }
        public string HostName { get; set; }
        public DateTime SendTime { get; set; }
        public byte Status { get; set; }
    }

    public class ClientPolicyDeploymentStatisticsInfo
    {
        public string Name { get; set; }
        public int DeployedNumber { get; set; }
        public int UndeployedNumber { get; set; }
    }

    public class ClientPolicyStatisticInfo
    {
        public string PolicyName { get; set; }
        /// <summary>
        /// Nullable, so a count can belong to a policy name that has no version.
        /// </summary>
        public int? PolicyVersion { get; set; }
        public int Number { get; set; }
    }

    public class ClientPMStatisticsInfo
    {
        public int PMEnabled { get; set; }
        public int PMDisabled { get; set; }
        public int PMUnknown { get; set; }
    }
}
