/*
 * Five trial states; none has an explicit value, so Available is zero.
 */
namespace SC.Server.Business.Licensing
{
    public enum TrialStatusEnum
    {
        Available, 
        Active,
        Expired,
        Grace,
        Unavailble
    }
}
