/*
 * Values start at 1, so the zero default names neither environment.
 */
namespace SC.Server.Business.Licensing
{
    public enum KeystoneEnvironment
    {
        Production = 1,
        Staging = 2
    }
}
