using System;
using System.Text;
using System.Security.Cryptography;

namespace ZalsaTix {
    /// <summary>
    /// Computes the MD5 that signs every API call (the sig parameter).
    /// </summary>
    public static class MD5Core {
        /// <summary>
        /// Returns the MD5 of the string's UTF-8 bytes as 32 lowercase hex digits.
        /// </summary>
        public static string GetHashString(string input) {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
