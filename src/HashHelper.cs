/*
 * Hashes a string with SHA-256 over its UTF-8 bytes and returns the 32-byte digest as Base64,
 * which is always 44 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class HashHelper
    {
        public static string GetHash(string input)
        {
            using (var hashAlgorithm = new SHA256CryptoServiceProvider())
            {
                var byteValue = Encoding.UTF8.GetBytes(input);
                var byteHash = hashAlgorithm.ComputeHash(byteValue);
                return Convert.ToBase64String(byteHash);
            }
        }
    }
}
