/*
 * Carries one batch of JSON payloads from a collected data class, with the partition key and
 * channel chosen for its upload.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.OnChangeTrigger
{
	public class DataUploadOnCollectionModel
	{
		public PartitionKeyEnum PartitionKeyEnum { get; set; }
		public IEnumerable<JObject> DataClasses { get; set; }
		public Commons.DataUploadChannelType ChannelType { get; set; }
	}

}
