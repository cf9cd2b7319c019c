using System;
using System.Collections.Generic;
using SC.Server.DataAccess.Enums;

namespace SC.Server.Model
{
    public class LicenseInfo : HashableEntity
    {
        public LicenseInfo()
        {
        }

        public LicenseInfo(string licenseKey)
        {
            LicenseKeyValue = licenseKey;
        }

        public int Id { get; set; }
        public string LicenseKeyValue { get; set; }
        public KeyStatusEnum? KeyStatus { get; set; }
        public DateTime TimeStamp { get; set; }
        public List<ProductLicenseInfo> ProductLicenseInfos { get; set; }

        // Id is left out: the hash is set before the row is first inserted and its identity assigned.
        protected override IEnumerable<object> GetHashedValues()
        {
            return new object[] { LicenseKeyValue, KeyStatus, TimeStamp };
        }
    }
}
