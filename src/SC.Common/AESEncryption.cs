/*
 * Encrypts and decrypts strings with AES under one key fixed for the process, and carries the
 * result as Base64 text. Encrypt writes a fresh random IV followed by the ciphertext. Decrypt
 * expects that same layout and reads the IV back from its front.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SC.Common
{
    public class AESEncryption
    {
        /// <summary>
        /// SHA-256 yields 32 bytes, so the key is AES-256; every instance and every call shares it.
        /// </summary>
        private static readonly byte[] productKey = SHA256.HashData(Encoding.UTF8.GetBytes("SC.Server product key 7f3a9c21-5e8b-4d06-a1c4-2b9e6f0d8a53"));

        public string Encrypt(string plainText)
        {
            // Null and empty strings pass through unchanged in both directions, so an empty value
            // round-trips as empty.
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = productKey;
                // A new IV on each call makes two encryptions of the same text differ.
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }

            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = productKey;
                // BlockSize is 128 bits, so the first 16 bytes are taken as the IV and the rest is
                // ciphertext.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
