/*
 * Licensing failures. ProductException subclasses carry either a product code or the KeystoneModel
 * response that caused them, while KeystoneException sorts its message into a
 * KeystoneExceptionReasonEnum value. UnknownResponseException stands apart and derives straight
 * from Exception.
 */
namespace SC.Server.Business.Licensing
{
    using System;
    using Newtonsoft.Json;

    public abstract class ProductException : Exception
    {
        /// <summary>
        /// Each constructor sets only one of ProductCode and Payload, and the other stays null, so
        /// handlers must check which one applies.
        /// </summary>
        protected ProductException(string message, string productCode) : base(message)
        {
            ProductCode = productCode;
        }

        protected ProductException(string message, KeystoneModel model) : base(message)
        {
            Payload = model;
        }

        public virtual string ProductCode { get; set; }
        public virtual KeystoneModel Payload { get; set; }
    }

    public class ProductCodeNotFoundException : ProductException
    {
        public ProductCodeNotFoundException(string message, string productCode) : base(message, productCode){}

        public ProductCodeNotFoundException(string message, KeystoneModel model) : base(message, model){}
    }

    public class UnknownResponseException : Exception
    {
        public UnknownResponseException(string message) : base(message){}
    }

    public class ProductNotRegisteredException : ProductException
    {
        public ProductNotRegisteredException(string message, string productCode) : base(message, productCode){}
    }

    public class KeystoneException : Exception
    {
        /// <summary>
        /// Readonly, so the constructor's classification stays fixed for the exception's lifetime.
        /// </summary>
        public readonly KeystoneExceptionReasonEnum ExReasonEnum;

        /// <summary>
        /// Protected, so only subclasses such as LicenseInvalidException create it. The message is
        /// upper-cased invariantly and searched for keywords in a fixed order, and the first match
        /// wins. "Key was refunded after it expired" contains REFUNDED, which is tested before
        /// EXPIRED, so it gives Refunded. Null, empty or unmatched messages yield Unknown.
        /// </summary>
        protected KeystoneException(string message, string reason) : base(message)
        {
            ExReasonEnum = KeystoneExceptionReasonEnum.Unknown;

            if (string.IsNullOrEmpty(message))
            {
                ExReasonEnum = KeystoneExceptionReasonEnum.Unknown;
                return;
            }
            if (message.ToUpperInvariant().Contains("BLACKLISTED"))
            {
                ExReasonEnum = KeystoneExceptionReasonEnum.Blacklisted;
                return;
            }

            if (message.ToUpperInvariant().Contains("REFUNDED"))
            {
                ExReasonEnum = KeystoneExceptionReasonEnum.Refunded;
                return;
            }

            if (message.ToUpperInvariant().Contains("EXPIRED"))
            {
                ExReasonEnum = KeystoneExceptionReasonEnum.Expired;
                return;
            }

            if (message.ToUpperInvariant().Contains("VOLUMEMAXEDOUT"))
            {
                ExReasonEnum = KeystoneExceptionReasonEnum.VolumeMaxedOut;
                return;
            }

            ExReasonEnum = KeystoneExceptionReasonEnum.Unknown;
        }
    }

    /// <summary>
    /// Unknown is the last member, so the enum's zero default is Blacklisted; the constructor
    /// assigns Unknown explicitly instead of relying on the default.
    /// </summary>
    public enum KeystoneExceptionReasonEnum
    {
        Blacklisted,
        Refunded,
        Expired,
        VolumeMaxedOut,
        Unknown,
    };

    public class LicenseInvalidException : KeystoneException
    {
        public LicenseInvalidException(string message, string reason) : base(message, reason)
        {
        }
    }

    public class LicenseKeyNotFoundException : ProductException
    {
        public LicenseKeyNotFoundException(string message, KeystoneModel model) : base(message, model){}
    }

    public class InstallationTokenNotFoundException : ProductException
    {
        public InstallationTokenNotFoundException(string message, KeystoneModel km) : base(message, km){}
    }
}
