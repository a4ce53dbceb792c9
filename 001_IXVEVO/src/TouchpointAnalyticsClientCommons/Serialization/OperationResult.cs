namespace IXVEVO.TouchpointAnalyticsClient.Commons.Serialization
{
    /// <summary>
    /// The result of one operation (average, maximum, ...) under the attribute identifier it is sent as;
    /// null when the group had no value for the property.
    /// </summary>
    public class OperationResult
    {
        public string AttributeId { get; set; }

        public double? Value { get; set; }
    }
}
