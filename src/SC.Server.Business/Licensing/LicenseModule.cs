#region USing Statements

using System;
using System.Configuration;
using Ninject.Modules;
using SC.Server.Business.WebApiClient;

#endregion

namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// Ninject module that binds the licensing services; the module itself is shared through
    /// Instance, so the same object is loaded wherever it is used.
    /// </summary>
    public sealed class LicenseModule : NinjectModule
    {
        // This is only taking Keystone Enviorment propriety, so there is no need to pass entire Configuration Section.
        // only this property is extracted directly from the config section
        private const String KeystoneConfigSection = "KeystoneConfigSection";

        #region Constructor

        protected LicenseModule()
        {
            // nothing to do right now
        }

        #endregion

        #region Singleton Instance

        /// <summary>
        /// Lazy with default thread safety builds the module once, on first read of Instance, even
        /// when several threads read it together.
        /// </summary>
        private static readonly Lazy<LicenseModule> lazyLicenseModule =
            new Lazy<LicenseModule>(() => new LicenseModule());


        public static LicenseModule Instance
        {
            get { return lazyLicenseModule.Value; }
        }
        #endregion

        #region NinjectModule Methods

        public override void Load()
        {
            int keystoneEnvironment;
          
            // The keystone environment propriety can be changed from App.config file
            // undr 'KeystoneEnvironment' key
            if (!int.TryParse(ConfigurationManager.AppSettings["KeystoneEnvironment"], out keystoneEnvironment))
            {
                // A missing or non-numeric KeystoneEnvironment setting gives 0. The cast below
                // accepts any integer, including one that matches no KeystoneEnvironment member.
                keystoneEnvironment = 0;
            }

            Bind<KeystoneEnvironment>().ToConstant(((Licensing.KeystoneEnvironment)keystoneEnvironment)).Named("KeystoneEnvironment");

            // Each service is a singleton bound under a name, so a named lookup must use these
            // exact strings.
            Bind<IKeystoneRepository>().To<KeystoneWebApiRepository>().InSingletonScope().Named("KeystoneWebApi");
            Bind<IDbLicenseRepository>().To<LocalLicenseRepository>().InSingletonScope().Named("LocalLicenseRepository");

            Bind<IMachineIDGetter>().To<UniqueMachineIDGetter>().InSingletonScope().Named("UniqueMachineIDGetter");
            Bind<IWebProxyFactory>().To<WebProxyFactory>().InSingletonScope().Named("WebProxyFactory");

            Bind<IProductSeatCounter>().To<ProductClientSeatCounter>().InSingletonScope().Named("ProductClientSeatCounter");
        }

        #endregion
    }
}
