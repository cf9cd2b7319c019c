/*
 * Counts seats by resolving the product code to a license type through ProductSettings, then
 * asking a new BusinessFacade, created with "System", for the client count of that type.
 */
using System;
using SC.Common;

namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// Seats used by a product: the managed clients that have it installed.
    /// </summary>
    public class ProductClientSeatCounter : IProductSeatCounter
    {
        public int GetProductSeatCount(string productCode)
        {
            BusinessFacade facade = new BusinessFacade("System");
            switch (ProductSettings.GetLicenseTypeEnum(productCode))
            {
                case SCHelper.LicenseTypeEnum.MBAM:
                    return facade.GetMBAMClientCount();
                case SCHelper.LicenseTypeEnum.MBAE:
                    return facade.GetMBAEClientCount();
                case SCHelper.LicenseTypeEnum.MBRW:
                    return facade.GetMBRWClientCount();
                default:
                    // Reached only when the resolved type is none of the three cases; the
                    // exception names the offending code.
                    throw new ArgumentException(string.Format("Unknown product code: {0}", productCode), "productCode");
            }
        }
    }
}
