/*
 * Checks three Commons storage pieces against real files: the bundled configuration read by dotted
 * key paths, the encrypted write and read of FileSystemUtils, and the hash record that
 * FileVersioning keeps for files it commits. The file tests each work on a fresh random temp path
 * and delete it at the end.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClient.Tests.Commons
{
    public class ConfigurationAndStorageTests
    {
        [Fact]
        public void BundledConfigurationIsReadByDottedPaths()
        {
            // Attaches the configuration file to the downloader before processing the local
            // configuration, so the reads below see the bundled values.
            TaConfigDownloader.Instance.Attach(TaConfigurationFile.Instance);
            TaConfigDownloader.Instance.ProcessLocalConfig();

            Assert.Equal(9, TaConfigurationFile.Instance.ReadInt("service.clientScheduling.fromHour"));
            Assert.False(TaConfigurationFile.Instance.ReadBool("general.isShuttingDown"));
            // A key that does not exist and a key whose value is not an integer (the configuration
            // URL) both read as null.
            Assert.Null(TaConfigurationFile.Instance.ReadInt("no.such.key"));
            Assert.Null(TaConfigurationFile.Instance.ReadInt("cloud.configurationUrl"));
        }

        [Fact]
        public void EncryptedFileRoundTripsAndHidesItsContent()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // With these flags the write is encrypted: the file on disk no longer contains the
            // plain key, while ReadLineWithPermission with its flags gives the JSON back, apart
            // from a trailing line end that TrimEnd removes.
            Assert.True(FileSystemUtils.WriteLine(path, "{\"secret\":1}", false, false, true));

            Assert.DoesNotContain("secret", File.ReadAllText(path));
            Assert.Equal("{\"secret\":1}", FileSystemUtils.ReadLineWithPermission(path, true, true).TrimEnd());
            File.Delete(path);
        }

        [Fact]
        public void HashStoreFindsAFileChangedAfterCommit()
        {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // A file never committed reports DoesNotExistInHash; after the commit it reports
            // Matches, and a write that goes around FileVersioning turns it into DoesntMatch.
            Assert.Equal(HashStore.HashMatchingResult.DoesNotExistInHash, HashStore.Instance.Validate(file.FullName));

            FileVersioning.Instance.BeginTransaction();
            FileVersioning.Instance.SetString(file, "ApplicationEnabled=True");
            FileVersioning.Instance.Commit();
            Assert.Equal(HashStore.HashMatchingResult.Matches, HashStore.Instance.Validate(file.FullName));

            File.WriteAllText(file.FullName, "ApplicationEnabled=False");
            Assert.Equal(HashStore.HashMatchingResult.DoesntMatch, HashStore.Instance.Validate(file.FullName));
            file.Delete();
        }
    }
}
