/*
 * Wraps a key source, chosen by PartitionKeyEnum, in a manager whose GetPartitionKey calls that
 * source for every key it gives. The physical source reads the serial number, the fingerprint
 * source hashes it with the machine name, and every other enum value gets a new GUID. A source
 * that throws or gives a blank key is replaced by the stream config's PartitionKey, or by a new
 * GUID when that is blank too.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.KinesisCloudConfig;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey
{
    /// <summary>
    /// Gives the partition key maker of a <see cref="PartitionKeyEnum"/>: the device serial number
    /// (physical), a SHA-256 fingerprint of serial number and machine name, or a new GUID (unique id).
    /// A device key that cannot be read falls back to the stream's own partition key, then to a new GUID.
    /// </summary>
    public static class PartitionKeyManagerFactory
    {
        public static IPartitionKeyManager CreateFactory(PartitionKeyEnum partitionKey, AbsAwsKinesisCloudConfig config, ILog log)
        {
            switch (partitionKey)
            {
                case PartitionKeyEnum.PartitionKeyPhysical:
                    // The lambda reads the serial number on each call, so a serial that becomes
                    // readable later is used from then on.
                    return new PartitionKeyManager(() => SystemInfoUtils.DeviceSerialNumber, config, log);
                case PartitionKeyEnum.fingerprintId:
                    return new PartitionKeyManager(Fingerprint, config, log);
                default:
                    return new PartitionKeyManager(() => Guid.NewGuid().ToString(), config, log);
            }
        }

        private static string Fingerprint()
        {
            string serial = SystemInfoUtils.DeviceSerialNumber;
            if (string.IsNullOrWhiteSpace(serial))
            {
                // Null makes GetPartitionKey fall back rather than hash the machine name alone.
                return null;
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(serial + "|" + Environment.MachineName));
                // For example, serial "ABC" on machine "PC1" hashes "ABC|PC1"; the 32 hash bytes
                // come out as 64 lower-case hex digits once the hyphens of BitConverter are
                // removed.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private sealed class PartitionKeyManager : IPartitionKeyManager
        {
            private readonly Func<string> _key;
            private readonly AbsAwsKinesisCloudConfig _config;
            private readonly ILog _log;

            public PartitionKeyManager(Func<string> key, AbsAwsKinesisCloudConfig config, ILog log)
            {
                _key = key;
                _config = config;
                _log = log;
            }

            public string GetPartitionKey()
            {
                string key = null;
                try
                {
                    key = _key();
                }
                catch (Exception ex)
                {
                    // The error is only logged at debug level; the fallback below still gives a
                    // key, so the caller never sees the exception.
                    _log?.Debug($"Unable to make the partition key :: {ex.Message}");
                }
                if (string.IsNullOrWhiteSpace(key))
                {
                    key = string.IsNullOrWhiteSpace(_config?.PartitionKey) ? Guid.NewGuid().ToString() : _config.PartitionKey;
                }
                return key;
            }
        }
    }
}
