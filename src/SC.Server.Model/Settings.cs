/*
 * Holds server settings and state kept in the database: a generic TBL_Misc row, the syslog row and
 * several settings objects. SignatureConfigInfo turns itself into a TBL_Misc row under a fixed ID.
 * Notification is copied through a ModelXml round trip.
 */
using System;
using SC.Common;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_Misc: one setting or state value per fixed ID.</summary>
    public class MiscInfo
    {
        public Guid ID { get; set; }
        public string ObjectName { get; set; }
        public string Content { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public string LastModificationPerson { get; set; }
    }

    /// <summary>Row of TBL_SyslogConfiguration (a single row).</summary>
    public class SyslogConfiguration
    {
        public Guid ID { get; set; }
        public bool Enabled { get; set; }
        public string ServerAddress { get; set; }
        public int Port { get; set; }
        /// <summary>"UDP" or "TCP".</summary>
        public string Protocol { get; set; }
        public int Facility { get; set; }
        public int Severity { get; set; }
        public string ApplicationName { get; set; }
        /// <summary>"CEF" or JSON.</summary>
        public string PayloadFormat { get; set; }
    }

    /// <summary>Signature update settings, kept as XML in the Content of a TBL_Misc row.</summary>
    public class SignatureConfigInfo
    {
        /// <summary>
        /// A fixed row ID, so every save of these settings targets the same TBL_Misc row.
        /// </summary>
        private static readonly Guid MiscID = new Guid("7ec74c3e-c4e7-49a0-9d9c-1a37b8d7e07c");

        /// <summary>Minutes between automatic downloads; null: never.</summary>
        public int? AutoDownloadInterval { get; set; }
        public string Version { get; set; }
        public string Timestamp { get; set; }
        public DateTime? LastUpdateTime { get; set; }

        public MiscInfo ConvertToMiscInfo()
        {
            // Only ID and Content are set; ObjectName and both modification fields stay null on
            // the returned row.
            return new MiscInfo
            {
                ID = MiscID,
                Content = ParseObjectHelper.XMLSerializeObject(this)
            };
        }
    }

    public class ComputerScanTaskInfo
    {
        public string StartIP { get; set; }
        public string EndIP { get; set; }
        public DateTime StartTaskTime { get; set; }
        public DateTime FinishTaskTime { get; set; }
    }

    public class ThreatDetectedThreshold
    {
        public int MaxAlertPerTrunk { get; set; }
        /// <summary>Minutes.</summary>
        public int TrunkPeriod { get; set; }
        /// <summary>Minutes.</summary>
        public int MinAlertInterval { get; set; }
        public int MaxEventDisplayedPerAlert { get; set; }
    }

    /// <summary>Notification settings, kept as XML in the Content of a TBL_Misc row.</summary>
    public class Notification
    {
        public Notification()
        {
            // The constructors chain their defaults, so a newly built Notification reaches a
            // non-null SmtpServer.
            EmailNotification = new EmailNotificationInfo();
        }

        public EmailNotificationInfo EmailNotification { get; set; }

        /// <summary>
        /// Gives a deep copy that shares no objects with the source, so editing the copy's SMTP
        /// settings leaves the original unchanged; null gives null.
        /// </summary>
        public static Notification Clone(Notification notification)
        {
            return ModelXml.Clone(notification);
        }
    }

    public class EmailNotificationInfo
    {
        public EmailNotificationInfo()
        {
            SmtpServer = new SmtpServerInfo();
        }

        public SmtpServerInfo SmtpServer { get; set; }
    }

    public class SmtpServerInfo
    {
        public string Password { get; set; }
    }
}
