/*
 * Maps configured product codes to display info and license types, and keeps local per-product
 * license records (ProductLicenseInfo) and license-key records (LicenseInfo) in step with
 * registration and redemption data carried by a KeystoneModel. ProductSettings reads three product
 * codes from appSettings, and LocalLicenseRepository uses them to seed one record per product. The
 * repository then reads and writes rows through DataAccessHelper with compiled queries keyed by
 * product code, installation token, key value or id, calling SetHash on a record just before most
 * upserts. When a read throws DataIntegrityException, the entity it carries has its entitlement
 * fields cleared, its hash recomputed and the reset written back, so most callers get a reset
 * record or null instead of the exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using SC.Common;

namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// Settings for licensing
    /// </summary>
    public static class ProductSettings
    {
        /// <summary>
        /// Used to determine product code for MBAM corporate 
        /// </summary>
        private const string ConfigSectionProductCodeMBAM = "ProductCode_MBAMC";

        /// <summary>
        /// Used to determine product code for MBAE corporate 
        /// </summary>
        private const string ConfigSectionProductCodeMBAE = "ProductCode_MBAEC";

        /// <summary>
        /// Used to determine product code for MBRW corporate
        /// </summary>
        private const string ConfigSectionProductCodeMBRW = "ProductCode_MBRWC";


        #region methods

        /// <summary>
        /// Returns the three configured codes in a fixed order: MBAM, MBAE, MBRW. A missing
        /// appSettings key gives a null entry here, unlike GetAllProductsWithInfo, which
        /// substitutes a default code.
        /// </summary>
        internal static List<string> GetAllProducts()
        {
            List<string> result = new List<string>() { ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAM]
                                                     , ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAE]
                                                     , ConfigurationManager.AppSettings[ConfigSectionProductCodeMBRW]
                                                     };

            return result;
        }
        #endregion



        #region instance fields

        /// <summary>
        /// Version of the assembly that holds Utility. It is read once, when the type initializes,
        /// and the same string goes into every ProductInfo built below.
        /// </summary>
        static string mbmcBuildVersion = System.Reflection.Assembly.GetAssembly(typeof(Utility)).GetName().Version.ToString();
        /// <summary>
        /// Builds a new dictionary on each call, keyed by product code. Each code comes from
        /// appSettings or falls back to a built-in default. If two settings hold the same code,
        /// Dictionary.Add throws ArgumentException.
        /// </summary>
        public static Dictionary<string, ProductInfo> GetAllProductsWithInfo()
        {
            Dictionary<string, ProductInfo> dic = new Dictionary<string, ProductInfo>();

            string productCodeMBAM = ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAM] ?? "MBAM-B";
            string productCodeMBAE = ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAE] ?? "MBAE-B";
            string productCodeMBRW = ConfigurationManager.AppSettings[ConfigSectionProductCodeMBRW] ?? "MBRW-B";

            dic.Add(productCodeMBAM, new ProductInfo(mbmcBuildVersion, "en", "Draberia Anti-Malware Premium", productCodeMBAM));
            dic.Add(productCodeMBAE, new ProductInfo(mbmcBuildVersion, "en", "Draberia Anti-Exploit Premium", productCodeMBAE));
            dic.Add(productCodeMBRW, new ProductInfo(mbmcBuildVersion, "en", "Draberia Anti-Ransomware Premium", productCodeMBRW));

            return dic;
        }

        public static KeyValuePair<string, ProductInfo> GetProductConfiguration(string productCode) {
            if (string.IsNullOrEmpty(productCode)) {
                throw new ArgumentException("productCode");
            }
            // String == is an ordinal, case-sensitive match, unlike GetLicenseTypeEnum, which
            // ignores case. With no match, SingleOrDefault returns default(KeyValuePair), whose
            // Key and Value are both null.
            return GetAllProductsWithInfo().Where(a => a.Key == productCode).SingleOrDefault();

        }

        /// <summary>
        /// Maps a license type straight to its raw appSettings value, with none of the defaults
        /// GetAllProductsWithInfo uses, so a missing key returns null. Any enum value other than
        /// the three handled here throws NotSupportedException.
        /// </summary>
        public static string GetProductCode(SCHelper.LicenseTypeEnum productLicenseFor)
        {
            if (productLicenseFor == SCHelper.LicenseTypeEnum.MBAE)
            {
                return ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAE];
            }
            else if (productLicenseFor == SCHelper.LicenseTypeEnum.MBAM)
            {
                return ConfigurationManager.AppSettings[ConfigSectionProductCodeMBAM];
            } 
            else if (productLicenseFor == SCHelper.LicenseTypeEnum.MBRW)
            {
                return ConfigurationManager.AppSettings[ConfigSectionProductCodeMBRW];
            }
            else
            {
                throw new NotSupportedException(productLicenseFor.ToString());
            }
        }

        /// <summary>
        /// Reverse of GetProductCode. It returns null for null or empty input and for codes that
        /// match no setting.
        /// </summary>
        public static SCHelper.LicenseTypeEnum? GetLicenseTypeEnum(string productCode)
        {
            SCHelper.LicenseTypeEnum? result;
            result = null;
            if (string.IsNullOrEmpty(productCode))
            {
                return result;
            }

            // The comparison is case-insensitive and invariant, and the checks run in order MBAM,
            // MBAE, MBRW, so a code shared by two settings resolves to the earlier type. A missing
            // setting makes GetProductCode return null, and Equals(null) is false, so that branch
            // can never match.
            if (productCode.Equals(GetProductCode(SCHelper.LicenseTypeEnum.MBAM), StringComparison.InvariantCultureIgnoreCase))
            {
                result = SCHelper.LicenseTypeEnum.MBAM;
            }
            else if (productCode.Equals(GetProductCode(SCHelper.LicenseTypeEnum.MBAE), StringComparison.InvariantCultureIgnoreCase))
            {
                result = SCHelper.LicenseTypeEnum.MBAE; 
            }
            else if (productCode.Equals(GetProductCode(SCHelper.LicenseTypeEnum.MBRW), StringComparison.InvariantCultureIgnoreCase))
            {
                result = SCHelper.LicenseTypeEnum.MBRW;
            }
            else
            {
                result = null;
            }

            return result;
        }
        #endregion
    }

    /// <summary>
    /// Local database implementation of IDbLicenseRepository. It stores one ProductLicenseInfo row
    /// per product code, optionally linked by LicenseInfoID to a LicenseInfo row holding the
    /// license key.
    /// </summary>
    public class LocalLicenseRepository : IDbLicenseRepository
    {


        #region instance fields

        /// <summary>
        /// Assigned only by the injecting constructor. The parameterless constructor leaves it
        /// null, and most methods below log through it.
        /// </summary>
        protected readonly ILoggingService loggingService;
        #endregion

        #region constructors

        public LocalLicenseRepository() { }

        /// <summary>
        /// Creates a new instance of the LocalLicenseRepository object.
        /// </summary>
        /// <param name="loggingService">A reference to an ILoggingService instance</param>
        
        [Ninject.Inject]
        public LocalLicenseRepository(ILoggingService loggingService)
        {
            // Rejects a null logger here so the failure shows at construction rather than at the
            // first log call.
            if (loggingService == null)
            {
                throw new ArgumentNullException("loggingService");
            }
            this.loggingService = loggingService;
        }

        #endregion



        #region IDbLicenseRepository members

        /// <summary>
        /// Seeds one blank row per configured product code, holding only the code and display name.
        /// Existing rows are left untouched, so repeated calls insert nothing new. This read is not
        /// wrapped for DataIntegrityException, so that exception propagates from here.
        /// </summary>
        public void SetUpInitialLicensingData()
        {
            SC.Server.Model.ProductLicenseInfo productLicenseInfo = null;

            // productLicenseInfo is captured by the delegate and reassigned by each lookup, so no
            // state carries over from one product code to the next.
            ProductSettings.GetAllProducts().ForEach(delegate(string productCode)
            {
                //Only add blank record if one does not exist in the database
                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(productCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
                if (productLicenseInfo == null)
                {
                    // The display name comes from GetProductConfiguration, which matches the code
                    // case-sensitively against the same configuration values.
                    productLicenseInfo = new SC.Server.Model.ProductLicenseInfo()
                    {
                        ProductCode = productCode,
                        ProductName = ProductSettings.GetProductConfiguration(productCode).Value.Name
                    };
                    // SetHash runs after every field is set and before the insert, so the stored
                    // hash reflects the final values.
                    productLicenseInfo.SetHash();

                    DataAccess.DataAccessHelper.InsertOrUpdate<Model.ProductLicenseInfo, string>(productLicenseInfo, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode, productCode);
                }
            });
        }

        /// <summary>
        /// Returns the stored installation token. It returns null when no row exists or when an
        /// integrity reset yields nothing.
        /// </summary>
        public string GetInstallationToken(string productCode)
        {
            SC.Server.Model.ProductLicenseInfo productLicenseInfo = null;

            try
            {
                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(productCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
            }
            catch (DataIntegrityException die)
            {
                // A hash mismatch is not surfaced to the caller: the tampered entity is reset and
                // the row is read again.
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }

            if (productLicenseInfo == null)
            {
                return null;
            }

            return productLicenseInfo.InstallationToken;
        }


        /// <summary>
        /// Returns the product row as stored, without attaching its LicenseInfo object;
        /// GetProductLicenseInfo does attach it.
        /// </summary>
        public Model.ProductLicenseInfo GetRegistration(string productCode)
        {
            loggingService.Info("Entring GetRegistration with product code: {0}", productCode);

            Model.ProductLicenseInfo productLicenseInfo = null;
            try
            {
                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(productCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
            }
            catch (DataIntegrityException die)
            {
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }

            return productLicenseInfo;
        }

        /// <summary>
        /// Persists a caller-built record. Its hash is computed first, then the linked LicenseInfo
        /// is upserted by id, and only then the product row is upserted by product code, so the key
        /// row exists before the product row that points to it is saved.
        /// </summary>
        public void SaveProductLicenseInfo(Model.ProductLicenseInfo productLicenseInfo)
        {
            loggingService.Debug("Entring SaveProductLicenseInfo (ProductLicenseInfo)");

            if (productLicenseInfo == null)
            {
                loggingService.Warn("productLicenseInfo is null");
                throw new ArgumentNullException("productLicenseInfo");
            }

            if (string.IsNullOrEmpty(productLicenseInfo.ProductCode))
            {
                loggingService.Warn("productLicenseInfo.ProductCode is empty");
                // An empty product code also raises ArgumentNullException, because the row is
                // keyed by this code.
                throw new ArgumentNullException("productLicenseInfo.ProductCode");
            }

            productLicenseInfo.SetHash();

            // The LicenseInfo is written only when both the id and the loaded object are present.
            // The LicenseInfo is saved as given, without a SetHash call on it here.
            if (productLicenseInfo.LicenseInfoID != null && productLicenseInfo.LicenseInfo != null)
            {
                loggingService.Debug("About to insert/update LicenseInfo {0}", productLicenseInfo.LicenseInfo.Id);

                DataAccess.DataAccessHelper.InsertOrUpdate<Model.LicenseInfo, int>(productLicenseInfo.LicenseInfo, DataAccess.LinqQueries.CompiledQuery_GetLicenseInfoByID, productLicenseInfo.LicenseInfo.Id);
            }

            loggingService.Debug("About to insert/update ProductLicenseInfo for {0}", productLicenseInfo.ProductCode);

            DataAccess.DataAccessHelper.InsertOrUpdate<Model.ProductLicenseInfo, string>(productLicenseInfo, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode, productLicenseInfo.ProductCode);

            loggingService.Debug("Leaving SaveProductLicenseInfo (ProductLicenseInfo)");
        }

        /// <summary>
        /// Update or Save the registration to the internal database.
        /// </summary>
        /// <param name="keystoneModel">Registration object with an install token.</param>
        public Model.ProductLicenseInfo SaveProductLicenseInfo(KeystoneModel keystoneModel)
        {
            // Records a registration response: it loads or creates the row for the response's
            // product code, overwrites its fields from the response, links the license key when
            // one is given, rehashes and upserts.
            loggingService.Debug("Entring SaveProductLicenseInfo..");
            if (keystoneModel == null)
            {
                loggingService.Warn("registrationModel is null");
                throw new ArgumentNullException("registrationModel");
            }

            if (keystoneModel.Installation == null)
            {
                loggingService.Warn("registrationModel.Installation is null");
                throw new ArgumentNullException("registrationModel.Installation");
            }

            // Loads the row together with its LicenseInfo. When none exists, a fresh object is
            // used, and the upsert at the end inserts it.
            Model.ProductLicenseInfo productLicenseInfo = this.GetProductLicenseInfo(keystoneModel.Installation.Product.Code);
            if (productLicenseInfo == null)
            {
                productLicenseInfo = new SC.Server.Model.ProductLicenseInfo();
            }

            productLicenseInfo.ProductCode = keystoneModel.Installation.Product.Code;
            productLicenseInfo.InstallationToken = keystoneModel.Installation.InstallationToken;

            productLicenseInfo.IsActive = keystoneModel.Installation.Product.IsActive;
            productLicenseInfo.ProductName = keystoneModel.Installation.Product.Name;
            productLicenseInfo.RegisteredOnUtc = keystoneModel.Installation.RegisteredAtUtc;
            // With no entitlement, IsAbused becomes null rather than false, so the row keeps
            // "unknown" distinct from "not abused".
            productLicenseInfo.IsAbused = keystoneModel.Installation.Entitlement == null ? (bool?)null : keystoneModel.Installation.Entitlement.IsAbused;
            productLicenseInfo.GraceMult = keystoneModel.Installation.Product.GraceMultiplier;
            productLicenseInfo.GraceTermDays = keystoneModel.Installation.Product.GraceTermDays;
            // The entitlement fields are copied together or cleared together, so a row never keeps
            // entitlement values from an earlier response next to new registration data.
            if (keystoneModel.Installation.Entitlement != null)
            {
                productLicenseInfo.VolumeStatus = keystoneModel.Installation.Entitlement.VolumeStatus;
                productLicenseInfo.VolumeLimit = keystoneModel.Installation.Entitlement.VolumeLimit;
                productLicenseInfo.VolumeUsed = keystoneModel.Installation.Entitlement.VolumeUsed;
                productLicenseInfo.TermStatus = keystoneModel.Installation.Entitlement.TermType;
                productLicenseInfo.TermExpiresUtc = keystoneModel.Installation.Entitlement.TermEndsOnUtc;
                productLicenseInfo.EntitlementStatus = keystoneModel.Installation.Entitlement.Status;
            }
            else
            {
                productLicenseInfo.VolumeStatus = (DataAccess.Enums.VolumeStatusEnum?)null;
                productLicenseInfo.VolumeLimit = (int?)null;
                productLicenseInfo.VolumeUsed = (int?)null;
                productLicenseInfo.TermStatus = (DataAccess.Enums.TermTypeEnum?)null;
                productLicenseInfo.TermExpiresUtc = (DateTime?)null;
                productLicenseInfo.EntitlementStatus = (DataAccess.Enums.EntitlementStatus?)null;
            }

            // Without a non-empty key, the row keeps whatever LicenseInfo link it was loaded with.
            if (keystoneModel.Installation != null && keystoneModel.Installation.Entitlement != null
               && keystoneModel.Installation.Entitlement.Key != null
               && !string.IsNullOrEmpty(keystoneModel.Installation.Entitlement.Key.LicenseKey))
            {
                // This saves the LicenseInfo and sets LicenseInfo and LicenseInfoID on
                // productLicenseInfo. It runs before SetHash, so the hash is computed after the
                // link is assigned.
                CreateOrUpdateLicenseInfo(keystoneModel.Installation.Entitlement.Key.LicenseKey, productLicenseInfo, keystoneModel.Installation.Entitlement.Key.KeyStatus);
            } 

            productLicenseInfo.SetHash();

            // Upsert keyed by product code: it inserts the new object created above or updates the
            // loaded row.
            DataAccess.DataAccessHelper.InsertOrUpdate<Model.ProductLicenseInfo, string>(productLicenseInfo, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode, productLicenseInfo.ProductCode);

            return productLicenseInfo;
        }

        /// <summary>
        /// A product counts as registered only when its row exists and holds a non-empty
        /// installation token. A row seeded by SetUpInitialLicensingData has no token, so it
        /// returns false.
        /// </summary>
        public bool GetIsRegistered(string productCode)
        {
            if (string.IsNullOrEmpty(productCode))
            {
                throw new ArgumentNullException("productCode");
            }

            Model.ProductLicenseInfo productLicenseInfo = null;


            productLicenseInfo = GetRegistration(productCode);
            
            loggingService.Debug("After loading the registration object");
            if (productLicenseInfo == null)
            {
                loggingService.Debug("Registration object is null");
            }

            // Example: a row whose InstallationToken is "" returns false, and only a non-empty
            // token returns true.
            return (productLicenseInfo != null && !string.IsNullOrEmpty(productLicenseInfo.InstallationToken));
        }


        /// <summary>
        /// Applies a license-redemption response to an existing product row. Unlike
        /// SaveProductLicenseInfo(KeystoneModel), it never creates the row, and throws when none is
        /// found.
        /// </summary>
        public Model.ProductLicenseInfo SaveLicenseRedeemed(KeystoneModel licenseRedeemedModel)
        {
            if (licenseRedeemedModel == null)
            {
                throw new ArgumentNullException("licenseRedeemedModel");
            }

            if (licenseRedeemedModel.Installation == null)
            {
                throw new ArgumentNullException("licenseRedeemedModel.Installation");
            }

            if (licenseRedeemedModel.Installation.Product == null)
            {
                throw new ArgumentNullException("licenseRedeemedModel.Installation.Product");
            }

            if (string.IsNullOrEmpty(licenseRedeemedModel.Installation.Product.Code))
            {
                throw new ArgumentNullException("licenseRedeemedModel.Installation.Product.Code");
            }

            if (licenseRedeemedModel.Installation.Entitlement == null)
            {
                throw new ArgumentNullException("licenseRedeemedModel.Installation.Entitlement");
            }

            if (string.IsNullOrEmpty(licenseRedeemedModel.Installation.LicenseKey))
            {
                // The key is read from Installation.LicenseKey, not from Entitlement.Key, which
                // the registration save uses.
                throw new ApplicationException("License Key is missing");
            }

            Model.ProductLicenseInfo productLicenseInfo = null;

            try
            {
                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(licenseRedeemedModel.Installation.Product.Code, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
            }
            catch (DataIntegrityException die)
            {
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }

            // A null here means either no seeded row or an integrity reset that could not recover
            // the row.
            if (productLicenseInfo == null)
            {
                throw new ApplicationException("No product record was located in the database.");
            }

            // The check passes when either the stored token or the incoming token is non-empty.
            // Only when both are empty is the product treated as unregistered.
            if (string.IsNullOrEmpty(productLicenseInfo.InstallationToken)
                 && string.IsNullOrEmpty(licenseRedeemedModel.Installation.InstallationToken))
            {
                throw new ProductNotRegisteredException("Product Not Registered", licenseRedeemedModel.Installation.Product.Code);
            }

            productLicenseInfo.VolumeUsed = licenseRedeemedModel.Installation.Entitlement.VolumeUsed;
            productLicenseInfo.VolumeLimit = licenseRedeemedModel.Installation.Entitlement.VolumeLimit;
            productLicenseInfo.VolumeStatus = licenseRedeemedModel.Installation.Entitlement.VolumeStatus;
            productLicenseInfo.ProductName = licenseRedeemedModel.Installation.Product.Name;
            productLicenseInfo.IsActive = licenseRedeemedModel.Installation.Product.IsActive;
            productLicenseInfo.RegisteredOnUtc = licenseRedeemedModel.Installation.RegisteredAtUtc;
            productLicenseInfo.IsAbused = licenseRedeemedModel.Installation.Entitlement.IsAbused;
            productLicenseInfo.IsEnabled = licenseRedeemedModel.Installation.Entitlement.Enabled;
            productLicenseInfo.TermExpiresUtc = licenseRedeemedModel.Installation.Entitlement.TermEndsOnUtc;
            productLicenseInfo.TermStatus = licenseRedeemedModel.Installation.Entitlement.TermType;
            productLicenseInfo.InstallationToken = licenseRedeemedModel.Installation.InstallationToken;

            if (licenseRedeemedModel.Installation != null && !string.IsNullOrEmpty(licenseRedeemedModel.Installation.LicenseKey))
            {
                // The key status still comes from Entitlement.Key, even though the key value comes
                // from Installation.LicenseKey.
                CreateOrUpdateLicenseInfo(licenseRedeemedModel.Installation.LicenseKey, productLicenseInfo, licenseRedeemedModel.Installation.Entitlement.Key.KeyStatus);
            }


            // These last fields are assigned before SetHash, so they are covered by the recomputed
            // hash like the ones above.
            productLicenseInfo.GraceMult = licenseRedeemedModel.Installation.Product.GraceMultiplier;
            productLicenseInfo.GraceTermDays = licenseRedeemedModel.Installation.Product.GraceTermDays;
            productLicenseInfo.EntitlementStatus = licenseRedeemedModel.Installation.Entitlement.Status;

            productLicenseInfo.SetHash();

            DataAccess.DataAccessHelper.InsertOrUpdate<Model.ProductLicenseInfo, string>(productLicenseInfo, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode, productLicenseInfo.ProductCode);

            return productLicenseInfo;
        }

        /// <summary>
        /// Finds the LicenseInfo by key value and either updates its KeyStatus and value or creates
        /// it with a UTC timestamp. It then upserts it by key value and links it to
        /// productLicenseInfo in memory only, so the caller must still save productLicenseInfo.
        /// </summary>
        public Model.LicenseInfo CreateOrUpdateLicenseInfo(string licenseKey, Model.ProductLicenseInfo productLicenseInfo, DataAccess.Enums.KeyStatusEnum keyStatus)
        {
            if (productLicenseInfo == null)
            {
                throw new ArgumentNullException("productLicenseInfo");
            }

            Model.LicenseInfo licenseInfo = null;

            try
            {
                licenseInfo = DataAccess.DataAccessHelper.GetObject<Model.LicenseInfo, string>(licenseKey, DataAccess.LinqQueries.CompiledQuery_GetLicenseInfoByLicenseKeyValue);
            }
            catch (DataIntegrityException die)
            {
                // An integrity failure during this read can carry a product row. If that row
                // belongs to another product code and has a key link, both that row and its
                // LicenseInfo are deleted; otherwise the row is reset.
                if (die.Entity != null && die.Entity is Model.ProductLicenseInfo)
                {
                    Model.ProductLicenseInfo error = die.Entity as Model.ProductLicenseInfo;
                    if (!error.ProductCode.Equals(productLicenseInfo.ProductCode, StringComparison.InvariantCultureIgnoreCase) 
                         && error.LicenseInfoID != null)
                    {
                        //Delete the violating record as the Productcode will be in error
                        this.DeleteProductLicenseInfo(error.ProductCode);
                        this.DeleteLicenseInfo(error.LicenseInfoID.Value);
                    }
                    else
                    {
                        HandleResetLicenseDataForProductLicenseInfo(die.Entity);
                    }
                }
                // For a ProductLicenseInfo entity this returns null, because the cast to
                // LicenseInfo fails, so a new LicenseInfo is created below. For a LicenseInfo
                // entity it returns the reset object, which is then updated.
                licenseInfo = HandleResetMachineIdForLicenseInfo(die.Entity, productLicenseInfo.ProductCode);
            }

            if (licenseInfo == null)
            {
                licenseInfo = new Model.LicenseInfo(licenseKey)
                {
                    TimeStamp = DateTime.UtcNow,
                    KeyStatus = keyStatus
                };
            }
            else
            {
                // The key value is reassigned even on a match, so a case-differing or otherwise
                // altered stored value is replaced by the caller's key.
                licenseInfo.KeyStatus = keyStatus;
                licenseInfo.LicenseKeyValue = licenseKey;
            }
            licenseInfo.SetHash();

            DataAccess.DataAccessHelper.InsertOrUpdate<Model.LicenseInfo, string>(licenseInfo, DataAccess.LinqQueries.CompiledQuery_GetLicenseInfoByLicenseKeyValue, licenseKey);

            productLicenseInfo.LicenseInfo = licenseInfo;
            // The id is read after the upsert, so the product row is linked to whatever id the
            // saved LicenseInfo holds at that point.
            productLicenseInfo.LicenseInfoID = licenseInfo.Id;

            return productLicenseInfo.LicenseInfo;
        }

        /// <summary>
        /// Returns the row only when both LastCheckAttempt and LastSuccessfulContact are set. A
        /// null result therefore covers a missing row as well as a product that was never checked.
        /// </summary>
        public Model.ProductLicenseInfo GetLastCheck(string productCode)
        {
            Model.ProductLicenseInfo productLicenseInfo = null;

            try
            {
                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(productCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);

            }
            catch (DataIntegrityException die)
            {
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }
            
            if (productLicenseInfo != null && productLicenseInfo.LastCheckAttempt != null && productLicenseInfo.LastSuccessfulContact != null)
            {
               return productLicenseInfo;
            }

            return null;
        }

        /// <summary>
        /// Returns null, without querying, when there is no record or no link.
        /// </summary>
        public Model.LicenseInfo GetLicenseInfo(Model.ProductLicenseInfo pli)
        {
            if (pli == null || pli.LicenseInfoID == null)
            {
                return null;
            }

            Model.LicenseInfo licenseInfo = null;

            try
            {
                licenseInfo = DataAccess.DataAccessHelper.GetObject<Model.LicenseInfo, int>((int)pli.LicenseInfoID, DataAccess.LinqQueries.CompiledQuery_GetLicenseInfoByID);
            }
            catch (DataIntegrityException die)
            {
                // The reset here uses pli's product code only for the log message; the entity's
                // own links decide which rows are reset.
                licenseInfo = HandleResetMachineIdForLicenseInfo(die.Entity, pli.ProductCode);
            }

            return licenseInfo;
        }

        /// <summary>
        /// Handles only LicenseInfo entities. It resets every product row linked to that key and
        /// returns the in-memory entity, without reading it again. Any other entity type returns
        /// null.
        /// </summary>
        private Model.LicenseInfo HandleResetMachineIdForLicenseInfo(Model.HashableEntity entity, string productCode)
        {
            if (entity == null)
            {
                loggingService.Warn("No data was attached to the data validation exception, unable to perform machine id reset");
                return null;
            }

            Model.LicenseInfo conversionObject = entity as Model.LicenseInfo;
            if (conversionObject == null)
            {
                loggingService.Warn("Unable to perform conversion of Hashed Entity to LicenseInfo, unable to perform machine id reset");
                return null;
            }
            loggingService.Warn("License data was manually altered for product code: {0}, setting machine id to empty string", productCode);
            ResetLicenseData(conversionObject);

            return conversionObject;
        }

        /// <summary>
        /// Loads a product row by code and attaches its LicenseInfo.
        /// </summary>
        public Model.ProductLicenseInfo GetProductLicenseInfo(string productCode)
        {
            Model.ProductLicenseInfo productLicenseInfo = null;

            try
            {

                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(productCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
                if (productLicenseInfo == null)
                {
                    // The early return still runs the finally block, but productLicenseInfo is
                    // null there, so nothing is attached.
                    return null;
                }
            }
            catch (DataIntegrityException die)
            {
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }
            finally
            {
                // The finally block attaches LicenseInfo on both the normal path and the reset
                // path. If another exception type escapes, the block still runs and the exception
                // still propagates.
                if (productLicenseInfo != null)
                {
                    if (productLicenseInfo.LicenseInfoID != null)
                    {
                        productLicenseInfo.LicenseInfo = GetLicenseInfo(productLicenseInfo);
                    }
                }
            }

            return productLicenseInfo;
        }

        /// <summary>
        /// Same as the product-code overload, but looks the row up by installation token, which
        /// must be non-empty.
        /// </summary>
        public Model.ProductLicenseInfo GetProductLicenseInfo(KeystoneModel km)
        {
            if (km == null)
            {
                throw new ArgumentNullException("km");
            }

            if (km.Installation == null)
            {
                throw new ArgumentNullException("km.Installation");
            }

            if (string.IsNullOrEmpty(km.Installation.InstallationToken))
            {
                throw new ArgumentNullException("km.Installation.InstallationToken");
            }

            Model.ProductLicenseInfo productLicenseInfo = null;
            
            try
            {

                productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(km.Installation.InstallationToken, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByInstallationToken);
            }
            catch (DataIntegrityException die)
            {
                productLicenseInfo = HandleResetLicenseDataForProductLicenseInfo(die.Entity);
            }
            finally
            {
                if (productLicenseInfo != null)
                {
                    if (productLicenseInfo.LicenseInfoID != null)
                    {
                        productLicenseInfo.LicenseInfo = GetLicenseInfo(productLicenseInfo);
                    }
                }
            }

            return productLicenseInfo;
        }

        /// <summary>
        /// Handles only ProductLicenseInfo entities that have a product code. It resets the row,
        /// then reads it again by code so the caller gets the stored, rehashed row. The re-read is
        /// not guarded, so a second integrity failure propagates.
        /// </summary>
        private Model.ProductLicenseInfo HandleResetLicenseDataForProductLicenseInfo(Model.HashableEntity entity)
        {
            if (entity == null)
            {
                loggingService.Warn("No data was attached to the exception, unable to perform machine id reset");
                return null;
            }

            Model.ProductLicenseInfo conversionObject = entity as Model.ProductLicenseInfo;
            if (conversionObject == null || string.IsNullOrEmpty(conversionObject.ProductCode))
            {
                loggingService.Warn("Unable to perform machine id reset as some information in the ProductLicenseInfo record is missing");
                return null;
            }
            loggingService.Warn("Data was manually altered for product code: {0}, setting machine id to empty string", conversionObject.ProductCode);
            ResetLicenseData(conversionObject);

            return DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(conversionObject.ProductCode, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByProductCode);
        }

        /// <summary>
        /// Clears the entitlement fields and MachineID, but keeps ProductCode, ProductName,
        /// InstallationToken and LicenseInfoID. A reset product therefore still counts as
        /// registered in GetIsRegistered.
        /// </summary>
        private void ResetLicenseData(Model.HashableEntity entity)
        {
            if (entity == null)
            {
                loggingService.Warn("Failed to determine what table was altered");
                return;
            }

            Action<Model.ProductLicenseInfo> productLicenseInfoAction = pli =>
            {
                pli.MachineID = null;
                pli.VolumeLimit = null;
                pli.IsActive = null;
                pli.IsAbused = null;
                pli.VolumeStatus = null;
                pli.TermStatus = null;
                pli.RegisteredOnUtc = null;
                pli.GraceMult = null;
                pli.GraceTermDays = null;
                pli.EntitlementStatus = null;
                pli.IsEnabled = null;
                pli.VolumeUsed = null;
                pli.TermExpiresUtc = null;
                // The hash is recomputed after clearing, and the new hash goes to ResetEntitlement
                // along with the product code.
                pli.SetHash();
                DataAccess.DataAccessHelper.ResetEntitlement(pli.ProductCode, pli.Hash);

                // Only an attached LicenseInfo is reset. Rows read straight from GetObject may not
                // have it loaded, in which case the key row is left as is.
                if (pli.LicenseInfo != null)
                {
                    pli.LicenseInfo.KeyStatus = null;
                    pli.LicenseInfo.SetHash();
                    DataAccess.DataAccessHelper.ResetLicenseData((int)pli.LicenseInfoID, pli.LicenseInfo.Hash);
                }
            };

            if (entity is Model.ProductLicenseInfo)
            {
                Model.ProductLicenseInfo pli = entity as Model.ProductLicenseInfo;
                if (pli == null)
                {
                    return;
                }

                productLicenseInfoAction(pli);
            }
            else if (entity is Model.LicenseInfo)
            {
                // For a key entity, every product row linked to its id is reset. The key row's own
                // KeyStatus changes only through a product row's attached LicenseInfo.
                var productLicenses = DataAccess.DataAccessHelper.GetList<Model.ProductLicenseInfo, int>((entity as Model.LicenseInfo).Id, DataAccess.LinqQueries.CompiledQuery_GetProductLicenseInfoByLicenseID);

                if (productLicenses != null)
                {
                    foreach (var productLicense in productLicenses)
                    {
                        productLicenseInfoAction(productLicense);
                    }
                }
            }
        }

        private void DeleteLicenseInfo(int id)
        {
            loggingService.Warn("About to delete License Information.");

            // Deletes every LicenseInfo row with this id.
            DataAccess.DataAccessHelper.Delete<Model.LicenseInfo>(l => l.Id == id);

            loggingService.Warn("Deleted License Information from the table.");
        }

        private void DeleteProductLicenseInfo(string productCode)
        {
            loggingService.Warn("About to delete Product License Information for productCode={0}.", productCode);

            // Deletes every product row whose code matches exactly.
            DataAccess.DataAccessHelper.Delete<Model.ProductLicenseInfo>(pli => pli.ProductCode == productCode);

            loggingService.Warn("Deleted Product License Information from the table for product code={0}", productCode);
        }

        /// <summary>
        /// A null li deletes the row with this id. Otherwise the row is rehashed and upserted under
        /// that id.
        /// </summary>
        public void UpdateLicenseInfo(int id, Model.LicenseInfo li)
        {
            if (li == null)
            {
                DeleteLicenseInfo(id);
                return;
            }

            li.SetHash();
            DataAccess.DataAccessHelper.InsertOrUpdate<Model.LicenseInfo, int>(li, DataAccess.LinqQueries.CompiledQuery_GetLicenseInfoByID, id);
        }

        void DeleteAllLicenseData()
        {
            //The data needs to be deleted in reverse order
            DataAccess.DataAccessHelper.DeleteAll<Model.ProductLicenseInfo>();
            // Product rows are removed first because they refer to LicenseInfo rows through
            // LicenseInfoID.
            DataAccess.DataAccessHelper.DeleteAll<Model.LicenseInfo>();
        }

        /// <summary>
        /// A plain lookup by token. DataIntegrityException is not caught here, and LicenseInfo is
        /// not attached.
        /// </summary>
        public Model.ProductLicenseInfo GetProductLicenseInfoByInstallToken(string installToken)
        {
            var productLicenseInfo = DataAccess.DataAccessHelper.GetObject<Model.ProductLicenseInfo, string>(
            installToken, DataAccess.LinqQueries.CompiledQuery_GetProductInfoByInstallationToken);

            return productLicenseInfo;
        }

        public void DeleteProductLicenseInfoByInstallToken(string installToken)
        {
            // Removes every product row carrying this installation token.
            DataAccess.DataAccessHelper.Delete<Model.ProductLicenseInfo>(l => l.InstallationToken == installToken);
        }

        #endregion
    }
}
