/*
 * Storage contract for licensing records. Product license info is looked up by product code or
 * installation token, and can be built from a KeystoneModel response or saved directly.
 */
namespace SC.Server.Business.Licensing
{
    using SC.Server.DataAccess.Enums;
    using SC.Server.Model;

    public interface IDbLicenseRepository
    {
        void SetUpInitialLicensingData();
        ProductLicenseInfo GetLastCheck(string productCode);
        string GetInstallationToken(string productCode);
        ProductLicenseInfo GetProductLicenseInfo(string productCode);
        LicenseInfo GetLicenseInfo(ProductLicenseInfo pli);
        ProductLicenseInfo SaveProductLicenseInfo(KeystoneModel registrationModel);
        void SaveProductLicenseInfo(ProductLicenseInfo productLicenseInfo);
        void UpdateLicenseInfo(int id, LicenseInfo li);
        bool GetIsRegistered(string productCode);
        ProductLicenseInfo GetProductLicenseInfoByInstallToken(string installToken);
        ProductLicenseInfo SaveLicenseRedeemed(KeystoneModel licenseRedeemedModel);
        void DeleteProductLicenseInfoByInstallToken(string installToken);
        /// <summary>
        /// Combines a key value, its product record and a KeyStatusEnum into one LicenseInfo, which
        /// is returned to the caller.
        /// </summary>
        LicenseInfo CreateOrUpdateLicenseInfo(string licenseKey, ProductLicenseInfo productLicenseInfo, KeyStatusEnum keyStatus);
    }
}
