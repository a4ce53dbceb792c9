namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    internal static class DebugLog
    {
        static DebugLog()
        {
            string xml = "<log4net><appender name='F' type='log4net.Appender.FileAppender'><file value='/tmp/build-request-tests/test.log'/><appendToFile value='true'/><layout type='log4net.Layout.PatternLayout'><conversionPattern value='%date [%thread] %-5level %logger - %message%newline%exception'/></layout></appender><root><level value='DEBUG'/><appender-ref ref='F'/></root></log4net>";
            IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.XmlConfigurator.Configure(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
        }
        public static void Init() { }
    }
}
namespace TouchpointAnalyticsClient.Tests.OnRequest
{
    public class TmpKinesisProbe
    {
        [Xunit.Fact]
        public void Probe()
        {
            OnRequestEnvironment.Configure("{}");
            var recs = OnRequestEnvironment.KinesisRecords();
            System.IO.File.WriteAllText("/tmp/build-request-tests/probe.txt", recs.Count + "\n" + string.Join("\n", System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(recs, System.Math.Max(0, recs.Count - 3)), r => r.Substring(System.Math.Max(0, r.Length - 200)))));
        }
    }
}
