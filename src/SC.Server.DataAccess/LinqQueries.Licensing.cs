/*
 * Looks up product entitlements and license keys by product code, installation token, key id or
 * key value. The lookup by key id and the lookup of products by key id use Include, so a key comes
 * with its products, or each product with its key, in one query; the others return the bare rows.
 * Each delegate returns a query that runs when the caller enumerates it.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class LinqQueries
    {
        public static readonly Func<ScDataContext, string, IQueryable<ProductLicenseInfo>> CompiledQuery_GetProductInfoByProductCode =
            (ctx, productCode) => ctx.Set<ProductLicenseInfo>().Where(p => p.ProductCode == productCode);

        public static readonly Func<ScDataContext, string, IQueryable<ProductLicenseInfo>> CompiledQuery_GetProductInfoByInstallationToken =
            (ctx, token) => ctx.Set<ProductLicenseInfo>().Where(p => p.InstallationToken == token);

        // The products sharing the key are loaded with it (LicenseManager.IsKeyShareAcrossMultipleProductEntitlements).
        public static readonly Func<ScDataContext, int, IQueryable<LicenseInfo>> CompiledQuery_GetLicenseInfoByID =
            (ctx, id) => ctx.Set<LicenseInfo>().Include(l => l.ProductLicenseInfos).Where(l => l.Id == id);

        /// <summary>
        /// Exact match on the key value, without Include, so this query loads no related products.
        /// </summary>
        public static readonly Func<ScDataContext, string, IQueryable<LicenseInfo>> CompiledQuery_GetLicenseInfoByLicenseKeyValue =
            (ctx, licenseKey) => ctx.Set<LicenseInfo>().Where(l => l.LicenseKeyValue == licenseKey);

        // With their LicenseInfo, so that a reset of the products also resets the key's status.
        public static readonly Func<ScDataContext, int, IQueryable<ProductLicenseInfo>> CompiledQuery_GetProductLicenseInfoByLicenseID =
            (ctx, licenseInfoId) => ctx.Set<ProductLicenseInfo>().Include(p => p.LicenseInfo).Where(p => p.LicenseInfoID == licenseInfoId);
    }
}
