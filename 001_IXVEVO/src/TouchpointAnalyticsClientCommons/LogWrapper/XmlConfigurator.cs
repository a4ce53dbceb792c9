using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Configures the logging system from a log4net XML configuration.
    /// </summary>
    public static class XmlConfigurator
    {
        public static void Configure(Stream configStream)
        {
            if (configStream == null)
            {
                log4net.Config.BasicConfigurator.Configure();
                return;
            }
            log4net.Config.XmlConfigurator.Configure(configStream);
        }
    }
}
