using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Microsoft.IdentityModel.Tokens;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Reads the signed tokens (JWT) that carry arguments to the service. A token is trusted only when its
    /// signature checks with the configured key and its issuer, audience and lifetime are valid; its "args"
    /// claims are then the arguments.
    /// </summary>
    public static class JwtSecurityTokenParser
    {
        public const string ARGS_CLAIM = "args";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JwtSecurityTokenParser));

        public static readonly Lazy<JwtArgParserInfo> JwtArgParserInfo = new Lazy<JwtArgParserInfo>(() =>
            TaConfigurationFile.Instance.ReadObject<JwtArgParserInfo>("service.jwtArgParser") ?? new JwtArgParserInfo());

        /// <summary>
        /// The arguments of <paramref name="token"/>, or null when the token is not trusted.
        /// </summary>
        public static string[] GetValidatedArguments(string token)
        {
            JwtArgParserInfo info = JwtArgParserInfo.Value;
            if (!info.Enable || string.IsNullOrWhiteSpace(info.SigningKey))
            {
                LOG.Warn("Argument tokens are not taken: the parser is disabled or has no key");
                return null;
            }
            try
            {
                var parameters = new TokenValidationParameters
                {
                    ValidIssuer = info.Issuer,
                    ValidAudience = info.Audience,
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    RequireSignedTokens = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(info.SigningKey)),
                    ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
                };
                new JwtSecurityTokenHandler().ValidateToken(token, parameters, out SecurityToken validated);
                List<string> args = ((JwtSecurityToken)validated).Claims.Where(c => c.Type == ARGS_CLAIM).Select(c => c.Value).ToList();
                return args.ToArray();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Argument token rejected :: {ex.Message}");
                return null;
            }
        }
    }
}
