using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Checks the Authenticode signature of the client's files.
    /// </summary>
    public static class SecurityUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SecurityUtils));

        /// <summary>
        /// True when <paramref name="file"/> carries an Authenticode signature whose signer certificate chains
        /// to a trusted root and whose public key hashes (SHA-512, base64) to <paramref name="signerHash"/>.
        /// An unsigned file, or one signed by anybody else, is refused.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string signerHash)
        {
            try
            {
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName)))
                using (var chain = new X509Chain())
                using (SHA512 sha = SHA512.Create())
                {
                    if (!chain.Build(signer))
                    {
                        LOG.Warn($"The signer of {file.Name} is not trusted");
                        return false;
                    }
                    return Convert.ToBase64String(sha.ComputeHash(signer.GetPublicKey())) == signerHash;
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"{file.FullName} has no valid signature :: {ex.Message}");
                return false;
            }
        }
    }
}
