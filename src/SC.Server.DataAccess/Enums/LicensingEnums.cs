/*
 * Declares licensing and customer status values with default numbering from zero in declaration
 * order, so inserting or reordering members shifts their numbers; for example, Active is 1 in both
 * KeyStatusEnum and EntitlementStatus.
 */
namespace SC.Server.DataAccess.Enums
{
    public enum KeyStatusEnum
    {
        Provisioned,
        Active,
        Refunded,
        Blacklisted,
    }

    public enum EntitlementStatus
    {
        Provisioned,
        Active,
        Grace,
        Expired,
    }

    public enum VolumeStatusEnum
    {
        UnUsed,
        InUse,
        InGrace,
        MaxedOut,
        LegalUsage,
        GraceUsage,
        Unknown,
        Provisioned,
    }

    public enum TermTypeEnum
    {
        Subscription,
        Perpetual,
        Usage,
        Evaluation,
        Trial,
        Extended,
    }

    public enum CustomerTypeEnum
    {
        Business,
        Consumer,
    }

    public enum AutoRenewStatusEnum
    {
        No,
        Yes,
        Failed,
        Cancelled,
    }
}
