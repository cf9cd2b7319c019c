/*
 * Four licensing calls, each answering with a KeystoneModel; Check takes a nullable seat count, so
 * a caller may omit it.
 */
namespace SC.Server.Business.Licensing
{
    public interface IKeystoneRepository
    {
        KeystoneModel Register(string machine_id, string product_code, string version, string product_language);
        KeystoneModel Redeem(string installation_token, string license_key);
        KeystoneModel Check(string installation_token, int? seatsUsed);
        KeystoneModel Unredeem(string installationToken);
    }
}
