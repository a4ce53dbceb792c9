/*
 * On each configuration notification, checks whether the client's event source exists and creates
 * it under the Application log when it does not, then reports completion to the publisher. A
 * failure is logged as a warning and passed to OnError only when the publisher also implements the
 * V2 interface. One lazily built instance is shared through Instance.
 */
using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    /// <summary>
    /// Keeps the client's event source registered in the Application event log: on each configuration
    /// notification the source is registered again if it was removed, so later event entries are written
    /// under it.
    /// </summary>
    public class EventLoggingInstanceRefresher : ISubscriber<TaConfigurationFile>
    {
        private const string LOG_NAME = "Application";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLoggingInstanceRefresher));
        private static readonly Lazy<EventLoggingInstanceRefresher> _instance =
            new Lazy<EventLoggingInstanceRefresher>(() => new EventLoggingInstanceRefresher());

        public static EventLoggingInstanceRefresher Instance => _instance.Value;

        public string Name => nameof(EventLoggingInstanceRefresher);

        public void Notified(IPublisher<TaConfigurationFile> publisher)
        {
            string source = TouchpointAnalyticsClientConstants.ApplicationName;
            try
            {
                // Any exception from checking or creating the source lands in the catch below, so
                // OnCompleted is skipped and the error path runs instead.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, LOG_NAME);
                    LOG.Info($"Event source '{source}' registered in '{LOG_NAME}'");
                }
                // Reached only once the source exists; a null publisher is tolerated.
                publisher?.OnCompleted(this);
            }
            catch (Exception ex)
            {
                // A publisher that is not an IPublisherV2 gets no error signal, so this warning is
                // the only trace.
                LOG.Warn($"Unable to refresh the event source '{source}' :: {ex.Message}");
                (publisher as IPublisherV2<TaConfigurationFile>)?.OnError(this, ex);
            }
        }
    }
}
