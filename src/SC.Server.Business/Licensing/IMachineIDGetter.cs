/*
 * Returns an identifier string for the current machine.
 */
namespace SC.Server.Business.Licensing
{
    public interface IMachineIDGetter
    {
        string GetMachineID();
    }
}
