using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The data file of one data class collected after enrollment: the records as a JSON list of
    /// <c>{"&lt;data class key&gt;": record}</c> objects, the form the upload payload is made from.
    /// </summary>
    internal static class OnEnrollmentDataFile
    {
        internal static FileInfo Write(DirectoryInfo directory, string dataClassKey, IEnumerable<JToken> records)
        {
            var objects = (records ?? Enumerable.Empty<JToken>())
                .Where(record => record != null && record.HasValues)
                .Select(record => new JObject { { dataClassKey, record } })
                .ToList();
            if (directory == null || objects.Count == 0)
            {
                return null;
            }
            var file = new FileInfo(Path.Combine(directory.FullName, dataClassKey + ".json"));
            return FileSystemUtils.WriteLine(file, JsonConvert.SerializeObject(objects)) ? file : null;
        }
    }
}
