/*
 * Checks the integrity of loaded licensing records and clears the licensing state of products and
 * keys. OnObjectLoaded throws DataIntegrityException when a HashableEntity fails IsHashValid.
 * ResetEntitlement and ResetLicenseData each run one UPDATE that nulls fields and writes the hash
 * the caller supplies for the cleared state.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SC.Server.Business.Licensing;
using SC.Server.DataAccess.Enums;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class DataAccessHelper
    {
        static partial void OnObjectLoaded(object entity)
        {
            HashableEntity hashable = entity as HashableEntity;
            // A null entity or one that is not a HashableEntity passes through; only a failed
            // IsHashValid check raises.
            if (hashable != null && !hashable.IsHashValid())
            {
                throw new DataIntegrityException(hashable);
            }
        }

        public static void ResetEntitlement(string productCode, string hash)
        {
            using (ScDataContext ctx = NewContext())
            {
                // ExecuteUpdate sends a single UPDATE for every row with this product code,
                // outside the change tracker, so entities already loaded elsewhere keep their old
                // values; no matching row is not an error. Hash is set in the same statement, so
                // no row keeps nulled fields under its old hash.
                ctx.Set<ProductLicenseInfo>().Where(p => p.ProductCode == productCode).ExecuteUpdate(s => s
                    .SetProperty(p => p.MachineID, (string)null)
                    .SetProperty(p => p.VolumeLimit, (int?)null)
                    .SetProperty(p => p.IsActive, (bool?)null)
                    .SetProperty(p => p.IsAbused, (bool?)null)
                    .SetProperty(p => p.VolumeStatus, (VolumeStatusEnum?)null)
                    .SetProperty(p => p.TermStatus, (TermTypeEnum?)null)
                    .SetProperty(p => p.RegisteredOnUtc, (DateTime?)null)
                    .SetProperty(p => p.GraceMult, (double?)null)
                    .SetProperty(p => p.GraceTermDays, (int?)null)
                    .SetProperty(p => p.EntitlementStatus, (EntitlementStatus?)null)
                    .SetProperty(p => p.IsEnabled, (bool?)null)
                    .SetProperty(p => p.VolumeUsed, (int?)null)
                    .SetProperty(p => p.TermExpiresUtc, (DateTime?)null)
                    .SetProperty(p => p.Hash, hash));
            }
        }

        public static void ResetLicenseData(int licenseInfoId, string hash)
        {
            using (ScDataContext ctx = NewContext())
            {
                // Only KeyStatus is cleared; the key value and the other columns stay, and the new
                // hash is written in the same statement.
                ctx.Set<LicenseInfo>().Where(l => l.Id == licenseInfoId).ExecuteUpdate(s => s
                    .SetProperty(l => l.KeyStatus, (KeyStatusEnum?)null)
                    .SetProperty(l => l.Hash, hash));
            }
        }
    }
}
