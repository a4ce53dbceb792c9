using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace TestPlugins
{
    /// <summary>
    /// Input of the Core's plain run: a provider plug-in in its Providers folder. Each record names the process
    /// that collected it, so a test finds its own record in the Kinesis stream.
    /// </summary>
    [DataClassKey("99.1")]
    public class CoreTestProvider : Provider
    {
        public override string Name => nameof(CoreTestProvider);

        protected override IEnumerable<DataClass> CollectDataClasses()
        {
            return new[] { new CoreTestDataClass { ProcessId = Process.GetCurrentProcess().Id, DateTime = DateTime.UtcNow } };
        }
    }

    public class CoreTestDataClass : DataClass
    {
        public override string ClassVersion => "1.0";

        public int ProcessId { get; set; }
    }
}
