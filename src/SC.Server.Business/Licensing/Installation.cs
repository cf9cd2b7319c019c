/*
 * JSON shapes of an installation record from the licensing service: its token, machine ID, license
 * key, registration time, product and entitlement. The entitlement carries its term, volume and
 * status, and the key carries its own status. JsonProperty maps the service's snake_case names,
 * and enum fields go through the named converters.
 */
using System;
using Newtonsoft.Json;
using SC.Server.DataAccess.Enums;

namespace SC.Server.Business.Licensing
{
    public class Installation
    {
        [JsonProperty("installation_token")]
        public string InstallationToken { get; set; }

        [JsonProperty("machine_id")]
        public string MachineId { get; set; }

        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Nullable, so an absent or null value stays null instead of becoming DateTime.MinValue.
        /// </summary>
        [JsonProperty("registered_at")]
        public DateTime? RegisteredAtUtc { get; set; }

        [JsonProperty("product")]
        public Product Product { get; set; }

        [JsonProperty("entitlement")]
        public Entitlement Entitlement { get; set; }
    }

    public class Entitlement
    {
        [JsonProperty("status")]
        [JsonConverter(typeof(EntitlementStatusSerializer))]
        public EntitlementStatus? Status { get; set; }

        [JsonProperty("term_type")]
        [JsonConverter(typeof(TermTypeEnumSerializer))]
        public TermTypeEnum? TermType { get; set; }

        [JsonProperty("term_ends_on")]
        public DateTime? TermEndsOnUtc { get; set; }

        [JsonProperty("volume_status")]
        [JsonConverter(typeof(VolumeStatusEnumSerializer))]
        public VolumeStatusEnum? VolumeStatus { get; set; }

        [JsonProperty("volume_limit")]
        public int? VolumeLimit { get; set; }

        [JsonProperty("volume_used")]
        public int? VolumeUsed { get; set; }

        /// <summary>
        /// These are plain bools, so a missing field reads as false.
        /// </summary>
        [JsonProperty("abused")]
        public bool IsAbused { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("key")]
        public EntitlementKey Key { get; set; }
    }

    public class EntitlementKey
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Unlike the entitlement's enums, this one is not nullable.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(KeyStatusEnumSerializer))]
        public KeyStatusEnum KeyStatus { get; set; }
    }
}
