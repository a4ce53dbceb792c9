using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Helpers on strings.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// A number that depends only on <paramref name="text"/>: the first four bytes of its SHA-256 digest
        /// (UTF-8), as a non-negative integer. Used as a seed that is the same on every run.
        /// </summary>
        public static int IntFromSHAHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return BitConverter.ToInt32(digest, 0) & int.MaxValue;
            }
        }
    }
}
