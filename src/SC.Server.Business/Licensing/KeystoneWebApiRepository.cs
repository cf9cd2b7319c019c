#region Using Directives

using System;
using System.Net;
using System.Reflection;
using SC.Common;
using SC.Server.Business.WebApiClient;

#endregion

namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// Repository over the Keystone installation and trial endpoints. Each call POSTs JSON through
    /// a new HttpClientWrapper, which is disposed at the end of the call. The HTTP status is mapped
    /// either to the returned model or to a typed exception. Both 200 and 201 count as success, and
    /// any status not handled explicitly ends in UnknownResponseException.
    /// </summary>
    public class KeystoneWebApiRepository : IKeystoneRepository
    {
        /// <summary>
        /// Keystone API that issues a unique installation token for a product
        /// </summary>
        private const string PATH_INSTALLATIONS_REGISTER = @"/api/v1/installations/register";

        /// <summary>
        /// Keystone API that sends a unique installation token for checkor it's validity
        /// also sends a number of seats_used as a parameter
        /// </summary>
        private const string PATH_INSTALLATIONS_CHECK = @"/api/v1/installations/check";

        /// <summary>
        /// Keystone API that redeems an installation token and a license key for validity
        /// </summary>
        private const string PATH_INSTALLATIONS_REDEEM = @"/api/v1/installations/redeem";

        /// <summary>
        /// Keystone API that unredeems an installation token and a license key to be used with another token
        /// </summary>
        private const string PATH_INSTALLATIONS_UNREDEEM = @"/api/v1/installations/unredeem";

        /// <summary>
        /// Keystone API that starts a trial for the product
        /// </summary>
        private const string PATH_TRIALS_START = @"/api/v1/trials/start";

        /// <summary>
        /// Keystone returns all information in json format only
        /// </summary>
        private const string MEDIA_TYPE = "application/json";

        /// <summary>
        /// the base url for staging and production environments
        /// </summary>
        private readonly string baseUrl;
        private const string BASE_URL_STAGING = "https://keystone-staging.licensing.example";
        private const string BASE_URL_PRODUCTION = "https://keystone.licensing.example";

        /// <summary>
        /// Keystone uses a token for requesting data for authentication
        /// The token has to match for each of the staging and 
        /// production URLs. 
        /// </summary>
        private readonly string token;
        private const string TOKEN_PRODUCTION = "<KEYSTONE_PRODUCTION_TOKEN>";
        private const string TOKEN_STAGING = "<KEYSTONE_STAGING_TOKEN>";

        protected readonly ILoggingService loggingService;

        /// <summary>
        /// Can create the web proxy in constructor
        /// </summary>
        protected readonly IWebProxy webProxy;

        /// <summary>
        /// To check the redeem status
        /// </summary>
        private const string KEYSTONE_STATUS_INSTALLATION_TOKEN_NOT_FOUND = "installation_token_not_found";

        [Ninject.Inject]
        public KeystoneWebApiRepository(KeystoneEnvironment keystoneEnvironment, ILoggingService loggingService, IWebProxyFactory webProxyFactory)
        {
            // Only the logger is mandatory. The environment is an enum and cannot be null, and the
            // proxy factory may be null.
            if (loggingService == null)
            {
                throw new ArgumentNullException("loggingService");
            }

            this.loggingService = loggingService;
            
            // The proxy factory is optional. Without it webProxy stays null, and that null is
            // passed to every HttpClientWrapper.
            if(webProxyFactory != null)
            {
                webProxy = webProxyFactory.GetWebProxy();
            }
            //
            // Now based on KeystoneEnvironment, we find the baseUrl and token
            // In this application, the KeystoneEnvironment is bound in LicenseModule
            // from the application settings
            //
            switch (keystoneEnvironment)
            {
                case KeystoneEnvironment.Production:
                    this.baseUrl = BASE_URL_PRODUCTION;
                    this.token = TOKEN_PRODUCTION;
                    break;

                case KeystoneEnvironment.Staging:
                    this.baseUrl = BASE_URL_STAGING;
                    this.token = TOKEN_STAGING;
                    break;

                // Any value that is neither Production nor Staging, including an undefined enum
                // value, falls back to the production URL and token.
                default: // to cover non-explicitly specified keystone environments we deafult to production.
                    this.baseUrl = BASE_URL_PRODUCTION;
                    this.token = TOKEN_PRODUCTION;
                    break;
            }
            // An optional KeystoneBaseUrl app setting overrides only the URL. The token stays the
            // one picked for the environment, so a staging URL set here still sends the production
            // token unless the environment is Staging. When the key is absent, AppSettings returns
            // null and the environment's URL is kept.
            this.baseUrl = System.Configuration.ConfigurationManager.AppSettings["KeystoneBaseUrl"] ?? this.baseUrl;
            this.loggingService.Info("Keystone environment is {0}, base URL: {1}", keystoneEnvironment, baseUrl);
        }

        public KeystoneModel Register(string machine_id, string product_code, string version, string product_language)
        {
            this.loggingService.Debug("Entring Register in KeystoneWebApiRepository");

            KeystoneModel keystone_model = null;

            RegisterRequest request = new RegisterRequest { machine_id = machine_id, product_code = product_code, product_version = version };

            using (HttpClientWrapper<RegisterRequest, KeystoneModel> client_wrapper = new HttpClientWrapper<RegisterRequest, KeystoneModel>(this.baseUrl, MEDIA_TYPE, this.token, this.webProxy))
            {
                try
                {
                    this.loggingService.Debug("Posting data to keystone: {0}", request.ToString());
                    keystone_model = client_wrapper.PostData(request, PATH_INSTALLATIONS_REGISTER);
                }
                catch (Exception ex)
                {
                    // The failure is logged together with the request, then rethrown with "throw;"
                    // so the original exception and stack trace reach the caller.
                    this.loggingService.Error(ex, "Error communicating to Keystone: {0} with register data: {1}", ex, request.ToString());
                    throw;
                }

                // The 404 check runs before the success check, so an unknown product code surfaces
                // as ProductCodeNotFoundException carrying Keystone's message.
                if (keystone_model.HttpStatus == HttpStatusCode.NotFound)
                {
                    this.loggingService.Error("Not found status in Keystone : {0}", keystone_model.HttpStatus);
                    throw new ProductCodeNotFoundException(keystone_model.Message, keystone_model);
                }

                // we consider a 201 status being returned by Keystone as the same as a 200, ie the product is
                // correctly identified as having been registered in Keystone, whether it's been registered now 
                // or is already had been registered 
                if (keystone_model.HttpStatus == HttpStatusCode.OK || keystone_model.HttpStatus == HttpStatusCode.Created)
                {
                    this.loggingService.Info("Status is OK : {0}", keystone_model.HttpStatus);
                    return keystone_model;
                }

                throw new UnknownResponseException(keystone_model.HttpStatus.ToString());   // non-documented result returned from Keystone
            }
        }

        public KeystoneModel Redeem(string installation_token, string license_key)
        {
            KeystoneModel keystone_model = null;

            RedeemRequest request = new RedeemRequest { installation_token = installation_token, license_key = license_key };

            using (HttpClientWrapper<RedeemRequest, KeystoneModel> client_wrapper = new HttpClientWrapper<RedeemRequest, KeystoneModel>(this.baseUrl, MEDIA_TYPE, this.token, this.webProxy))
            {
                try
                {
                    keystone_model = client_wrapper.PostData(request, PATH_INSTALLATIONS_REDEEM);
                }
                catch (Exception ex)
                {
                    this.loggingService.Error(ex, "Error have occurred communicatting to keystone with data: {0}, error: {1}", request, ex);
                    throw;
                }

                // PostData may return no model without throwing. That case is turned into a plain
                // Exception, so the status checks below never read a null model.
                if (keystone_model == null)
                {
                    string error_message = string.Format("Error obtaining data from Keystone during redeem for install token: {0}, key: {1}", installation_token, license_key);
                    this.loggingService.Error(error_message);
                    throw new Exception(error_message);
                }

                this.loggingService.Info("Got HTTP status {0} ({1}): {2}", keystone_model.HttpStatus, keystone_model.Status, keystone_model.Message);

                if (keystone_model.HttpStatus == HttpStatusCode.NotFound)
                {
                    // this being not found has 3 possible causes, including the license not being recognised at all (not cancelled etc, just not recognised)
                    // we need to do a check further on down to see if the status is installation token not found, and add additional information into the
                    // InstallationTokenNotFoundException so that the web portal can take an appropriate action

                    string error_message = string.Format("License key {0} for installation token {1} appears to be NotFound", license_key, installation_token);
                    this.loggingService.Error(error_message);

                    // Keystone answers 404 for several causes, and only the status text tells them
                    // apart. The comparison ignores case. Only installation_token_not_found maps
                    // to InstallationTokenNotFoundException, and every other 404 is treated as an
                    // unknown license key.
                    if (string.Equals(KEYSTONE_STATUS_INSTALLATION_TOKEN_NOT_FOUND, keystone_model.Status, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InstallationTokenNotFoundException(error_message, keystone_model);
                    }
                    else
                    {
                        throw new LicenseKeyNotFoundException(error_message, keystone_model);
                    }
                }

                // added a new Forbidden status in Keystone, returned license_invalid for a blacklisted key

                if (keystone_model.HttpStatus == HttpStatusCode.Forbidden)
                {
                    string error_message = string.Format("Keystone returned an error on redeem based on the installation token: {0} and key: {1}, http status: {2}, Keystone Status: {3}.", installation_token, license_key, keystone_model.HttpStatus, keystone_model.Status);
                    this.loggingService.Error(error_message);
                    // A 403 on redeem carries Keystone's status text, for example license_invalid,
                    // so callers can see why the key was refused.
                    throw new LicenseInvalidException(error_message, keystone_model.Status);
                }

                if (keystone_model.HttpStatus == HttpStatusCode.OK || keystone_model.HttpStatus == HttpStatusCode.Created)
                {
                    return keystone_model;
                }

                throw new UnknownResponseException(keystone_model.HttpStatus.ToString());   // non-documented result returned from Keystone
            }
        }

        public KeystoneModel Unredeem(string installationToken)
        {
            KeystoneModel keystone_model = null;

            UnredeemRequest request = new UnredeemRequest { installation_token = installationToken };

            using (HttpClientWrapper<UnredeemRequest, KeystoneModel> client_wrapper = new HttpClientWrapper<UnredeemRequest, KeystoneModel>(this.baseUrl, MEDIA_TYPE, this.token, this.webProxy))
            {
                // There is no try/catch here, so transport errors from PostData propagate without
                // being logged by this method.
                keystone_model = client_wrapper.PostData(request, PATH_INSTALLATIONS_UNREDEEM);

                if (keystone_model == null)
                {
                    this.loggingService.Error("Error obtaining data from Keystone during Unrdeem() for install token: {0}", installationToken);
                    throw new Exception(string.Format("Error obtaining data from Keystone during Unredem() for install token: {0}", installationToken));
                }

                if (keystone_model.HttpStatus == HttpStatusCode.NotFound)
                {
                    // For unredeem, any 404 is read as an unknown installation token, and no
                    // status text is inspected.
                    throw new InstallationTokenNotFoundException(keystone_model.Message, keystone_model);
                }

                if (keystone_model.HttpStatus == HttpStatusCode.OK || keystone_model.HttpStatus == HttpStatusCode.Created)
                {
                    return keystone_model;
                }

                throw new UnknownResponseException(keystone_model.HttpStatus.ToString());   // non-documented result returned from Keystone
            }
        }

        public KeystoneModel Check(string installation_token, int? seatsUsed)
        {
            CheckRequest request = new CheckRequest
            {
                installation_token = installation_token,
                seats_used = seatsUsed ?? 0,
                product_version   = _productVersion.ToString() 
            };


            KeystoneModel keystone_model = null;

            using (HttpClientWrapper<CheckRequest, KeystoneModel> client_wrapper = new HttpClientWrapper<CheckRequest, KeystoneModel>(this.baseUrl, MEDIA_TYPE, this.token, this.webProxy))
            {
                keystone_model = client_wrapper.PostData(request, PATH_INSTALLATIONS_CHECK);

                if (keystone_model == null)
                {
                    this.loggingService.Error("Error obtaining data from Keystone during check() for install token: {0}", installation_token);
                    throw new Exception(string.Format("Error obtaining data from Keystone during check() for install token: {0}", installation_token));
                }

                if (keystone_model.HttpStatus == HttpStatusCode.NotFound)
                {
                    // A 404 on check means Keystone no longer knows this installation token, so
                    // callers are expected to register the product again and get a new one.
                    throw new ProductNotRegisteredException(string.Format("Installation token {0} was not found in Keystone, register the product", installation_token), string.Empty);
                }

                if (keystone_model.HttpStatus == HttpStatusCode.OK || keystone_model.HttpStatus == HttpStatusCode.Created)
                {
                    return keystone_model;
                }

                // Keystone responds with a 403 if the license has been cancelled, so we need to throw an exception to respond to that

                if (keystone_model.HttpStatus == HttpStatusCode.Forbidden)
                {
                    string error_message = string.Format("Keystone returned an error on Check() based on the installation token: {0}, http status {1} and Keystone Status: {2}: ", installation_token, keystone_model.HttpStatus, keystone_model.Status);

                    this.loggingService.Error("Keystone returned an error on Check() based on the installation token: {0} : {1}, http status {2}: ", installation_token, keystone_model.HttpStatus, keystone_model.Status);
                    // Unlike Redeem, the second argument here is the HTTP status name
                    // ("Forbidden"), not Keystone's status text, so callers cannot tell the reason
                    // for the 403 from it.
                    throw new LicenseInvalidException(error_message, keystone_model.HttpStatus.ToString());
                }

                throw new UnknownResponseException(keystone_model.HttpStatus.ToString());   // non-documented result returned from Keystone
            }
        }
        /// <summary>
        /// Static field, so the assembly version is read once when the type initializes, before any
        /// Check call uses it.
        /// </summary>
        private static readonly Version _productVersion = Assembly.GetAssembly(typeof(Utility)).GetName().Version;

    }
}
