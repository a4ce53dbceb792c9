// Stand-in for the maker's FusionManagedWrapper catalog-hash call. The real one computes the
// catalog hash of a file; this one computes the SHA-256 of the file's bytes, as 64 uppercase
// hex characters, written into hashOut.
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FusionManagedWrapper
{
    public static class NativeCatalogHashMethods
    {
        public static void CalculateCatalogHash(string filePath, StringBuilder hashOut, int capacity)
        {
            byte[] hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                hash = sha.ComputeHash(stream);
            }

            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                hex.Append(b.ToString("X2"));
            }

            // capacity (65 from the caller) leaves room for the 64 characters and a terminator.
            hashOut.Clear();
            hashOut.Append(hex.ToString());
        }
    }
}
