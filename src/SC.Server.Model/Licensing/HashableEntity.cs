/*
 * Detects edits to a row made outside the code. Subclasses list the values to protect; SetHash
 * stores a digest of them, and IsHashValid recomputes and compares it. SetHash must run after the
 * last change to any listed value, or the row fails the check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SC.Server.Model
{
    /// <summary>
    /// A row that carries a hash of its own columns, so that a change made outside the code is detected when it is read.
    /// </summary>
    public abstract class HashableEntity
    {
        public string Hash { get; set; }

        protected abstract IEnumerable<object> GetHashedValues();

        public void SetHash()
        {
            Hash = ComputeHash();
        }

        public bool IsHashValid()
        {
            // A row whose Hash was never set counts as invalid, not as accepted.
            return Hash != null && Hash == ComputeHash();
        }

        private string ComputeHash()
        {
            // Starts with the runtime type's name, so the same values in two subclasses give
            // different hashes.
            var text = new StringBuilder(GetType().Name);
            foreach (object value in GetHashedValues())
            {
                text.Append('|');
                if (value == null)
                {
                    // A null value adds the NUL character after the pipe, which keeps it distinct
                    // from an empty string, which adds nothing after the pipe.
                    text.Append('\0');
                }
                else if (value is DateTime)
                {
                    text.Append(((DateTime)value).Ticks);
                }
                else if (value is Enum)
                {
                    // Uses the numeric value, so renaming a member keeps hashes valid but
                    // renumbering it does not.
                    text.Append(Convert.ToInt32(value));
                }
                else
                {
                    // Invariant culture keeps numbers the same on any server locale, e.g. a
                    // GraceMult of 1.5 always gives "1.5".
                    text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            // The result is the Base64 form of a 32-byte SHA-256 digest, 44 characters long.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        }
    }
}
