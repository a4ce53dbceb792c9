namespace IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Something that collects one data class.
    /// </summary>
    public interface IHasDataclass
    {
        string DataClassKey { get; }
    }
}
