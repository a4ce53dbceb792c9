using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The mini-dump watcher's settings, read from the configuration each time they are asked for:
    /// the timer period in minutes and the number of copy attempts (0 turns the watcher off).
    /// </summary>
    public class ConfigUtil
    {
        private static readonly ConfigUtil _instance = new ConfigUtil();

        public static ConfigUtil Instance => _instance;

        public int TimerInterval => TaConfigurationFile.Instance.ReadInt("service.miniDumpWatcher.timerInterval") ?? 0;

        public int RetryCount => TaConfigurationFile.Instance.ReadInt("service.miniDumpWatcher.retryCount") ?? 0;
    }
}
