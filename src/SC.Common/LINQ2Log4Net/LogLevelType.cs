/*
 * The two levels that ExecutionLog and Logger.Log accept.
 */
namespace SC.Common.LINQ2Log4Net
{
    public enum LogLevelType
    {
        Debug,
        INFO
    }
}
