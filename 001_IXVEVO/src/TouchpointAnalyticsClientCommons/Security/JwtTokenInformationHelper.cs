using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// What the client's authentication token (a JWT from the cloud) says about the device's plan.
    /// </summary>
    public class JwtTokenInformationHelper
    {
        public const string ENTITLEMENTS_CLAIM = "entitlements";

        /// <summary>
        /// The "entitlements" claims of the token; empty when there is no token. Throws when the token is not
        /// a JWT.
        /// </summary>
        public IEnumerable<string> GetEntitlements()
        {
            string token = AuthTokenHelper.GetAuthToken();
            if (string.IsNullOrWhiteSpace(token)) return Enumerable.Empty<string>();
            return new JwtSecurityTokenHandler().ReadJwtToken(token).Claims
                .Where(c => string.Equals(c.Type, ENTITLEMENTS_CLAIM, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Value).ToList();
        }
    }
}
