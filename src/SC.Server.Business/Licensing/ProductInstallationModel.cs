/*
 * JSON shapes for licensing service replies. Product maps product fields, and KeystoneModel wraps
 * status, message and an Installation, then turns that installation into a ProductLicenseInfo
 * ready for storage.
 */
namespace SC.Server.Business.Licensing
{
    using System.Net;
    using Newtonsoft.Json;
    using SC.Server.DataAccess.Enums;
    using SC.Server.Model;

    public class Product
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// The converter turns "business" or "consumer", in any letter case, into CustomerTypeEnum
        /// and throws on any other text.
        /// </summary>
        [JsonProperty("customer_type")]
        [JsonConverter(typeof(CustomerTypeEnumStatusSerializer))]
        public CustomerTypeEnum CustomerType { get; set; }

        [JsonProperty("active")]
        public bool IsActive { get; set; }

        [JsonProperty("grace_multiplier")]
        public double GraceMultiplier { get; set; }

        [JsonProperty("grace_term_days")]
        public int GraceTermDays { get; set; }
    }

    public class KeystoneModel
    {
        /// <summary>
        /// Has no JsonProperty attribute, so it is filled only if the JSON carries a member with a
        /// matching name; otherwise it keeps its default.
        /// </summary>
        public HttpStatusCode HttpStatus { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("installation")]
        public Installation Installation { get; set; }

        /// <summary>
        /// Returns null when the installation, its product or the product code is missing.
        /// licenseInfo is dereferenced for its Id before any check, so it must not be null.
        /// Entitlement fields are copied only when an entitlement is present.
        /// </summary>
        public ProductLicenseInfo GetProductLicenseInfo(LicenseInfo licenseInfo)
        {
            var registrationModel = new ProductLicenseInfo();
            if (Installation == null || Installation.Product == null || string.IsNullOrEmpty(Installation.Product.Code)) return null;

            registrationModel.ProductCode = Installation.Product.Code;
            registrationModel.MachineID = Installation.MachineId;
            registrationModel.ProductName = Installation.Product.Name;
            registrationModel.InstallationToken = Installation.InstallationToken;
            registrationModel.GraceMult = Installation.Product.GraceMultiplier;
            registrationModel.GraceTermDays = Installation.Product.GraceTermDays;
            registrationModel.IsActive = Installation.Product.IsActive;
            registrationModel.LicenseInfoID = licenseInfo.Id;

            if (Installation.Entitlement != null)
            {
                registrationModel.TermStatus = Installation.Entitlement.TermType;
                registrationModel.TermExpiresUtc = Installation.Entitlement.TermEndsOnUtc;
                registrationModel.EntitlementStatus = Installation.Entitlement.Status;
                registrationModel.IsAbused = Installation.Entitlement.IsAbused;
                registrationModel.IsEnabled = Installation.Entitlement.Enabled;
            }

            // With no key value the record is left unlinked: the LicenseInfoID set above is
            // cleared to null along with LicenseInfo.
            if (!string.IsNullOrEmpty(licenseInfo.LicenseKeyValue))
            {
                registrationModel.LicenseInfo = licenseInfo;
                registrationModel.LicenseInfo.SetHash();
            }
            else
            {
                registrationModel.LicenseInfoID = null;
                registrationModel.LicenseInfo = null;
            }

            // Runs after every field, including the linked LicenseInfo and its own hash, has been
            // assigned.
            registrationModel.SetHash();
            return registrationModel;
        }
    }
}
