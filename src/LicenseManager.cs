/*
 * Creates and checks license keys of 20 significant characters. The last 5 must equal the first 5
 * uppercase hex digits of a SHA-256 hash of the first 15 plus a fixed salt. Hyphens are ignored
 * and letters are compared in upper case.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace KensakuKun
{
    public static class LicenseManager
    {
        // Validates a license key allowing formats like XXXXX-XXXXX-XXXXX-XXXXX (20 chars)
        public static bool ValidateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;

            // Removes every hyphen, so any grouping is accepted; uppercasing matches the uppercase
            // output of Convert.ToHexString.
            string cleanKey = key.Replace("-", "").ToUpperInvariant();
            if (cleanKey.Length != 20) return false;

            string dataPart = cleanKey.Substring(0, 15);
            string providedSignature = cleanKey.Substring(15);

            string calculatedSignature = GenerateSignature(dataPart);
            return providedSignature == calculatedSignature;
        }

        public static string GenerateKey(string dataPart)
        {
            if (string.IsNullOrWhiteSpace(dataPart)) throw new ArgumentException("Data part is required.");
            string cleanData = dataPart.Replace("-", "").ToUpperInvariant();
            if (cleanData.Length != 15) throw new ArgumentException("Data part must be exactly 15 characters long (excluding hyphens).");

            string signature = GenerateSignature(cleanData);
            string fullKey = cleanData + signature;

            // Regroups the key as 5-5-5-5, a form that ValidateKey accepts back.
            string formatted = $"{fullKey.Substring(0, 5)}-{fullKey.Substring(5, 5)}-{fullKey.Substring(10, 5)}-{fullKey.Substring(15, 5)}";
            return formatted;
        }

        private static string GenerateSignature(string data)
        {
            string salt = "LICENSE_SALT_PLACEHOLDER"; // Shared secret
            // GenerateKey and ValidateKey share this salt, so a key issued by one validates in the
            // other only while it stays the same.
            string raw = data + salt;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));

            // Take first 5 characters of hex
            return Convert.ToHexString(hash).Substring(0, 5);
        }
    }
}
