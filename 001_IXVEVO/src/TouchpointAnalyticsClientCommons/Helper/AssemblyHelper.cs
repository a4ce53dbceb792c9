using System.IO;
using System.Reflection;
using System.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Loads the client's own assemblies from outside the program folder, only when signed by the maker.
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// The maker's signer, the one the Core checks its own executable against.
        /// </summary>
        private const string MAKER_SIGNER = "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw==";

        /// <summary>
        /// Loads the assembly at <paramref name="path"/>; throws a <see cref="SecurityException"/> when the file
        /// is not signed by the maker.
        /// </summary>
        public static Assembly LoadHPSignedFrom(string path)
        {
            if (!SecurityUtils.VerifyFileSignature(new FileInfo(path), MAKER_SIGNER))
            {
                throw new SecurityException($"{path} is not signed by the maker, not loading it");
            }
            return Assembly.LoadFrom(path);
        }
    }
}
