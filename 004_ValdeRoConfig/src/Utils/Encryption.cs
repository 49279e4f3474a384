/*
 * Decrypts base64 TripleDES text and turns UTF-8 strings into hex SHA digests.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

namespace ValdeRo.Config.Utils
{
    public static class Encryption
    {
        /// <summary>
        /// Builds a TripleDES instance in CBC mode with PKCS7 padding from a fixed key and IV, so a
        /// given ciphertext always decrypts the same way; the caller disposes it.
        /// </summary>
        private static TripleDES GetProvider()
        {
            var provider = TripleDES.Create();
            provider.Key = MD5.HashData(Encoding.UTF8.GetBytes(""));
            provider.IV = BitConverter.GetBytes(-2342334238429342342L);
            provider.Mode = CipherMode.CBC;
            provider.Padding = PaddingMode.PKCS7;

            return provider;
        }

        public static string Decrypt(string toDecrypt)
        {
            // Any failure, such as invalid base64 or bad padding, returns an empty string, which
            // callers cannot tell apart from empty plaintext.
            try
            {
                using (var provider = GetProvider())
                {
                    var crypto = provider.CreateDecryptor();
                    var data = Convert.FromBase64String(toDecrypt);

                    var result = crypto.TransformFinalBlock(data, 0, data.Length);

                    return Encoding.UTF8.GetString(result);
                }
            }
            catch
            {
                return "";
            }
            
        }

        public static string GetHashedString(string toHash)
        {
            if (string.IsNullOrEmpty(toHash))
            {
                return string.Empty;
            }
            // SHA-512 gives 64 bytes, so the result is 128 lowercase hex characters.
            return ByteArrayToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(toHash)));
        }

        public static string GetHashedStringShort(string toHash)
        {
            if (string.IsNullOrEmpty(toHash))
            {
                return string.Empty;
            }
            // Only the first 16 of the 32 SHA-256 bytes are kept, giving 32 hex characters.
            var sha256 = SHA256.HashData(Encoding.UTF8.GetBytes(toHash));
            return ByteArrayToHexString(sha256.Take(sha256.Length / 2));
        }

        public static string ByteArrayToHexString(IEnumerable<byte> bytes)
        {
            // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff", and no
            // bytes give an empty string.
            return bytes.Aggregate("", (current, b) => $"{current}{b:x2}");
        }
    }
}
