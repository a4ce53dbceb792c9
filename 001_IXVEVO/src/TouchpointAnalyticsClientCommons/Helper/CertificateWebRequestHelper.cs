using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Certificate pinning of the program's web requests. Under <see cref="ValidationStrategy.InclusionValidation"/>
    /// the server's certificate chain must include one of the pinned certificates (configuration
    /// "certificatePinning.pinset": SHA-256 hashes of the certificates, hex) for the hosts of
    /// "certificatePinning.domains" (all hosts when empty). With no pins configured only the usual
    /// validation applies.
    /// </summary>
    public static class CertificateWebRequestHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CertificateWebRequestHelper));
        private const double DEFAULT_REFRESH_HOURS = 24;

        private static HashSet<string> _pinset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static ValidationStrategy _strategy = ValidationStrategy.Default;
        private static int _pinsetStrategy;
        private static bool _enforce = true;
        private static CancellationToken _token = CancellationToken.None;

        /// <summary>
        /// Takes the pinset for <paramref name="validationStrategy"/> from the configuration; it is read once,
        /// again when <paramref name="reload"/> is set.
        /// </summary>
        public static void ManagePinset(int validationStrategy, bool reload = false)
        {
            _pinsetStrategy = validationStrategy;
            if (_pinset.Count > 0 && !reload)
            {
                return;
            }
            if ((ValidationStrategy)validationStrategy != ValidationStrategy.InclusionValidation)
            {
                _pinset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return;
            }
            var pins = TaConfigurationFile.Instance.ReadHashset<string>("certificatePinning.pinset") ?? new HashSet<string>();
            _pinset = new HashSet<string>(pins, StringComparer.OrdinalIgnoreCase);
            LOG.Info($"Certificate pinset :: {_pinset.Count} pin(s)");
        }

        /// <summary>
        /// Validates the server certificate of every web request by <paramref name="strategy"/>; when
        /// <paramref name="enforce"/> is false a certificate outside the pinset is only logged.
        /// </summary>
        public static void EnableValidationRequests(ValidationStrategy strategy, bool enforce = true)
        {
            _strategy = strategy;
            _enforce = enforce;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            LOG.Info($"Web request validation :: {strategy}, enforced :: {enforce}");
        }

        /// <summary>
        /// Takes the hosts the pinning applies to from the configuration.
        /// </summary>
        public static void ExecuteMetaDataDomainManager()
        {
            var domains = TaConfigurationFile.Instance.ReadHashset<string>("certificatePinning.domains") ?? new HashSet<string>();
            _domains = new HashSet<string>(domains, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The token that ends the updater task.
        /// </summary>
        public static void SetCancellationTokenSource(CancellationTokenSource cancellationTokenSource)
        {
            _token = cancellationTokenSource.Token;
        }

        /// <summary>
        /// Re-reads the pinset and the hosts every "certificatePinning.refreshHours" (24 by default), at most
        /// <paramref name="maxRuns"/> times, until the token set by <see cref="SetCancellationTokenSource"/> is cancelled.
        /// </summary>
        public static Task StartUpdaterTaskOnServiceStart(int maxRuns)
        {
            CancellationToken token = _token;
            return Task.Run(() =>
            {
                for (int run = 0; run < maxRuns && !token.IsCancellationRequested; run++)
                {
                    double hours = TaConfigurationFile.Instance.ReadFloat("certificatePinning.refreshHours") ?? DEFAULT_REFRESH_HOURS;
                    if (token.WaitHandle.WaitOne(TimeSpan.FromHours(hours)))
                    {
                        break;
                    }
                    try
                    {
                        ManagePinset(_pinsetStrategy, true);
                        ExecuteMetaDataDomainManager();
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Unable to update the certificate pinset :: {ex.Message}");
                    }
                }
            }, token);
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None)
            {
                LOG.Warn($"Server certificate refused :: {errors}");
                return false;
            }
            HashSet<string> pinset = _pinset;
            string host = (sender as WebRequest)?.RequestUri.Host;
            if (_strategy != ValidationStrategy.InclusionValidation || pinset.Count == 0
                || (_domains.Count > 0 && host != null && !_domains.Contains(host)))
            {
                return true;
            }
            bool pinned;
            using (SHA256 sha = SHA256.Create())
            {
                pinned = chain.ChainElements.Cast<X509ChainElement>()
                    .Any(element => pinset.Contains(BitConverter.ToString(sha.ComputeHash(element.Certificate.RawData)).Replace("-", "")));
            }
            if (!pinned)
            {
                LOG.Warn($"The certificate chain of {host} includes no pinned certificate");
            }
            return pinned || !_enforce;
        }
    }
}
