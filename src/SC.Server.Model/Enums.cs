/*
 * Defines the fixed values the model stores in byte and int columns or as names in log text.
 * Several enums write into one column and must stay aligned. StatusEnum, ClientStatusEnum and
 * ClientStatus share ClientInfo.x_Status. ClientCommandStatus and CommandStatusEnum share
 * CommandToClientInfo.Status. That is why their members reuse each other's values or pick values
 * that don't clash.
 */
namespace SC.Server.Model
{
    /// <summary>Client state kept in ClientInfo.x_Status.</summary>
    public enum StatusEnum : byte
    {
        Offline = 0,
        Online = 1,
        Scanning = 2,
        Disable = 3
    }

    /// <summary>Values StartCommand writes into ClientInfo.x_Status (same column as StatusEnum).</summary>
    public enum ClientStatusEnum : byte
    {
        /// <summary>
        /// Equals StatusEnum.Online (1), so a client marked Connected reads back as Online.
        /// </summary>
        Connected = StatusEnum.Online,
        /// <summary>
        /// 4 lies past StatusEnum's last value (Disable, 3), so Deploying can't be mistaken for any
        /// StatusEnum member when read back.
        /// </summary>
        Deploying = 4
    }

    /// <summary>Status of a computer imported from Active Directory that never registered (same column as StatusEnum).</summary>
    public enum ClientStatus : byte
    {
        /// <summary>
        /// This is 0, so an imported computer reads as StatusEnum.Offline.
        /// </summary>
        UntrustedUnknown = StatusEnum.Offline
    }

    /// <summary>CommandToClientInfo.Status of a command not yet fetched by its client.</summary>
    public enum ClientCommandStatus : byte
    {
        /// <summary>
        /// 0 sits below CommandStatusEnum's first value, so both enums can share the byte column
        /// without overlap.
        /// </summary>
        NotSent = 0
    }

    /// <summary>CommandToClientInfo.Status after the client fetched the command (same column as ClientCommandStatus).</summary>
    public enum CommandStatusEnum : byte
    {
        Sent = 1,
        Started = 2,
        Finished = 3,
        /// <summary>
        /// 255 is the largest byte value, well apart from the 1 to 3 progression.
        /// </summary>
        Unknown = 0xFF
    }

    /// <summary>
    /// The byte values match CommandInfo.CommandType and ClientCommandInfo.CommandType, which store
    /// them raw, so renumbering a member changes what stored commands mean.
    /// </summary>
    public enum CommandTypeEnum : byte
    {
        FullScan = 1,
        PartialScan = 2,
        UpdateDatabase = 3,
        FlashScan = 4,
        ClientScan = 5,
        GetDBVersion = 6,
        Deploy = 7,
        AgentUpdate = 8,
        SettingSync = 9,
        ObsoleteRestoreThreatsFromQuarantine = 10
    }

    public enum LogTypeEnum : byte
    {
        Information = 0,
        Warning = 1,
        Error = 2
    }

    public enum ThreatLevelEnum : byte
    {
        /// <summary>
        /// Values rise with severity, so comparing the numbers orders threats from Minor (0) to
        /// Critical (2).
        /// </summary>
        Minor = 0,
        Moderate = 1,
        Critical = 2
    }

    public enum ObjectTypeEnum : byte
    {
        File = 0,
        Folder = 1,
        Registry = 2,
        Memory = 3,
        Process = 4
    }

    public enum ActionEnum : byte
    {
        Detected = 0,
        Quarantined = 1,
        Deleted = 2,
        Blocked = 3,
        Ignored = 4
    }

    /// <summary>
    /// Unlike the other enums stored in byte columns, this one keeps the default int underlying
    /// type.
    /// </summary>
    public enum AlertProducts
    {
        AP_None = 0,
        MBAM = 1,
        MBAE = 2,
        MBRW = 3
    }

    /// <summary>Stored by name in AdminLogInfo.EventCategory.</summary>
    public enum AdminEventCategoryEnum
    {
        /// <summary>
        /// Members are stored by name, so renaming one stops existing log rows from matching it,
        /// while reordering does no harm.
        /// </summary>
        General,
        Admin,
        Administrators,
        AdministrationSetting,
        SystemLogon,
        DomainUser,
        Client,
        SystemLog,
        Command,
        Group,
        GroupPolicy,
        Policy,
        PolicyManagement,
        Signature
    }

    /// <summary>Stored as int in AdminLogInfo.EventID: keep the values.</summary>
    public enum AdminEventEnum
    {
        /// <summary>
        /// Numbers are grouped by hundreds per area: 1xx admins, 2xx administration settings, 3xx
        /// policies, 4xx clients and logs, 5xx groups, 6xx commands, 7xx remote installation, 8xx
        /// other settings.
        /// </summary>
        Logon = 100,
        CreateAdmin = 101,
        ModifyAdmin = 102,
        RemoveAdmin = 103,
        EnableAdmin = 104,
        ModifyAdminPassword = 105,
        AdminPurgedTheAdminLog = 106,

        SetDomainQueryAccount = 200,
        RemoveDomainQueryAccount = 201,
        SetCheckOUInterval = 202,

        AddPolicy = 300,
        EditPolicy = 301,
        DeployPolicy = 302,
        SetDefaultPolicy = 303,
        ChangePolicyPrty = 304,
        DefaultPolicySpecific = 305,
        NoDefaultPolicy = 306,

        RemoveClients = 400,
        ClientOperation_Move = 401,
        Client_ClearSecurityLog = 402,
        ClientLog_Remove = 403,
        EventDB_CleanSystemLogs = 404,

        ClientGroupCreated = 500,
        ClientGroupOperation_Move = 501,
        Group_Add_OU = 502,
        Group_Update = 503,
        Group_Delete = 504,

        Command_SendCommand = 600,
        QuickScan_SendCommand = 601,
        GroupQuickScan_SendCommand = 602,
        FullScan_SendCommand = 603,
        GroupFullScan_SendCommand = 604,
        Update_SendCommand = 605,
        GroupUpdate_SendCommand = 606,
        Client_SendFlashScan = 607,
        Command_SendRestoreCommand = 608,

        RemoteInstallComputers_InstallationCompleted = 700,
        RemoteInstallComputers_UninstallationCompleted = 701,
        RemoteInstallComputers_Skipping = 702,
        RemoteInstallComputers_Failure = 703,
        RemoteInstallComputers_ClearScanResult = 704,

        ChangeSignatureUpdateSetting = 800,
        AdministrationSettings_Notification_Set = 801
    }

    public enum AdminRoleEnum
    {
        None = 0,
        SuperAdmin = 1,
        Department = 2,
        Invalid = 3
    }

    public enum GroupRoleEnum
    {
        User = 0,
        Administrator = 1
    }

    public enum DeploymentClientEnum
    {
        IPRange = 0,
        IP = 1,
        Hostname = 2,
        Domain = 3,
        Group = 4
    }

    /// <summary>RemoteInstallClientInfo.Status; 0xFF is kept free (used as a dummy original value).</summary>
    public enum RemoteComputerStatusEnum : byte
    {
        /// <summary>
        /// The enum is declared as byte; members use 0 to 8, leaving 0xFF (255) unassigned.
        /// </summary>
        None = 0,
        In_Test = 1,
        In_Installation = 2,
        In_Removal = 3,
        Succeeded_Removal = 4,
        Skipped = 5,
        Failed = 6,
        Canceled = 7,
        Aborted = 8
    }

    public enum RemoteComputerActionEnum
    {
        Check,
        Install,
        Uninstall
    }

    public enum OperationEnum
    {
        ADD,
        MODIFY,
        DELETE
    }
}
