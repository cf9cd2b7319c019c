/*
 * Stores the license state of one product, linked to its LicenseInfo row by LicenseInfoID, and
 * protects its stored columns with the HashableEntity hash. The NotMapped flags are not stored
 * columns and are not in the hashed list, so changing them doesn't affect IsHashValid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using SC.Server.DataAccess.Enums;

namespace SC.Server.Model
{
    public class ProductLicenseInfo : HashableEntity
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string InstallationToken { get; set; }
        public string MachineID { get; set; }
        public double? GraceMult { get; set; }
        public int? GraceTermDays { get; set; }
        public bool? IsActive { get; set; }
        public DateTime? RegisteredOnUtc { get; set; }
        public int? LicenseInfoID { get; set; }
        public LicenseInfo LicenseInfo { get; set; }
        public EntitlementStatus? EntitlementStatus { get; set; }
        public DateTime? TermExpiresUtc { get; set; }
        public TermTypeEnum? TermStatus { get; set; }
        public VolumeStatusEnum? VolumeStatus { get; set; }
        public int? VolumeLimit { get; set; }
        public int? VolumeUsed { get; set; }
        public bool? IsAbused { get; set; }
        public bool? IsEnabled { get; set; }
        public DateTime? LastSuccessfulContact { get; set; }
        public DateTime? LastCheckAttempt { get; set; }
        public DateTime? LastAttempt { get; set; }
        /// <summary>
        /// This flag is hashed like the other columns, so changing it needs a SetHash afterwards.
        /// </summary>
        public bool NeedsAutoCleanupLaunched { get; set; }

        [NotMapped]
        public string LicenseKeyValue
        {
            // Null when the LicenseInfo navigation isn't loaded, even if LicenseInfoID is set.
            get { return LicenseInfo == null ? null : LicenseInfo.LicenseKeyValue; }
        }

        [NotMapped]
        public bool IsRefunded { get; set; }
        [NotMapped]
        public bool IsBlacklisted { get; set; }
        [NotMapped]
        public bool IsLicensed { get; set; }
        [NotMapped]
        public bool IsEval { get; set; }
        [NotMapped]
        public bool IsExpired { get; set; }
        [NotMapped]
        public bool IsGrace { get; set; }
        [NotMapped]
        public bool HasKeyInAnyState { get; set; }
        [NotMapped]
        public bool IsLicenseDataStale { get; set; }

        /// <summary>
        /// The order and membership of this list define the hash: adding, removing or reordering an
        /// entry makes every row hashed before the change fail IsHashValid. The LicenseInfo object
        /// is left out but LicenseInfoID is in, so linking the row to another license also
        /// invalidates the hash.
        /// </summary>
        protected override IEnumerable<object> GetHashedValues()
        {
            return new object[]
            {
                ProductCode, ProductName, InstallationToken, MachineID, GraceMult, GraceTermDays, IsActive, RegisteredOnUtc,
                LicenseInfoID, EntitlementStatus, TermExpiresUtc, TermStatus, VolumeStatus, VolumeLimit, VolumeUsed, IsAbused,
                IsEnabled, LastSuccessfulContact, LastCheckAttempt, LastAttempt, NeedsAutoCleanupLaunched
            };
        }
    }
}
