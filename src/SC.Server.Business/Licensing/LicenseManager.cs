/*
 * Keeps each product's licensing state in a local database in step with the Keystone repository.
 * It registers products to obtain installation tokens, redeems and unredeems license keys, and
 * runs checks whose results are saved locally. The query methods answer status questions from the
 * saved ProductLicenseInfo rows. RegisterProduct, RedeemProduct, UnredeemProduct and Check call
 * the Keystone repository, write the results through the local repository and stamp attempt and
 * contact times. When a key or installation token is not found, or the machine ID has changed,
 * recovery paths clear saved fields, re-register and redeem again. An hourly timer runs Check for
 * every configured product, and static helpers build an instance through a Ninject kernel for
 * install and uninstall tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Ninject;
using Ninject.Modules;
using ILoggingService = SC.Common.ILoggingService;
using Logger = SC.Common.Logger;
using SCHelper = SC.Common.SCHelper;
using SC.Server.DataAccess.Enums;
using SC.Server.Model;
using System.Data;

namespace SC.Server.Business.Licensing
{
  /// <summary>
  /// Owns the hourly check timer, so an instance should be disposed when no longer needed; the
  /// instances built by CreateObject get their services through the internal constructor.
  /// </summary>
  public class LicenseManager : IDisposable
  {
    protected readonly IKeystoneRepository keystoneRepository;
    protected readonly IDbLicenseRepository localRepository; 
    protected readonly ILoggingService loggingService;
    protected readonly IMachineIDGetter machineIdGetterService;
    protected readonly IProductSeatCounter productSeatCounter;
    /// <summary>
    /// Created in the constructor with an interval of 3,600,000 ms; it is only enabled, and its
    /// Elapsed handler only attached, in BeginCheckTimerWork.
    /// </summary>
    private Timer timer;
    /// <summary>
    /// Read by CheckTimerTriggered to decide whether a tick runs the checks; while it has no value,
    /// every tick runs them.
    /// </summary>
    private DayOfWeek? lastDayTimerRan;
    /// <summary>
    /// Static, so the lock in Dispose serializes disposal across all instances, not just within
    /// one.
    /// </summary>
    static object syncRoot = new object();

    /// <summary>
    /// Static and shared by all instances. Check and CheckTimerTriggered set it on the first call
    /// within an hour that starts at 00:00, and that call's log message is flagged as the midnight
    /// one. Example: a call at 00:10 sets it and is flagged; a call at 00:40 falls in the same hour
    /// bucket (Ticks / TicksPerHour is equal) and is not flagged; a call at 00:05 the next night is
    /// in a new bucket and is flagged again.
    /// </summary>
    public static DateTime? LastMidnightTime { get; set; }

    /// <summary>
    /// Static event raised from the finally block of every Check call, whether the check succeeded,
    /// returned early or failed. Handlers run on the calling thread, which for timer-driven checks
    /// is a thread-pool thread.
    /// </summary>
    public static event Action LicenseCheckPerformed;

    protected virtual void OnLicenseCheckPerformed()
    {
      // Copies the delegate to a local first, so a handler unsubscribing on another thread between
      // the null test and the call cannot cause a null reference.
      var licenseCheckPerformed = LicenseCheckPerformed;
      if (licenseCheckPerformed != null)
      {
        licenseCheckPerformed();
      }
    }
    
    #region Constructor

    /// <summary>
    /// Ninject can call this internal constructor because the kernel below is built with
    /// InjectNonPublic; the CreateObject overload that takes arguments calls it directly. Each null
    /// argument is rejected with ArgumentNullException.
    /// </summary>
    [Inject]
    internal LicenseManager(
      IKeystoneRepository keystoneRepository, 
      IDbLicenseRepository localRepository, 
      ILoggingService loggingService, 
      IMachineIDGetter machineIdGetterService,
      IProductSeatCounter productSeatCounter)
    {
      if (null == keystoneRepository)
      {
        throw new ArgumentNullException("keystoneRepository");
      }
      if (null == localRepository)
      {
        throw new ArgumentNullException("localRepository");
      }
      if (null == loggingService)
      {
        throw new ArgumentNullException("loggingService");
      }
      if (null == machineIdGetterService)
      {
        throw new ArgumentNullException("machineIdGetterService");
      }
      if (null == productSeatCounter)
      {
        throw new ArgumentNullException("productSeatCounter");
      }

      this.keystoneRepository = keystoneRepository;
      this.localRepository = localRepository;
      this.loggingService = loggingService;
      this.machineIdGetterService = machineIdGetterService;
      this.productSeatCounter = productSeatCounter;
      //Check timer is 1 hour.
      timer = new Timer(3600 * 1000);
    }
    #endregion

    /// <summary>
    /// Built on the first call to the parameterless CreateObject and then reused by every later
    /// call. InjectNonPublic lets Ninject use the internal constructor, and the two modules supply
    /// the bindings for the injected services.
    /// </summary>
    private static readonly Lazy<StandardKernel> lazyKernel = new Lazy<StandardKernel>(
      () => new StandardKernel(
        new NinjectSettings() { InjectNonPublic = true },
        LicenseModule.Instance,
        Common.LoggingModule.Instance));

    #region Setup

    /// <summary>
    /// UI Applications stores information about the products within the sales catalog in the StaticData DB.
    /// This mechanism lets the UI inform the Business library of what products are in the license catalog.
    /// If the deployment was done correctly, the products will already be set up. This may happen if the DB
    /// task was not able to run.
    /// </summary>
    public void SetUpInitialLicensingData()
    {
      loggingService.Info("Checking if initial licensing data is set up for the products...");
      // Failures are logged and swallowed, so callers such as RegisterStartTrialForProducts and
      // EnsureInitialLicensingDataIsSetUp go on even when the database setup fails.
      try
      {
        localRepository.SetUpInitialLicensingData();
      }
      catch (Exception e)
      {
        loggingService.Error("Error setting up initial licensing data..:{0}", e.ToString());
      }
    }
    #endregion

    #region Checking Registration, Licensed Status, Version Checking
    
    /// <summary>
    /// Looks back in the DB and checks if the product has been registered with Keystone. Registered
    /// is returned only in the case where there is a saved installation token in the DB.
    /// </summary>
    /// <param name="productCode">Product code to look for, i.e. ODFILE-A</param>
    /// <returns>True if product is registered with Keystone, otherwise false.</returns>
    public bool GetIsProductRegistered(string productCode)
    {
      loggingService.Debug("Entering GetIsRegistered with {0}", productCode);
      if (null == localRepository)
      {
        throw new InvalidOperationException("LocalRepository object is null");
      }
      // Delegates entirely to the repository, so the answer is whatever it reports for this exact
      // code string.
      return localRepository.GetIsRegistered(productCode);
    }

    /// <summary>
    /// Checks is a product is in a state to be considered legitimate to use, including trial.
    /// </summary>
    /// <param name="productCode">Product code to check on</param>
    /// <returns>True if the product is in a valid state to be used; otherwise false</returns>
    public bool GetIsProductLicensed(string productCode)
    {
      var licenseKey = string.Empty;
      ProductLicenseInfo saved = null;
      var returnValue = false;
      try
      {
        // Reads the row straight from the repository rather than through GetProductLicenseInfo.
        // That way no derived flags are computed, and there is no recursion when
        // GetProductLicenseInfo with loadDetails calls this method.
        saved = localRepository.GetProductLicenseInfo(productCode);
        if (saved == null)
        {
          loggingService.Warn("This product {0} has not been registered with Keystone", productCode);
          return returnValue;
        }

        // An inactive key together with an expired entitlement is reported as expiry. The next
        // test catches any other inactive key. A key status with no value passes both tests and
        // goes on to the term checks.
        if (saved.LicenseInfo != null && saved.LicenseInfo.KeyStatus.HasValue &&
            saved.LicenseInfo.KeyStatus != KeyStatusEnum.Active && 
            saved.EntitlementStatus.HasValue && saved.EntitlementStatus == EntitlementStatus.Expired)
        {
          loggingService.Warn("License key: {0} for product {1} has expired.", 
            saved.LicenseInfo.LicenseKeyValue, productCode);
          return returnValue;
        }

        // Any key status other than Active stops here, for example Refunded, Blacklisted or
        // Provisioned.
        if (saved.LicenseInfo != null && saved.LicenseInfo.KeyStatus.HasValue && 
            saved.LicenseInfo.KeyStatus != KeyStatusEnum.Active)
        {
              loggingService.Warn("The license for product {0} is not in a good state: {1}",
                productCode, saved.LicenseInfo.KeyStatus);

          return returnValue;
        }

        // Returns true only when a key value exists and all four conditions hold: the term ends
        // later than now (UTC), the term type is Subscription, volume is not MaxedOut and the
        // entitlement is Active. Example: a term ending tomorrow with Subscription, LegalUsage and
        // an Active entitlement gives true, while the same row with a Grace entitlement gives
        // false. A row without TermExpiresUtc always gives false.
        if (null != saved.LicenseInfo 
          && !string.IsNullOrEmpty(saved.LicenseInfo.LicenseKeyValue))
        {
          if (saved.TermExpiresUtc.HasValue)
          {
            if (saved.TermExpiresUtc.Value.CompareTo(DateTime.UtcNow) > 0 &&
                saved.TermStatus == TermTypeEnum.Subscription && 
                saved.VolumeStatus != VolumeStatusEnum.MaxedOut && 
                saved.EntitlementStatus == EntitlementStatus.Active)
            {
              loggingService.Debug("Product {0} is licensed with license key: {1} and the term expires: {2}, " +
                "TermStatus is: {3} and VolumeStatus is {4}",
                productCode,
                saved.LicenseInfo.LicenseKeyValue,
                saved.TermExpiresUtc.Value.ToLocalTime(),
                saved.TermStatus, 
                saved.VolumeStatus);
              returnValue = true;
            }
          }
        }

        return returnValue;
      }
      catch (Exception ex)
      {
        // Logs and rethrows the original exception, so a detailed GetProductLicenseInfo load also
        // fails when this check fails.
        loggingService.Error("Error occured in GetIsProductLicensed: {0} for product code: {1}",
          ex, productCode);

        throw;
      }
    }

    public bool GetIsProductLicensed(SCHelper.LicenseTypeEnum licenseType)
    {
      // Maps the enum to a product code through ProductSettings before delegating to the string
      // overload.
      string productCode = ProductSettings.GetProductCode(licenseType);
      return GetIsProductLicensed(productCode);
    }
    
    /// <summary>
    /// Check on the Eval status of a certain product. Loads the LicenseInfo without calling Check.
    /// </summary>
    public bool GetIsProducTermInEvaluation(string productCode)
    {
      if (string.IsNullOrEmpty(productCode))
      {
        throw new ApplicationException("Product code not found");
      }

      // get data
      ProductLicenseInfo saved = null;
      // Missing data here throws ApplicationException rather than returning false, unlike most
      // status getters in this class.
      saved = GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        throw new ApplicationException(string.Format("License info could not be loaded for product code: {0}",
          productCode));
      }

      // True only for a saved Trial term; a term status with no value gives false. Expiry, volume,
      // entitlement and key state are not considered, unlike GetIsProductInLegalEvaluation.
      if (saved.TermStatus.HasValue && saved.TermStatus != TermTypeEnum.Trial)
      {
        return false;
      }

      return saved.TermStatus.HasValue;
    }

    /// <summary>
    /// Checks whether or not the product is in the initial trial from the time of purchase/install
    /// </summary>
    /// <param name="productCode">The product to check for</param>
    /// <returns>True if the product is detected to be in the initial legal usage of product; otherwise false</returns>
    public bool GetIsProductInLegalEvaluation(string productCode)
    {
      if (string.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // Reads the repository directly, for the same reason as GetIsProductLicensed:
      // GetProductLicenseInfo with loadDetails calls this method.
      var licenseInfo = localRepository.GetProductLicenseInfo(productCode);
      var isInEval = false;

      if (licenseInfo == null)
      {
        loggingService.Debug("No Previous registration was loaded for product: " + productCode);
        return isInEval;
      }

      // A product without a term end date or term status has no term yet, so it cannot be in
      // evaluation.
      if (!licenseInfo.TermExpiresUtc.HasValue)
      {
        return isInEval;
      }

      if (!licenseInfo.TermStatus.HasValue)
      {
        return isInEval;
      }

      // Every nested test must pass: volume is LegalUsage or Unknown, the term is Trial, the
      // entitlement is Active, the key is Active, and the term ends later than now (UTC). Example:
      // a Trial ending in five days with Unknown volume and Active key and entitlement returns
      // true; the same row with GraceUsage volume returns false.
      if (licenseInfo.VolumeStatus.HasValue 
        && (licenseInfo.VolumeStatus.Value == VolumeStatusEnum.LegalUsage || licenseInfo.VolumeStatus.Value == VolumeStatusEnum.Unknown))
      {
        if (licenseInfo.TermStatus.HasValue && licenseInfo.TermStatus == TermTypeEnum.Trial)
        {
          if (licenseInfo.EntitlementStatus.HasValue && licenseInfo.EntitlementStatus == EntitlementStatus.Active)
          {
            if (licenseInfo.LicenseInfo != null && (licenseInfo.LicenseInfo.KeyStatus.HasValue) &&
              licenseInfo.LicenseInfo.KeyStatus == KeyStatusEnum.Active)
            {
              if (licenseInfo.TermExpiresUtc.HasValue && 
                licenseInfo.TermExpiresUtc.Value.CompareTo(DateTime.UtcNow) > 0)
              {
                loggingService.Info("Product with code: {0} has been detected to be in eval status, term expires:{1}, product volume status: {2}.",
                  productCode, licenseInfo.TermExpiresUtc.Value.ToLocalTime().ToString(), licenseInfo.TermStatus);
                isInEval = true;
              }
            }
          }
        }
      }

      return isInEval;
    }

    /// <summary>
    /// Used by RedeemProduct right after the Redeem call. A response without a key, or with a key
    /// in any status other than Active, makes the redeem fail with ApplicationException.
    /// </summary>
    bool TryValidateKeyOnRedeem(KeystoneModel model)
    {
      if (model.Installation.Entitlement.Key == null)
      {
        loggingService.Error(
                "Keystone responded with an empty key: for installation token: {0}",
                model.Installation.InstallationToken);
        return false;
      }

      return model.Installation.Entitlement.Key.KeyStatus == KeyStatusEnum.Active;
    }

    /// <summary>
    /// Gets whether or not the given product is in subscription state.
    /// </summary>
    /// <param name="productCode">The product code to check for</param>
    /// <returns>True if the product is detected as in subscription state; otherwise false</returns>
    public bool GetProductTermIsInSubscription(string productCode)
    {
      if (string.IsNullOrEmpty(productCode))
      { 
        throw new ApplicationException("Product code not found");
      }

      var isInSubscription = false;

      // local sql data call
      var productInfo = GetProductLicenseInfo(productCode);
      // A missing row and a row with no term status are handled the same way: logged as an error
      // and reported as not in subscription.
      if (null == productInfo || !productInfo.TermStatus.HasValue)
      {
        loggingService.Error("No licensing information was loaded for product: " + productCode);
        return isInSubscription;
      }

      // Only the term type is compared here; expiry, volume and entitlement are not checked.
      isInSubscription = productInfo.TermStatus == TermTypeEnum.Subscription;
      if (!isInSubscription)
      {
        loggingService.Warn("Product {0} Term type is not Subscription! The type is {1}",
          productCode, productInfo.TermStatus);
      }
      else
      {
        loggingService.Info("Product {0} Term type is in Subscription state", productCode);
      }
      
      return isInSubscription;
    }

    /// <summary>
    /// Looks back in the DB to see if the entitlement state of the given product is expired. 
    /// Key expiration should be checked with GetIsProductLicensed or GetIsProductLicensedDetails.
    /// </summary>
    /// <param name="productCode">Product code to check on, i.e. ODFILE-B</param>
    /// <returns>True if the product's entitlement is in an expired state, otherwise false</returns>
    public bool GetIsProductEntitlementIsExpired(string productCode)
    {
      loggingService.Debug("Entering GetIsProductEntitlementIsExpired with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var savedData = localRepository.GetProductLicenseInfo(productCode);
      if (savedData == null)
      {
        loggingService.Info("License info for product {0} appears to be null", productCode);
        return false;
      }

      // Only the entitlement status is compared; a null status compares unequal and gives false.
      var isExpired = (savedData.EntitlementStatus == EntitlementStatus.Expired);
      if (isExpired)
      {
        loggingService.Warn("License for product: {0} is in expired state.", productCode);
      }
      else if (savedData.TermExpiresUtc.HasValue)
      {
        // Reached only when a term end date is saved; a row with no term logs nothing here.
        loggingService.Info("License for product: {0} is not in expired state.", productCode);
      }
      return isExpired;
    }

    /// <summary>
    /// Looks back in the DB to see if the entitlement state of the given product is grace. 
    /// </summary>
    /// <param name="productCode">Product code to check on, i.e. ODFILE-B</param>
    /// <returns>True if the product's entitlement is in grace state, otherwise false</returns>
    public bool GetIsProductEntitlementIsGrace(string productCode)
    {
      loggingService.Debug("Entering GetIsProductEntitlementIsActive with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var savedData = localRepository.GetProductLicenseInfo(productCode);
      if (savedData == null)
      {
        return false;
      }
      // A null entitlement status compares unequal, so missing data gives false.
      return savedData.EntitlementStatus == EntitlementStatus.Grace;
    }

    /// <summary>
    /// Looks back in the DB to see if the product entitlement is active.
    /// Key expiration should be checked with GetIsProductLicensed or GetIsProductLicensedDetails.
    /// </summary>
    /// <param name="productCode">Product Code of the product, i.e. ODFILE-B</param>
    /// <returns>True if the product is in an active state, otherwise false</returns>
    public bool GetIsProductEntitlementActive(string productCode)
    {
      loggingService.Debug("Entering GetIsProductEntitlementIsActive with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // Goes through GetProductLicenseInfo without details, which is the same repository read
      // apart from its null-code check.
      var saved = GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        return false;
      }
      return saved.EntitlementStatus == EntitlementStatus.Active;
    }

    /// <summary>
    /// Looks back in the DB to see if the product's usage volume is maxed out.
    /// </summary>
    /// <param name="productCode">Product Code, i.e. ODFILE-B</param>
    /// <returns>True if the product has maxed out its volume usage; otherwise false.</returns>
    public bool GetIsProductVolumeMaxedOut(string productCode)
    {
      loggingService.Debug("Entering GetIsProductMaxedOut with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var saved = GetProductLicenseInfo(productCode);
      // A product with no volume status yet, for example one never redeemed, is reported as not
      // maxed out instead of failing.
      if (null == saved || !saved.VolumeStatus.HasValue)
      {
        loggingService.Warn("Product {0} has never been redeemed or could not load data", productCode);
        return false;
      }

      var isMaxedOut = (saved.VolumeStatus.Value == VolumeStatusEnum.MaxedOut);
      if (isMaxedOut)
      {
        loggingService.Warn("Volume usage for product with code: {0} is MaxedOut!", productCode);
      }
      else
      {
        loggingService.Info("Volume usage for product with code: {0} is NOT MaxedOut! Volume Status is: {1}",
          productCode, saved.VolumeStatus);
      }
      return isMaxedOut;
    }

    /// <summary>
    /// Looks back in the DB to see if the product's usage volume is in grace usage
    /// </summary>
    /// <param name="productCode">The product code to check on, i.e. ODFILE-B</param>
    /// <returns>True if the product's volume status is in grace usage; otherwise false</returns>
    public bool GetIsProductVolumeInGrace(string productCode)
    {
      loggingService.Debug("Entering GetIsProductVolumeInGrace with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var saved = GetProductLicenseInfo(productCode);
      if (null == saved || !saved.VolumeStatus.HasValue)
      {
        loggingService.Warn("Product {0} has never been redeemed or could not load data", productCode);
        return false;
      }

      // True only for GraceUsage; MaxedOut, LegalUsage and Unknown all give false.
      var isMaxedOut = (saved.VolumeStatus.Value == VolumeStatusEnum.GraceUsage);
      if (isMaxedOut)
      {
        loggingService.Warn("Volume usage for product with code: {0} is GraceUsage!", productCode);
      }
      else
      {
        loggingService.Info("Volume usage for product with code: {0} is NOT GraceUsage! Volume Status is: {1}",
          productCode, saved.VolumeStatus);
      }
      return isMaxedOut;
    }

    /// <summary>
    /// Looks back in the DB to see if the product's usage volume is in legal usage
    /// </summary>
    /// <param name="productCode">The product code to check on, i.e. ODFILE-B</param>
    /// <returns>True if the product's volume status is in legal usage; otherwise false</returns>
    public bool GetIsProductVolumeInLegalUsage(string productCode)
    {
      loggingService.Debug("Entering GetIsProductLegalUsage with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var saved = GetProductLicenseInfo(productCode);
      if (null == saved || !saved.VolumeStatus.HasValue)
      {
        loggingService.Warn("Product {0} has never been redeemed or could not load data", productCode);
        return false;
      }

      // Unknown volume counts as not in legal usage here, although GetIsProductInLegalEvaluation
      // accepts Unknown.
      var isInLegalUsage = (saved.VolumeStatus.Value == VolumeStatusEnum.LegalUsage);
      if (isInLegalUsage)
      {
        loggingService.Info("Volume usage for product with code: {0} is LegalUsage!", productCode);
      }
      else
      {
        loggingService.Warn("Volume usage for product with code: {0} is NOT in LegalUsage! Volume Status is: {1}",
          productCode, saved.VolumeStatus);
      }
      return isInLegalUsage;
    }

    /// <summary>
    /// Gets a value indicating whether or not the status of the product is in "abused" state.
    /// </summary>
    /// <param name="productCode">The product to check status for</param>
    /// <returns>True if the status is aused; otherwise false</returns>
    public bool GetIsInAbusedState(string productCode)
    {
      loggingService.Debug("Entering GetIsStatusAbused with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // The first read only proves that a row exists, and throws if it does not. The flag is then
      // taken from a second repository read, where a missing row or a null IsAbused counts as not
      // abused.
      var info = GetProductLicenseInfo(productCode);
      if (info == null)
      {
        loggingService.Error("No licensing information was found in the database, redeem the product: " +
          productCode);

        throw new ApplicationException("No licensing information was found in the database, redeem the product: " +
          productCode);
      }

      info = localRepository.GetProductLicenseInfo(productCode);

      return info != null && info.IsAbused.HasValue && info.IsAbused.Value;
    }

    public bool GetIsInEnabledState(string productCode)
    {
      loggingService.Debug("Entering GetIsEnabledState with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // Unlike the status getters above, a product with no saved row throws ApplicationException
      // instead of returning false.
      var info = GetProductLicenseInfo(productCode);
      if (info == null)
      {
        loggingService.Error("No licensing information was found in the database, redeem the product: " +
          productCode);

        throw new ApplicationException("No licensing information was found in the database, redeem the product: " +
          productCode);
      }

      info = localRepository.GetProductLicenseInfo(productCode);
      // The flag comes from a second repository read; an IsEnabled with no value gives false.
      if (info == null || !info.IsEnabled.HasValue)
      {
        return false;
      }
      return info.IsEnabled.Value;
    }

    #endregion
    #region Key Status

    /// <summary>
    /// Checks if the given product key has been detected as refunded.
    /// </summary>
    /// <param name="productCode">The product code to check on, i.e. ODFILE-A</param>
    /// <returns>True if the product's key is in refunded state, otherwise false</returns>
    private bool GetIsKeyRefunded(string productCode)
    {
      loggingService.Debug("Entering GetIsKeyRefunded with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // Called only from GetProductLicenseInfo with loadDetails, to fill IsRefunded.
      var savedLicense = GetProductLicenseInfo(productCode);
      // A missing row, key record or key status gives false.
      if (null == savedLicense || null == savedLicense.LicenseInfo || null == savedLicense.LicenseInfo.KeyStatus)
      {
        return false;
      }

      var isRefunded = (savedLicense.LicenseInfo.KeyStatus == KeyStatusEnum.Refunded);
      if (isRefunded)
      {
        loggingService.Info("KeyStatus for product code {0} is Refunded!", productCode);
      }

      return isRefunded;
    }

    /// <summary>
    /// Checks if the given product key has been detected as blacklisted.
    /// </summary>
    /// <param name="productCode">The product code to check on, i.e. ODFILE-A</param>
    /// <returns>True if the product's key is in blacklisted state, otherwise false</returns>
    private bool GetIsKeyBlacklisted(string productCode)
    {
      loggingService.Debug("Entering GetIsKeyProvisioned with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      // Called only from GetProductLicenseInfo with loadDetails, to fill IsBlacklisted; any
      // missing link gives false.
      var saved = GetProductLicenseInfo(productCode);
      if (null == saved || null == saved.LicenseInfo || null == saved.LicenseInfo.KeyStatus)
      {
        return false;
      }

      return saved.LicenseInfo.KeyStatus == KeyStatusEnum.Blacklisted;
    }

    /// <summary>
    /// Looks back in the DB to see if the product key is active.
    /// </summary>
    public bool GetIsKeyActive(string productCode)
    {
      loggingService.Debug("Entering GetIsKeyIsActive with product code: ", productCode);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      var saved = GetProductLicenseInfo(productCode);
      // A row with no LicenseInfoID points at no key record, so it is reported as not active.
      if (!saved.LicenseInfoID.HasValue)
      {
        return false;
      }

      localRepository.GetLicenseInfo(saved);
      if (null == saved || null == saved.LicenseInfo || null == saved.LicenseInfo.KeyStatus)
      {
        return false;
      }

      // Both an Active status and a non-empty key value are required; an Active status with an
      // empty key value still counts as not active.
      var active = saved.LicenseInfo.KeyStatus == KeyStatusEnum.Active && !string.IsNullOrEmpty(saved.LicenseInfo.LicenseKeyValue);

      if (!active)
      {
        loggingService.Warn("Key {0} for product {1} is NOT Active, the status of the Key is {2}",
          saved.LicenseInfo.LicenseKeyValue, productCode, saved.LicenseInfo.KeyStatus);
      }
      else
      {
        loggingService.Info("Key {0} for product code {1} is in {2} status", saved.LicenseInfo.LicenseKeyValue,
          productCode, saved.LicenseInfo.KeyStatus);
      }

      return active;
    }
    #endregion
    #region Full data grab

    public ProductLicenseInfo GetProductLicenseInfo(string productCode, bool loadDetails = false)
    {
      if (productCode == null)
      {
        throw new ArgumentNullException("productCode");
      }

      // Without details this is a plain repository read, and a missing row comes back as null.
      // With details, each flag is recomputed by one of the status getters, and each of them reads
      // the row again, so a detailed load makes several repository reads and fails if
      // GetIsProductLicensed throws.
      var info = localRepository.GetProductLicenseInfo(productCode);
      if (loadDetails && null != info)
      {
        info.IsRefunded = GetIsKeyRefunded(info.ProductCode);
        info.IsBlacklisted = GetIsKeyBlacklisted(info.ProductCode);
        info.IsLicensed = GetIsProductLicensed(info.ProductCode);
        info.IsEval = GetIsProductInLegalEvaluation(info.ProductCode);
        info.IsExpired = GetIsProductEntitlementIsExpired(info.ProductCode);
        info.IsGrace = GetIsProductEntitlementIsGrace(info.ProductCode);
        // Looks at both the row's own key value and the linked LicenseInfo's value; either being
        // non-empty counts, whatever the key status. SaveKeyAndRedeemProduct uses this flag to
        // refuse a second key.
        info.HasKeyInAnyState = !string.IsNullOrEmpty(info.LicenseKeyValue) || 
          (info.LicenseInfo != null && !string.IsNullOrEmpty(info.LicenseInfo.LicenseKeyValue));

        // if last contact was made over 10 days ago, we should consider this data stale and considered expired
        info.IsLicenseDataStale = info.LastSuccessfulContact.HasValue ?
          info.LastSuccessfulContact.Value < DateTime.Now.AddDays(-10) :
          false;
      }

      // For the stale flag, the cutoff is now minus 10 days in local time. A contact 10 days and
      // one hour ago is stale, one 9 days ago is not, and a row with no recorded contact is never
      // stale. The flags are set only on the returned object; nothing is saved.
      return info;
    }

    public ProductLicenseInfo GetProductLicenseInfo(SCHelper.LicenseTypeEnum licenseType)
    {
      string productCode = ProductSettings.GetProductCode(licenseType);
      // Always loads details, so the derived flags are filled.
      return GetProductLicenseInfo(productCode, true);
    }

    public SerializableDictionary<SCHelper.LicenseTypeEnum, ProductLicenseInfo> GetAllProductLicenseInfo()
    {
      var dict = new SerializableDictionary<SCHelper.LicenseTypeEnum, ProductLicenseInfo>();
      
      // Visits every value of LicenseTypeEnum. A type whose product has no saved row is stored
      // with a null value rather than being skipped.
      foreach (SCHelper.LicenseTypeEnum licType in Enum.GetValues(typeof(SCHelper.LicenseTypeEnum)).Cast<SCHelper.LicenseTypeEnum>())
      {
        ProductLicenseInfo productInfo = GetProductLicenseInfo(licType);
        dict.Add(licType, productInfo);
      }

      return dict;
    }

    #endregion
    #region Registration with Keystone

    /// <summary>
    /// Called from LaunchAutoCleanUp after a machine change. It registers again under the new
    /// machine ID and copies the product name, grace settings, active flag, registration time and
    /// new installation token onto the saved row, leaving its key link in place.
    /// </summary>
    private void RegisterForExistingKey(ProductLicenseInfo existingLicenseData, string newMachineID, 
      string version, string language)
    {
      // we want a new machine ID.
      var model = keystoneRepository.Register(
        newMachineID,
        existingLicenseData.ProductCode,
        version,
        language);

      // Rereads the row rather than reusing existingLicenseData, so changes saved since that copy
      // was loaded are kept, for example those made by the unredeem that runs just before.
      var productLicense = GetProductLicenseInfo(existingLicenseData.ProductCode, false);
      productLicense.MachineID = newMachineID;
      productLicense.ProductName = model.Installation.Product.Name;
      productLicense.InstallationToken = model.Installation.InstallationToken;
      productLicense.GraceMult = model.Installation.Product.GraceMultiplier;
      productLicense.GraceTermDays = model.Installation.Product.GraceTermDays;
      productLicense.IsActive = model.Installation.Product.IsActive;
      productLicense.RegisteredOnUtc = model.Installation.RegisteredAtUtc;
      localRepository.SaveProductLicenseInfo(productLicense);
    }

    /// <summary>
    /// Makes sure a row exists before registration, so SaveMachineID,
    /// SetLastSuccessContactToKeystoneMade and SetLastAttemptMade have a row to update; without one
    /// they only log a warning. The name comes from the product's configuration in ProductSettings.
    /// </summary>
    private void ValidateProductCodeInDb(string productCode)
    {
      var data = localRepository.GetProductLicenseInfo(productCode);
      if (null == data)
      {
        data = new ProductLicenseInfo()
        {
          ProductCode = productCode,
          ProductName = ProductSettings.GetProductConfiguration(productCode).Value.Name
        };

        localRepository.SaveProductLicenseInfo(data);
      }
    }

    /// <summary>
    /// Registers a certain product with Keystone and gets the installation token. If the product is already
    /// found to be registered, the saved informaiton is returned without registering once again.
    /// </summary>
    /// <param name="productCode">Product Code of the product for registration</param>
    /// <returns>The installation token for the product given</returns>
    /// <exception cref="ArgumentException">Given an empty product code.</exception>
    /// <exception cref="ApplicationException">General registration errors.</exception> 
        public string RegisterProduct(string productCode, string version, string language)
    {
      if (String.IsNullOrEmpty(productCode))
      {
        // An empty or null code throws ArgumentException whose message is the parameter name.
        throw new ArgumentException("productCode");
      }

      ValidateProductCodeInDb(productCode);

      KeystoneModel model = null;
      // Log lines for the product code MBRW-B are suppressed here and below. The comparison is
      // exact and case-sensitive, and the behaviour is otherwise the same.
      if (productCode != "MBRW-B")
      {
        loggingService.Info("Registering Product with product code: {0}.", productCode);
      }

      // Uses the lower-cased code for the registration test. A registered product gets its saved
      // token back without contacting Keystone, and because this return comes before the try, no
      // LastAttempt is stamped.
      if (localRepository.GetIsRegistered(productCode.ToLower()))
      {
        if (productCode != "MBRW-B")
        {
          loggingService.Info("The product {0} has been previously registered with keystone", productCode);
        }
        return GetProductLicenseInfo(productCode, false).InstallationToken;
      }

      try
      {
        var machineID = machineIdGetterService.GetMachineID();
        if (string.IsNullOrEmpty(machineID))
        {
          throw new ApplicationException("MachineID is empty");
        }

        // The machine ID is saved before the Register call, so it is on the row even if
        // registration fails. The saved copy is untrimmed; only the value sent to Register has
        // trailing whitespace removed.
        SaveMachineID(machineID, productCode);

        model = keystoneRepository.Register(
          machineID.TrimEnd(),
          productCode,
          version,
          language);
        // Stamped as soon as Register returns, before the model is examined.
        SetLastSuccessContactToKeystoneMade(productCode);

        if (null == model)
        {
          loggingService.Error("Unable to communicate with Keystone");
          throw new ApplicationException("Unable to communicate with Keystone");
        }

        if (productCode != "MBRW-B")
        {
          loggingService.Info("Received registration info from keystone for product code: {0} and install_token: {1}",
            model.Installation.Product.Code, model.Installation.InstallationToken);
        }

        // A response that already carries a key is saved through SaveLicenseRedeemed. Otherwise
        // only the registration data is saved through SaveProductLicenseInfo.
        if (null != model.Installation && null != model.Installation.Entitlement && null != model.Installation.Entitlement.Key)
        {
          localRepository.SaveLicenseRedeemed(model);
        }
        else
        {
          localRepository.SaveProductLicenseInfo(model);
        }

        return model.Installation.InstallationToken;
      }
      catch (Exception ex)
      {
        loggingService.Error("Error occured while registering product with code {0} with Keystone: {1}",
          productCode, ex);
        throw;
      }
      finally
      {
        // Runs on success and on failure once the try is entered, so LastAttempt records every
        // registration that reached the machine ID lookup.
        SetLastAttemptMade(productCode);
      }
    }
    #endregion
    #region Redeem product

    /// <summary>
    /// Used when a redeem replaces an existing key: a failure to unredeem the old key is logged and
    /// swallowed, so saving the new key still goes ahead.
    /// </summary>
    void TryUnredeemProduct(string productCode)
    {
      try
      {
        UnredeemProduct(productCode);
      }
      catch (Exception e)
      {
        loggingService.Error(e, "Error in unredeeming the product {0} on license update. Error: {1}",
          productCode, e);
      }
    }

    public void SaveKeyAndRedeemProduct(string productCode, string licenseKey)
    {
      // The detailed load is needed because HasKeyInAnyState is only computed with loadDetails.
      var productInfo = GetProductLicenseInfo(productCode, true);
      if (productInfo == null)
      {
        productInfo = new ProductLicenseInfo()
        {
          ProductCode = productCode,
          ProductName = ProductSettings.GetProductConfiguration(productCode).Value.Name
        };

        localRepository.SaveProductLicenseInfo(productInfo);
      }
      else if (productInfo.HasKeyInAnyState)
      {
        // A product that already has any key value, in any status, is refused with
        // ArgumentException.
        throw new ArgumentException(string.Format("Product {0} already has a license key. You should probably be using RedeemProduct, instead.", productCode));
      }

      // Links the key with Provisioned status and saves the row before the full RedeemProduct. The
      // redeem then finds a key value on the row that equals the new one, so no unredeem of an old
      // key is tried.
      localRepository.CreateOrUpdateLicenseInfo(
        licenseKey, productInfo, KeyStatusEnum.Provisioned);

      localRepository.SaveProductLicenseInfo(productInfo);

      RedeemProduct(productCode, licenseKey);

    }

    /// <summary>
    /// Redeem a certain product from its license key. The operation will check to see if the product is already registered locally and
    /// if its not there will be an attempt to get the installation token from Keystone and register the product with Keystone. Otherwise
    /// the previously saved information from Keystone will be used.
    /// </summary>
    /// <param name="productCode">Product code of the product, i.e. ODFILE-A</param>
    /// <param name="productLicense">The key code, i.e. ODFILE-A-XXXX-XXXX-XXXX</param>
    /// <returns>The ProductLicenseInfo of the newly redeemed license</returns>
    public ProductLicenseInfo RedeemProduct(string productCode, string productLicense)
    {
      // Both arguments must be non-empty; each empty one throws ArgumentNullException with its
      // name.
      loggingService.Debug("Entering RedeemProduct with product code: {0} and license key: {1}", productCode, productLicense);
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }
      if (String.IsNullOrEmpty(productLicense))
      {
        throw new ArgumentNullException("productLicense");
      }

      try
      {
        // An unregistered product is registered first, using the version and language from
        // ProductSettings; an empty token stops the redeem.
        if (!GetIsProductRegistered(productCode))
        {
          loggingService.Debug("Product {0} is not registered with keystone", productCode);

          var productConfig = ProductSettings.GetProductConfiguration(productCode);
          if (string.IsNullOrEmpty(RegisterProduct(productCode, productConfig.Value.Version, productConfig.Value.Language)))
          {
            throw new Exception(string.Format("Could not obtain registration token from Keystone for product: {0}", 
              productCode));
          }
        }
        
        // once we are registered, obtain the installation token from Keystone
        KeystoneModel model = null;
        // Read after any registration above, so the installation token that was just saved is the
        // one used.
        var existingProductLicenseInfo = localRepository.GetProductLicenseInfo(productCode);
        if (null == existingProductLicenseInfo)
        {
          throw new ApplicationException(string.Format("Not able to retrive the product registration record for {0}",
            productCode));
        }

        // Redeems with the saved installation token. The validation then requires an Active key in
        // the response, otherwise ApplicationException is thrown.
        model = keystoneRepository.Redeem(existingProductLicenseInfo.InstallationToken, productLicense);
        if (!TryValidateKeyOnRedeem(model))
        {
          throw new ApplicationException(string.Format("Provided license key is not valid for product: {0}", productCode));
        }

        // Only a different existing key, compared ignoring case, leads to unredeeming the old one.
        // Redeeming the same key again, or a row flagged NeedsAutoCleanupLaunched, skips this
        // step.
        if (null != existingProductLicenseInfo.LicenseInfo 
          && !string.IsNullOrEmpty(existingProductLicenseInfo.LicenseInfo.LicenseKeyValue) 
          && !existingProductLicenseInfo.NeedsAutoCleanupLaunched &&
          !existingProductLicenseInfo.LicenseInfo.LicenseKeyValue.Equals(productLicense, 
            StringComparison.InvariantCultureIgnoreCase))
        {
          // store the new key and unredeem the old one
          loggingService.Info("Updating product license key for product: {0}, old license key: {1}, new license key: {2}",
            productCode, existingProductLicenseInfo.LicenseInfo.LicenseKeyValue, productLicense);

          TryUnredeemProduct(productCode);
        }
        
        SetLastSuccessContactToKeystoneMade(productCode);

        if (model == null)
        {
          throw new ApplicationException(string.Format("Could not obtain license information from the server for product: {0}", productCode));
        }
        
        loggingService.Debug("Saving Keystone Model to the DB, install token: {0}, product code: {1}",
          model.Installation.InstallationToken, productCode);
        
        // The row returned by the save becomes the result. When it has an entitlement status and a
        // key record, a Check is run at once with the current seat count, and Check's result,
        // which is null on failure, is returned instead.
        var productLicenseInfo = localRepository.SaveLicenseRedeemed(model);
        
        loggingService.Debug("Finished saving keystone model to the DB.");

        if (productLicenseInfo.EntitlementStatus.HasValue && productLicenseInfo.LicenseInfo != null)
        {
          loggingService.Info("Performing check on Redeem for product code: {0}", productCode);
          productLicenseInfo = Check(productCode, productSeatCounter.GetProductSeatCount(productCode));
        }

        return productLicenseInfo;
      }
      catch (UnknownResponseException e)
      {
        // Key not found: the saved status fields are cleared, and the caller gets
        // LicenseInvalidException in place of the original exception.
        loggingService.Error("License key \"{0}\" is not found in Keystone for proudct code \"{1}\": {2}", 
          productLicense, productCode, e);
        CleanUpLicenseDataOnKeyNotFound(productCode);
        throw new LicenseInvalidException("Cannot find License", "License not found in Keystone.");
      }
      catch (InstallationTokenNotFoundException)
      {
        // A missing installation token goes through clean-up and, when that was launched, a second
        // RedeemProduct call whose result is returned. The finally block below still stamps
        // LastAttempt for this outer call.
        loggingService.Warn("The installation token was not found. Cleaning up license data and trying again.");
        return HandleLicenseDataCleanupAndRecover(productCode, productLicense);
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "There was an error redeeming for product {0}: {1}", productCode, ex);
        throw;
      }
      finally
      {
        SetLastAttemptMade(productCode);
      }
    }

    ProductLicenseInfo HandleLicenseDataCleanupAndRecover(string productCode, string productLicenseKey)
    {
      // Clearing the row sets MachineID to null, so PerformLicenseCleanup sees a machine ID
      // different from the current one and launches the auto clean-up, unless the current ID is
      // also null. Only when clean-up was launched is the redeem tried again; otherwise an
      // exception is thrown.
      CleanUpLicenseDataOnKeyNotFound(productCode);
      var launchedCleanup = PerformLicenseCleanup(productCode);

      if (launchedCleanup)
      {
        loggingService.Info("License cleanup was successful. Trying to redeem the license again.");
        return RedeemProduct(productCode, productLicenseKey);
      }

      loggingService.Error("Failed to clean up license data. Not trying to redeem the key again.");
      throw new Exception(
        string.Format("Error in cleaning up and recovering from a bad license state for product code: {0}, license key: {1}",
        productCode, productLicenseKey));
    }

    #endregion
    #region Unredeem product

    public bool IsKeyShareAcrossMultipleProductEntitlements(LicenseInfo licInfo)
    {
      // A null record or an empty key value is never treated as shared.
      if (licInfo == null || string.IsNullOrEmpty(licInfo.LicenseKeyValue))
      {
        return false;
      }
      
      // A key counts as shared when its record links to more than one product row. UnredeemProduct
      // uses this to keep the key record for the other products.
      return (licInfo.ProductLicenseInfos != null && licInfo.ProductLicenseInfos.Count() > 1);
    }

    /// <summary>
    /// Unredeems the product from its license key. After unredeeming, the installation token will be retained so the same PC can 
    /// redeem the product again. This is useful for the ability to give seat back to the pool without reinstalling the product.
    /// </summary>
    /// <param name="productCode">Product code of the product, i.e. ODFILE-A</param>
    public void UnredeemProduct(string productCode)
    {
      if (String.IsNullOrEmpty(productCode))
      {
        throw new ArgumentNullException("productCode");
      }

      try
      {
        var savedInstallToken = localRepository.GetInstallationToken(productCode);
        var productLicenseInfo = localRepository.GetProductLicenseInfo(productCode);
        // The key record is loaded before the unredeem, so sharing is judged from the links as
        // they were before this product's link is removed.
        var licInfo = localRepository.GetLicenseInfo(productLicenseInfo);
        // Without a saved token nothing is sent to Keystone; LastAttempt is still stamped by the
        // finally block.
        if (string.IsNullOrEmpty(savedInstallToken))
        {
          loggingService.Warn("Product with product code {0} is not registered", productCode);
          return;
        }

        loggingService.Info("About to unredeem license for product code: {0}", productCode);
        var model = keystoneRepository.Unredeem(savedInstallToken);
        SetLastSuccessContactToKeystoneMade(productCode);

        // A response without an entitlement means the unredeem took effect; the installation
        // details from it are saved, and the installation token stays on the row.
        if (null != model && null == model.Installation.Entitlement)
        {
          loggingService.Info("Saving the results of unredeem call to the database for product code: {0}", productCode);
          // We are retaining the install token to support unregister then redeem again on a single machine
          var productLicense = localRepository.SaveProductLicenseInfo(model);

          if (productLicense.LicenseInfo != null || productLicense.LicenseInfoID.HasValue)
          {
            if (null == model.Installation.Entitlement)
            {
              loggingService.Debug("Removing License Info for product code {0} after unredeem", model.Installation.Product.Code);
              var curId = productLicense.LicenseInfoID;
              // The product row's key link is cleared and saved first. The key record itself is
              // then updated with null only when no other product shares it. Example: a key linked
              // to two product rows keeps its record when one of them is unredeemed.
              bool isKeyShared = IsKeyShareAcrossMultipleProductEntitlements(licInfo);
              productLicense.LicenseInfo = null;
              productLicense.LicenseInfoID = null;
              localRepository.SaveProductLicenseInfo(productLicense);
              if (curId.HasValue && !isKeyShared)
              {
                localRepository.UpdateLicenseInfo(curId.Value, null);
              }
            }
          }
        }
        else
        {
          // A null response, or one that still holds an entitlement, is only logged and nothing is
          // saved.
          loggingService.Warn("An attempt has been made to unredeem a product that has never been redeemed for product code: {0}",
            productCode);
        }
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "Error unredeeming product {0}: {1}", productCode, ex);
        throw;
      }
      finally
      {
        SetLastAttemptMade(productCode);
      }
    }
    #endregion

    #region Set Attempts

    /// <summary>
    /// Sets LastCheckAttempt to current date time
    /// </summary>
    private void SetCheckAttemptMade(string productCode)
    {
      loggingService.Debug("Entering SetCheckAttemptMade for: {0}", productCode);
      // Called only from Check's finally block. Like the other stamp helpers below, it rereads the
      // row and saves it with one time field set to local now; a missing row only logs a warning.
      var saved = localRepository.GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        loggingService.Warn("Local product license info is empty for product code: {0}", productCode);
        return;
      }

      saved.LastCheckAttempt = DateTime.Now;
      localRepository.SaveProductLicenseInfo(saved);
    }

    /// <summary>
    /// Sets LastAttempt to current date time
    /// </summary>
    private void SetLastAttemptMade(string productCode)
    {
      loggingService.Debug("Entering SetLastAttemptMade for: {0}", productCode);
      // Called from the finally blocks of RegisterProduct, RedeemProduct, UnredeemProduct and
      // Check.
      var saved = localRepository.GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        loggingService.Warn("Local product license info is empty for product code: {0}", productCode);
        return;
      }

      saved.LastAttempt = DateTime.Now;
      localRepository.SaveProductLicenseInfo(saved);
    }

    /// <summary>
    /// Sets LastSuccessfulContact to current date time
    /// </summary>
    private void SetLastSuccessContactToKeystoneMade(string productCode)
    {
      loggingService.Debug("Entering SetLastSuccessContactToKeystoneMade for: {0}", productCode);
      // Stored in local time, which matches the DateTime.Now cutoff used for the stale-data flag
      // in GetProductLicenseInfo.
      var saved = localRepository.GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        loggingService.Warn("Local product license info is empty for product code: {0}", productCode);
        return;
      }

      saved.LastSuccessfulContact = DateTime.Now;
      localRepository.SaveProductLicenseInfo(saved);
    }

    /// <summary>
    /// Save the MachineId to the DB
    /// </summary>
    private void SaveMachineID(string machineID, string productCode)
    {
      loggingService.Debug("Entering SaveInstallationToken for: {0}", productCode);
      // Called from RegisterProduct before the Register call; it writes the ID exactly as
      // received.
      var saved = localRepository.GetProductLicenseInfo(productCode);
      if (saved == null)
      {
        loggingService.Warn("Local product license info is empty for product code: {0}", productCode);
        return;
      }

      saved.MachineID = machineID;

      localRepository.SaveProductLicenseInfo(saved);
    }
    #endregion

    private void LaunchAutoCleanUp(string productCode, ProductLicenseInfo pli, string newMachineID)
    {
      loggingService.Info("Entered LaunchAutoCleanUp for product code: {0}, machineID: {1}", productCode, newMachineID);
      try
      {
        // Only acts when an installation token was saved. The unredeem is tried, and Keystone
        // having no record of the token is tolerated.
        if (!string.IsNullOrEmpty(pli.InstallationToken))
        {
          loggingService.Info("License Clean up: Old installation token: {0} was previously saved, unredeeming product: {1}",
            pli.InstallationToken, productCode);
          
          try
          {
            UnredeemProduct(productCode);
          }
          catch (InstallationTokenNotFoundException)
          {
            loggingService.Warn("Failed to unregister product code {0} because Keystone had no record of installation token {1}",
              productCode, pli.InstallationToken);
          }
          finally
          {
            // Runs whatever the unredeem outcome: the product is registered again under the new
            // machine ID, and the saved key is redeemed again. pli was read before UnredeemProduct
            // ran, and the key value to redeem is taken from it. Any other unredeem exception
            // still reaches the outer catch after this block, where it is logged.
            var productConfig = ProductSettings.GetProductConfiguration(productCode);
            RegisterForExistingKey(pli, newMachineID, productConfig.Value.Version,
                productConfig.Value.Language);
            if (null != pli.LicenseInfo && !string.IsNullOrEmpty(pli.LicenseInfo.LicenseKeyValue))
            {
              loggingService.Info(
                "License Clean Up: Redeeming with license key: {0} for product code: {1}.", 
                pli.LicenseInfo.LicenseKeyValue,
                productCode);
              RedeemProduct(productCode, pli.LicenseInfo.LicenseKeyValue);
            }
          }
        }
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "License Clean Up: Error for product code: {0}. Error: {1}",
          productCode, ex);
      }
      finally
      {
        // A Check always follows, even after failures, so the row is refreshed from Keystone.
        Check(productCode, productSeatCounter.GetProductSeatCount(productCode));
      }
    }

    private bool PerformLicenseCleanup(string productCode)
    {
      try
      {
        // check to see if the MachineID has changed, then unregister the product with the new MachineID, to allow the
        // possibility to re-register with the new MachineID
        string newMachineID = machineIdGetterService.GetMachineID();
        var pli = localRepository.GetProductLicenseInfo(productCode);
        // Clean-up runs when the row is flagged NeedsAutoCleanupLaunched or its saved machine ID
        // differs, ignoring case, from the current one. Example: a saved "abc" and a current "ABC"
        // count as equal, while a saved null and any non-null current ID count as different.
        if (null != pli &&
          (pli.NeedsAutoCleanupLaunched ||
           string.Compare(pli.MachineID, newMachineID, StringComparison.InvariantCultureIgnoreCase) != 0))
        {
          loggingService.Info(
            "Product {0} is detected to be in state that requires resetting information from keystone or machine id has changed", productCode);

          LaunchAutoCleanUp(productCode, pli, newMachineID);
          // LaunchAutoCleanUp logs its own failures, so true means clean-up was launched, not that
          // it succeeded; exceptions raised before that point are logged here and give false.
          return true;
        }
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "Error in PerformLicenseCleanup for product code: {0}, error: {1}.", productCode, ex);
      }

      return false;
    }
    #region Check

    /// <param name="productCode">Product Code of the product to be checked, i.e. ODFILE-B</param>
    /// <returns>
    /// A ProductLicenseInfo containing all the fields of the product status as read from Keystone. If Keystone did not return
    /// any new data (i.e. because the product has never been previously registered), local data will be returned (if any).
    /// </returns>
    public ProductLicenseInfo Check(string productCode, int seatsUsed)
    {
      var now = DateTime.Now;
      bool midnightResponse = false;
      // The midnight flag only changes how the entry message is logged; see LastMidnightTime for
      // how it is chosen.
      if (now.Hour == 0)
      {
        if (!LastMidnightTime.HasValue || (now.Ticks / TimeSpan.TicksPerHour != LastMidnightTime.Value.Ticks / TimeSpan.TicksPerHour))
        {
          LastMidnightTime = now;
          midnightResponse = true;
        }
      }

      Common.Utility.LogServiceTimeMessage(midnightResponse, "Entering Check with product code: {0}.", productCode);
      var pli = localRepository.GetProductLicenseInfo(productCode);
      // A missing row is created with the configured product name, so the registration and stamp
      // helpers have a row to update.
      if (pli == null)
      {
        pli = new ProductLicenseInfo()
        {
          ProductCode = productCode,
          ProductName = ProductSettings.GetProductConfiguration(productCode).Value.Name
        };

        localRepository.SaveProductLicenseInfo(pli);
      }

      string installationToken = pli.InstallationToken ?? string.Empty;

      if (string.IsNullOrEmpty(installationToken))
      {
        loggingService.Warn(
          string.Format("Product {0} is not yet registered with Keystone or product code was modified in db, will attempt to correct", 
        productCode));
      }

      KeystoneModel model = null;
      ProductLicenseInfo productlicensinginfo = null;
      try
      {
        // check if we've gotten the InstallationToken yet
        // if not, try to get it and save it into the local repository
        if (string.IsNullOrEmpty(installationToken))
        {
          var productConfig = ProductSettings.GetProductConfiguration(productCode);
          installationToken = RegisterProduct(productCode, productConfig.Value.Version, productConfig.Value.Language);
          try
          {
            pli = localRepository.GetProductLicenseInfoByInstallToken(installationToken);
          }
          catch (DataIntegrityException e)
          {
            // When reloading by token reports a conflicting row saved under a different product
            // code, that row is moved to this code. The record under the token is deleted, the row
            // is saved again with this code and token, and then it is reread by code. A
            // conflicting row that already has this code is left alone, and pli keeps its earlier
            // value.
            if (e.Entity is ProductLicenseInfo)
            {
              var dupe = e.Entity as ProductLicenseInfo;
              if (!dupe.ProductCode.Equals(productCode, StringComparison.InvariantCultureIgnoreCase))
              {
                dupe.ProductCode = productCode;
                dupe.InstallationToken = installationToken;
                localRepository.DeleteProductLicenseInfoByInstallToken(installationToken);
                localRepository.SaveProductLicenseInfo(dupe);
                pli = localRepository.GetProductLicenseInfo(productCode);
              }
            }
          }
        }

        // Clean-up may register again and so change the token, so the token is reread for the
        // check call below; pli is not reloaded.
        if (PerformLicenseCleanup(productCode))
        {
          installationToken = localRepository.GetProductLicenseInfo(productCode).InstallationToken;
        }

        // A saved Refunded or Blacklisted key with a key value is redeemed again instead of being
        // checked, and that redeem's result is returned; the finally block still runs.
        if (null != pli.LicenseInfo && !string.IsNullOrEmpty(pli.LicenseInfo.LicenseKeyValue)
          && (pli.LicenseInfo.KeyStatus == KeyStatusEnum.Refunded || pli.LicenseInfo.KeyStatus == KeyStatusEnum.Blacklisted))
        {
          return RedeemProduct(productCode, pli.LicenseInfo.LicenseKeyValue);
        }

        // The caller's seat count goes with the check. A null response returns null, and the
        // stamps and event in the finally block still apply.
        model = keystoneRepository.Check(installationToken, seatsUsed);
        if (model == null)
        {
          loggingService.Warn("Could not read data from keystone for product code: {0}.", productCode);
          return null;
        }

        SetLastSuccessContactToKeystoneMade(productCode);

        // Four responses leave the saved data unchanged and return the stored row: an entitlement
        // that is Provisioned, a term that is Evaluation or Extended, a key that is Provisioned,
        // or a volume that is Provisioned.
        if (model.Installation != null && model.Installation.Entitlement != null &&
          model.Installation.Entitlement.Status == EntitlementStatus.Provisioned)
        {
          loggingService.Warn(
            "Keystone responded with entitlement status: provisioned for product code: {0}, retaining previously saved keystone data.", 
            productCode);

          return localRepository.GetProductLicenseInfo(productCode);
        }

        if (model.Installation != null && model.Installation.Entitlement != null)
        {
          if (model.Installation.Entitlement.TermType == TermTypeEnum.Evaluation ||
            model.Installation.Entitlement.TermType == TermTypeEnum.Extended)
          {
            loggingService.Warn("Keystone responded with term type: {0} for product code: {1}, retaining previously saved keystone data.",
              model.Installation.Entitlement.TermType, productCode);
            return localRepository.GetProductLicenseInfo(productCode);
          }
        }

        if (model.Installation != null && model.Installation.Entitlement != null && model.Installation.Entitlement.Key != null &&
          model.Installation.Entitlement.Key.KeyStatus == KeyStatusEnum.Provisioned)
        {
          loggingService.Warn("Keystone responded with key status of: provisioned for product code: {0}, retaining previously saved keystone data.",
            model.Installation.Entitlement.TermType, productCode);

          return localRepository.GetProductLicenseInfo(productCode);
        }

        if (model.Installation != null && model.Installation.Entitlement != null && 
          model.Installation.Entitlement.VolumeStatus == VolumeStatusEnum.Provisioned)
        {
          loggingService.Warn("Keystone responded with volume status of: provisioned for product code: {0}, retaining previously saved keystone data.",
            model.Installation.Entitlement.TermType, productCode);

          return localRepository.GetProductLicenseInfo(productCode);
        }


        // Refunded or Blacklisted keys that have a key value already returned above, so this
        // branch only applies when the key value is empty, and the saved row stays the result.
        if (null != pli.LicenseInfo && 
          (pli.LicenseInfo.KeyStatus == KeyStatusEnum.Blacklisted || pli.LicenseInfo.KeyStatus == KeyStatusEnum.Refunded) &&
          null == model.Installation.Entitlement)
        {
          loggingService.Info("Last saved info from keystone indicated the license has been {0} for product code {1}. Keystone does not have an entitlement or the key, retaining previously saved info", 
            pli.LicenseInfo.KeyStatus,
            productCode);

          productlicensinginfo = pli;
        }

        // No entitlement but a saved key: the key is redeemed again. A response with an
        // entitlement is saved, and the stored row is returned. When neither applies, the result
        // is whatever was set above, possibly null.
        if (null == model.Installation.Entitlement && null != pli.LicenseInfo && !string.IsNullOrEmpty(pli.LicenseInfo.LicenseKeyValue))
        {
          loggingService.Info("License Key for product {0} may have been unredeemed by support, attempting to redeem with existing key: {1}",
            pli.ProductCode, pli.LicenseKeyValue);
          productlicensinginfo = RedeemProduct(pli.ProductCode, pli.LicenseInfo.LicenseKeyValue);
        }
        else if (null != model.Installation.Entitlement)
        {
          productlicensinginfo = localRepository.SaveLicenseRedeemed(model);
        }
        
        return productlicensinginfo;
      }
      catch (LicenseInvalidException invalidex)
      {
        loggingService.Error(invalidex, "License Invalid, Product: {0} has been detected in {1} state in Keystone.",
          productCode, invalidex.Message);

        // The key is marked according to the reason and the row rebuilt. The result is returned
        // after the finally block.
        productlicensinginfo = HandleKeystoneExceptionEntitlementDismantled(productCode, invalidex.ExReasonEnum);
      }
      catch (ProductNotRegisteredException ex)
      {
        loggingService.Warn(
          "Product is not registered, or installation token for product code: {0} does not exist in keystone, attempting to auto-recover. Error received from keystone: {1}",
          productCode, ex.Message);

        // If the product is not found on Keystone, that could mean it was unredeemed or it was manually removed by a support person.
        // Clean up license data and try again
        CleanUpLicenseDataOnKeyNotFound(productCode);

        // With a saved key, the clean-up-and-redeem path runs; without one, the result is null and
        // a manual redeem is needed. An exception thrown inside these catch blocks leaves Check
        // after the finally block instead of becoming a null result.
        if (pli != null && pli.LicenseInfo != null && !string.IsNullOrEmpty(pli.LicenseInfo.LicenseKeyValue))
        {
          productlicensinginfo = HandleLicenseDataCleanupAndRecover(productCode, pli.LicenseInfo.LicenseKeyValue);
        }
        else
        {
          productlicensinginfo = null;

          loggingService.Error("Not able to load the current license information, a manual license redeem is required for product code: {0}",
            productCode);
        }
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "Error in the check call for product code: {0}. Error: {1}",
          productCode, ex);

        // Any other failure is logged and turned into a null result.
        productlicensinginfo = null;
      }
      finally
      {
        // Always runs, also after the early returns inside the try: both attempt times are stamped
        // and LicenseCheckPerformed is raised.
        SetLastAttemptMade(productCode);
        SetCheckAttemptMade(productCode);
        OnLicenseCheckPerformed();
      }

      return productlicensinginfo;
    }
    #endregion

    public void BeginCheckTimerWork()
    {
      if (timer != null)
      {
        Common.Utility.LogServiceTimeMessage(true, "Enabling the check timer.");
        // Enables the timer and attaches the handler, then runs one full pass at once on the
        // calling thread, logged as a midnight run; the first tick follows an hour later.
        timer.Enabled = true;

        timer.Elapsed += CheckTimerTriggered;
        DoCheckWork(true);
      }
    }

    private void CheckTimerTriggered(object sender, ElapsedEventArgs e)
    {
      // Raised on a thread-pool thread because no synchronizing object is set on the timer, so
      // these checks can run at the same time as calls on other threads.
      var now = DateTime.Now;
      bool midnightResponse = false;
      if (now.Hour == 0)
      {
        if (!LastMidnightTime.HasValue || (now.Ticks / TimeSpan.TicksPerHour != LastMidnightTime.Value.Ticks / TimeSpan.TicksPerHour))
        {
          LastMidnightTime = now;
          midnightResponse = true;
        }
      }

      Common.Utility.LogServiceTimeMessage(midnightResponse, "Timer elapsed.. performing checks with keystone");
      // With lastDayTimerRan unset, the checks run on every tick. When it is set, they run only if
      // its day is earlier in the week than today's UTC day, comparing DayOfWeek values where
      // Sunday is 0 and Saturday is 6.
      if (!lastDayTimerRan.HasValue || lastDayTimerRan.HasValue && lastDayTimerRan < DateTime.UtcNow.DayOfWeek)
      {
        DoCheckWork(midnightResponse);
      }
    }

    private void DoCheckWork(bool isMidnight)
    {
      string currentProduct = string.Empty;
      try
      {
        // Checks products in the order ProductSettings returns them, and currentProduct remembers
        // the one in progress for the error log. Check turns most failures into a null result. An
        // exception that escapes it, or one from the seat counter, ends the loop, and later
        // products are not checked in this pass.
        foreach (var productcode in ProductSettings.GetAllProducts())
        {
          currentProduct = productcode;
          Common.Utility.LogServiceTimeMessage(isMidnight, "Performing Check for product code: {0}", productcode);

          Check(productcode, productSeatCounter.GetProductSeatCount(productcode));
        }
      }
      catch (Exception ex)
      {
        loggingService.Error(ex, "Error! Check failed for product code \"{0}\": {1}", currentProduct, ex);
      }
    }

    private void CleanUpLicenseDataOnKeyNotFound(string productCode)
    {
      loggingService.Debug("Entering CleanUpLicenseDataOnKeyNotFound with productCode: {0}", productCode);

      // Clears the status, term, grace, volume, hash, machine and registration fields. It keeps
      // the product code, name, installation token and key link, so a later redeem can reuse the
      // token and key. Clearing MachineID is what makes PerformLicenseCleanup see a changed
      // machine.
      var productInfo = localRepository.GetProductLicenseInfo(productCode);
      productInfo.VolumeLimit = null;
      productInfo.IsActive = null;
      productInfo.IsAbused = null;
      productInfo.VolumeStatus = null;
      productInfo.TermExpiresUtc = null;
      productInfo.MachineID = null;
      productInfo.Hash = null;
      productInfo.TermStatus = null;
      productInfo.RegisteredOnUtc = null;
      productInfo.GraceMult = null;
      productInfo.GraceTermDays = null;
      productInfo.EntitlementStatus = null;
      productInfo.IsEnabled = null;
      productInfo.VolumeUsed = null;

      localRepository.SaveProductLicenseInfo(productInfo);
    }

    private ProductLicenseInfo HandleKeystoneExceptionEntitlementDismantled(
      string productCode, KeystoneExceptionReasonEnum reasonEx)
    {
      loggingService.Debug("Entering HandleKeystoneExceptionEntitlementDismantled with productCode: {0}", productCode);

      // With no saved row there is nothing to mark, and the result is null.
      var saved = localRepository.GetProductLicenseInfo(productCode);
      if (null == saved)
      {
        return null;
      }

      // Builds a fresh row that keeps the name, grace settings, registration time, key link and
      // installation token. It clears the status fields, takes the current machine ID and stamps
      // all three times with local now.
      var productlicensinginfo = new ProductLicenseInfo()
      {
        ProductName = saved.ProductName,
        ProductCode = productCode,
        EntitlementStatus = null,
        TermStatus = null,
        GraceMult = saved.GraceMult,
        GraceTermDays = saved.GraceTermDays,
        VolumeUsed = null,
        MachineID = machineIdGetterService.GetMachineID(),
        RegisteredOnUtc = saved.RegisteredOnUtc,
        TermExpiresUtc = null,
        LicenseInfoID = saved.LicenseInfoID,
        LastSuccessfulContact = DateTime.Now,
        LastCheckAttempt = DateTime.Now,
        LastAttempt = DateTime.Now,
        IsAbused = null,
        IsActive = null,
        IsEnabled = null,
        VolumeStatus = null,
        InstallationToken = saved.InstallationToken
      };
      var licInfo = new LicenseInfo()
      {
        LicenseKeyValue = saved.LicenseInfo.LicenseKeyValue
      };

      if (saved.LicenseInfoID.HasValue)
      {
        licInfo.Id = saved.LicenseInfoID.Value;
      }

      // The key status follows the reason: Blacklisted and Refunded map to themselves, Expired
      // becomes a Provisioned key with an Expired entitlement, and any other reason becomes
      // Provisioned.
      if (reasonEx == KeystoneExceptionReasonEnum.Blacklisted)
      {
        licInfo.KeyStatus = KeyStatusEnum.Blacklisted;
      }
      else if (reasonEx == KeystoneExceptionReasonEnum.Refunded)
      {
        licInfo.KeyStatus = KeyStatusEnum.Refunded;
      }
      else if (reasonEx == KeystoneExceptionReasonEnum.Expired)
      {
        licInfo.KeyStatus = KeyStatusEnum.Provisioned;
        productlicensinginfo.EntitlementStatus = EntitlementStatus.Expired;
      }
      else
      {
        licInfo.KeyStatus = KeyStatusEnum.Provisioned;
      }

      // The product row is saved first. The key record is then updated by the saved ID, with a UTC
      // timestamp.
      localRepository.SaveProductLicenseInfo(productlicensinginfo);

      licInfo.TimeStamp = DateTime.UtcNow;

      localRepository.UpdateLicenseInfo(saved.LicenseInfoID.Value, licInfo);

      // Returns a fresh read, so the result reflects both saves.
      return localRepository.GetProductLicenseInfo(productCode);
    }

    public static LicenseManager CreateObject(IKeystoneRepository keystoneRepository,
      IDbLicenseRepository localRepository, ILoggingService loggingService, IMachineIDGetter machineIdGetterService,
      IProductSeatCounter productSeatCounter)
    {
      // Builds an instance directly from the supplied services, bypassing the Ninject kernel.
      return new LicenseManager(keystoneRepository, localRepository, loggingService,
        machineIdGetterService, productSeatCounter);
    }

    public static LicenseManager CreateObject()
    {
      // Resolves an instance from the shared, lazily built kernel.
      return lazyKernel.Value.Get<LicenseManager>();
    }

    public static List<ProductLicenseInfo> RegisterStartTrialForProducts(Dictionary<string, string> productInfo)
    {
      #region Parameter Checking

      if(productInfo == null)
      {
        throw new ArgumentNullException("productInfo");
      }
      // Keys are product codes and values are license keys; an empty dictionary is rejected.
      if(productInfo.Count < 1)
      {
        throw new ApplicationException("Input data should contain at least one product");
      }
      #endregion

      var licMgr = CreateObject();
      if(licMgr == null)
      {
        throw new ApplicationException("LicenseManager could not be loaded");
      }
      licMgr.SetUpInitialLicensingData();

      var result = new List<ProductLicenseInfo>();
      ProductLicenseInfo pli = null;
      foreach(var productCodeKV in productInfo)
      {
        // Each code known to ProductSettings, compared ignoring case, is redeemed in dictionary
        // order, and its result, possibly null, is added. Unknown codes are only logged. An
        // exception from any redeem ends the method, and the results gathered so far are lost.
        if (ProductSettings.GetAllProductsWithInfo().Any(q => 
          string.Compare(q.Key, productCodeKV.Key, StringComparison.InvariantCultureIgnoreCase) == 0))
        {
          pli = licMgr.RedeemProduct(productCodeKV.Key, productCodeKV.Value);
          result.Add(pli);
        }
        else
        {
          Logger.Instance.Error("Product with product code: {0} is not found, check product code or product settings",
            productCodeKV.Key);
        }
      }
      return result;
    }

    /// <summary>
    /// Redeems all product with the current license key, at install or otherwise
    /// </summary>
    public static List<ProductLicenseInfo> RegisterAndRedeemAllProductsOnInstall(string licenseKey)
    {
      var result = new List<ProductLicenseInfo>();
      var licMgr = CreateObject();
      foreach (KeyValuePair<string, ProductInfo> productPair in ProductSettings.GetAllProductsWithInfo())
      {
        ProductInfo pinfo = productPair.Value;
        // Only products that are not yet registered are handled. Each is registered and, when a
        // token comes back, redeemed with the one shared key. Products already registered are
        // skipped entirely, and null redeem results are left out.
        if (!licMgr.GetIsProductRegistered(productPair.Key))
        {
          string installToken = licMgr.RegisterProduct(productPair.Key, pinfo.Version, pinfo.Language);
          if(!string.IsNullOrEmpty(installToken))
          {
            ProductLicenseInfo pli = licMgr.RedeemProduct(productPair.Key, licenseKey);
            if(pli != null)
            {
              result.Add(pli);
            }
          }
        }
      }

      return result;
    }

    public static void UnredeemProductsOnUninstall()
    {
      var exList = new List<Exception>();
      var licMgr = CreateObject();
      // Every product is tried even if earlier ones fail. The exceptions are collected and thrown
      // together as one AggregateException at the end; with no failures the method returns
      // normally.
      foreach (string prodCode in ProductSettings.GetAllProducts())
      {
        try
        {
          licMgr.UnredeemProduct(prodCode);
        }
        catch (Exception e)
        {
          exList.Add(e);
        }
      }

      if (exList.Count > 0)
      {
        throw new AggregateException(exList);
      }
    }

    public static void EnsureInitialLicensingDataIsSetUp()
    {
      var lic = CreateObject();
      // Failures inside are logged by SetUpInitialLicensingData and not thrown.
      lic.SetUpInitialLicensingData();
    }

    public void Dispose()
    {
      Dispose(true);
    }

    bool disposed = false;
    protected virtual void Dispose(bool disposing)
    {
      // Disposing the timer stops further ticks; the disposed flag then makes repeated calls
      // return at once. The timer is assigned in the constructor, so the first call sets the flag.
      lock (syncRoot)
      {
        if (disposed)
        {
          return;
        }

        if (timer != null)
        {
          loggingService.Debug("Disposing of the Check timer..");
          timer.Dispose();
          disposed = true;
        }
      }
    }
  }

}
