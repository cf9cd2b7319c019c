/*
 * Json.NET converters that map the licensing service's lowercase strings to and from
 * SC.Server.DataAccess enums. Reading lowers the token text or compares it case-insensitively. The
 * CustomerType, AutoRenew, VolumeStatus and TermType readers throw ApplicationException on
 * unmatched text, while the KeyStatus and EntitlementStatus readers return null instead. Writing
 * emits the lowercase string for known members and writes nothing for any other value.
 */
using System;
using Newtonsoft.Json;
using SC.Server.DataAccess.Enums;


namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// Attached to Product.CustomerType, where it reads the customer_type field.
    /// </summary>
    public class CustomerTypeEnumStatusSerializer : JsonConverter
    {
        /// <summary>
        /// Accepts only string. Json.NET does not call CanConvert for a converter attached through
        /// JsonConverterAttribute, as on Product.CustomerType, so this test matters only when the
        /// converter is registered in a serializer's converter list.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// A JSON null leaves reader.Value null and raises ArgumentNullException. The text is
        /// lower-cased invariantly and compared with CompareTo, so "Consumer" and "CONSUMER" both
        /// give CustomerTypeEnum.Consumer; anything else throws, with the supplied value in the
        /// message. The returned nullable always holds a value here, so it boxes as the plain enum.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                throw new ArgumentNullException("reader.value");

            // ToString covers any scalar the reader holds, so a number token such as 1 is compared
            // as the text "1" and then rejected.
            var retStatus = reader.Value.ToString();
            var custTypeEnum = (CustomerTypeEnum?)null;
            
            if (retStatus.ToLowerInvariant().CompareTo("business") == 0)
            {
                custTypeEnum = CustomerTypeEnum.Business;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("consumer") == 0)
            {
                custTypeEnum = CustomerTypeEnum.Consumer;
            }
            else
            {
                throw new System.ApplicationException("Keystone did not respond with a known response  for TermType, check mappings, supplied value: " + retStatus);
            }
            return custTypeEnum;
        }

        /// <summary>
        /// Only Consumer and Business have a case; any other member leaves the writer untouched.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((CustomerTypeEnum)value)
            {
                case CustomerTypeEnum.Consumer:
                    writer.WriteValue("consumer");
                    break;
                case CustomerTypeEnum.Business:
                    writer.WriteValue("business");
                    break;
            }
        }
    }

    /// <summary>
    /// Adding an AutoRenewStatusEnum member needs a branch in both methods; otherwise its string
    /// throws on read and the member writes nothing.
    /// </summary>
    public class AutoRenewEnumStatusSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// Same pattern as the customer type reader, over four words: "no", "yes", "failed" and
        /// "cancelled" in any case map to their AutoRenewStatusEnum members. A null token throws
        /// ArgumentNullException, and other text throws ApplicationException.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                throw new ArgumentNullException("reader.value");

            var retStatus = reader.Value.ToString();
            var autoReEnum = (AutoRenewStatusEnum?)null;

            if (retStatus.ToLowerInvariant().CompareTo("no") == 0)
            {
                autoReEnum = AutoRenewStatusEnum.No;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("yes") == 0)
            {
                autoReEnum = AutoRenewStatusEnum.Yes;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("failed") == 0)
            {
                autoReEnum = AutoRenewStatusEnum.Failed;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("cancelled") == 0)
            {
                autoReEnum = AutoRenewStatusEnum.Cancelled;
            }
            else
            {
                throw new System.ApplicationException("Keystone did not respond with a known response  for TermType, check mappings. Supplied value: " + retStatus);
            }
            return autoReEnum;
        }

        /// <summary>
        /// Inverse of ReadJson, so each AutoRenewStatusEnum member named in the reader round-trips
        /// to the same string.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((AutoRenewStatusEnum)value)
            {
                case AutoRenewStatusEnum.No:
                    writer.WriteValue("no");
                    break;
                case AutoRenewStatusEnum.Yes:
                    writer.WriteValue("yes");
                    break;
                case AutoRenewStatusEnum.Failed:
                    writer.WriteValue("failed");
                    break;
                case AutoRenewStatusEnum.Cancelled:
                    writer.WriteValue("cancelled");
                    break;
            }
        }
    }


    public class KeyStatusEnumSerializer : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            KeyStatusEnum? retEnum = null;

            // No null guard here: a JSON null makes reader.Value null, and ToString then throws
            // NullReferenceException.
            string value = reader.Value.ToString();

            // Matching is case-insensitive under the invariant culture. The checks are separate
            // ifs, but the three strings differ, so at most one assigns; unmatched text such as
            // "revoked" returns null instead of throwing.
            if (value.Equals("provisioned", StringComparison.InvariantCultureIgnoreCase))
                retEnum = KeyStatusEnum.Provisioned;

            if (value.Equals("active", StringComparison.InvariantCultureIgnoreCase))
                retEnum = KeyStatusEnum.Active;
            
            if (value.Equals("blacklisted", StringComparison.InvariantCultureIgnoreCase))
                retEnum = KeyStatusEnum.Blacklisted;
            
            return retEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((KeyStatusEnum)value)
            {
                case KeyStatusEnum.Provisioned:
                    writer.WriteValue("provisioned");
                    break;
                case KeyStatusEnum.Active:
                    writer.WriteValue("active");
                    break;
                case KeyStatusEnum.Blacklisted:
                    writer.WriteValue("blacklisted");
                    break;
            }
        }
    }

    public class EntitlementStatusSerializer : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// A null token throws ArgumentNullException. Otherwise "provisioned", "active", "grace" or
        /// "expired", in any case, picks the matching EntitlementStatus member, and any other text
        /// returns null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                throw new System.ArgumentNullException("reader.value");

            string reqValue = reader.Value.ToString();
            EntitlementStatus? retEnum = null;

            if (reqValue.Equals("provisioned", StringComparison.InvariantCultureIgnoreCase))
                retEnum = EntitlementStatus.Provisioned;

            if (reqValue.Equals("active", StringComparison.InvariantCultureIgnoreCase))
                retEnum = EntitlementStatus.Active;

            if (reqValue.Equals("grace", StringComparison.InvariantCultureIgnoreCase))
                retEnum = EntitlementStatus.Grace;

            if (reqValue.Equals("expired", StringComparison.InvariantCultureIgnoreCase))
                retEnum = EntitlementStatus.Expired;

            return retEnum;
        }

        /// <summary>
        /// Writes the same four strings the reader accepts, so these members round-trip unchanged.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((EntitlementStatus)value)
            {
                case EntitlementStatus.Provisioned:
                    writer.WriteValue("provisioned");
                    break;
                case EntitlementStatus.Active:
                    writer.WriteValue("active");
                    break;
                case EntitlementStatus.Grace:
                    writer.WriteValue("grace");
                    break;
                case EntitlementStatus.Expired:
                    writer.WriteValue("expired");
                    break;
            }
        }
    }

    public class VolumeStatusEnumSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// Four service strings collapse to three members: "not_enforced" gives UnUsed, both
        /// "legal_usage" and "grace_usage" give InUse, and "maxed_usage" gives MaxedOut. InGrace is
        /// never produced here. A null token throws ArgumentNullException, and unmatched text
        /// throws ApplicationException.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                throw new ArgumentNullException("reader.value");
            
            var retStatus = reader.Value.ToString();
            var volumeStatusEnum = (VolumeStatusEnum?)null;

            if (retStatus.ToLowerInvariant().CompareTo("not_enforced") == 0)
            {
                volumeStatusEnum = VolumeStatusEnum.UnUsed;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("legal_usage") == 0)
            {
                volumeStatusEnum = VolumeStatusEnum.InUse;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("grace_usage") == 0)
            {
                volumeStatusEnum = VolumeStatusEnum.InUse;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("maxed_usage") == 0)
            {
                volumeStatusEnum = VolumeStatusEnum.MaxedOut;
            }
            else
            {
                throw new System.ApplicationException("Keystone did not respond with a known response  for TermType, check mappings. Supplied value: " + retStatus);
            }
            return volumeStatusEnum;
        }

        /// <summary>
        /// InGrace writes "grace_usage", which ReadJson reads back as InUse, so InGrace does not
        /// survive a write-then-read cycle; the other three members round-trip.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((VolumeStatusEnum)value)
            {
                case VolumeStatusEnum.InGrace:
                    writer.WriteValue("grace_usage");
                    break;
                case VolumeStatusEnum.InUse:
                    writer.WriteValue("legal_usage");
                    break;
                case VolumeStatusEnum.UnUsed:
                    writer.WriteValue("not_enforced");
                    break;
                case VolumeStatusEnum.MaxedOut:
                    writer.WriteValue("maxed_usage");
                    break;
            }
        }
    }

    /// <summary>
    /// The supported term types are exactly the four strings below. Extending TermTypeEnum needs
    /// matching branches in both ReadJson and WriteJson, or a new member's string fails on read and
    /// the member writes nothing.
    /// </summary>
    public class TermTypeEnumSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        /// <summary>
        /// "subscription", "perpetual", "usage" and "evaluation", lower-cased invariantly, map to
        /// the matching TermTypeEnum members. A null token throws ArgumentNullException, and any
        /// other text throws ApplicationException naming the value.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                throw new ArgumentNullException("reader.value");
            
            var retStatus = reader.Value.ToString();
            var term = (TermTypeEnum?)null;

            if (retStatus.ToLowerInvariant().CompareTo("subscription") == 0)
            {
                term = TermTypeEnum.Subscription;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("perpetual") == 0)
            {
                term = TermTypeEnum.Perpetual;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("usage") == 0)
            {
                term = TermTypeEnum.Usage;
            }
            else if (retStatus.ToLowerInvariant().CompareTo("evaluation") == 0)
            {
                term = TermTypeEnum.Evaluation;
            }
            else
            {
                throw new ApplicationException("Keystone did not respond with a known response  for TermType, check mappings. Supplied value: " + retStatus);
            }
            return term;
        }

        /// <summary>
        /// Mirrors the reader exactly, so each of the four members round-trips; other values write
        /// nothing.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch ((TermTypeEnum)value)
            {
                case TermTypeEnum.Subscription:
                    writer.WriteValue("subscription");
                    break;
                case TermTypeEnum.Perpetual:
                    writer.WriteValue("perpetual");
                    break;
                case TermTypeEnum.Usage:
                    writer.WriteValue("usage");
                    break;
                case TermTypeEnum.Evaluation:
                    writer.WriteValue("evaluation");
                    break;
            }
        }
    }
}
