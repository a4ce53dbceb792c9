using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Helpers around the log4net configuration.
    /// </summary>
    public static class LogUtils
    {
        public static LogSource Source { get; private set; } = LogSource.Core;

        /// <summary>
        /// Records which program writes the log; the configurations name it as %property{LogSource}.
        /// </summary>
        public static void SetSource(LogSource source)
        {
            Source = source;
            log4net.GlobalContext.Properties["LogSource"] = source.ToString();
        }

        /// <summary>
        /// Returns a copy of the XML configuration in which the appender named <paramref name="appenderName"/>
        /// accepts the loggers whose names match one of <paramref name="matchKeys"/>.
        /// </summary>
        public static Stream AppendLoggerMatchFilters(Stream xmlConfig, string appenderName, ILog log, string[] matchKeys)
        {
            if (xmlConfig == null)
            {
                log?.Warn("No log configuration to append match filters to");
                return null;
            }
            XDocument document = XDocument.Load(xmlConfig);
            XElement appender = document.Descendants("appender").FirstOrDefault(a => (string)a.Attribute("name") == appenderName);
            if (appender != null && matchKeys != null && matchKeys.Length > 0)
            {
                foreach (string key in matchKeys)
                {
                    appender.Add(new XElement("filter", new XAttribute("type", "log4net.Filter.LoggerMatchFilter"),
                        new XElement("loggerToMatch", new XAttribute("value", key)),
                        new XElement("acceptOnMatch", new XAttribute("value", "true"))));
                }
                appender.Add(new XElement("filter", new XAttribute("type", "log4net.Filter.DenyAllFilter")));
            }
            MemoryStream result = new MemoryStream();
            document.Save(result);
            result.Position = 0;
            return result;
        }
    }
}
