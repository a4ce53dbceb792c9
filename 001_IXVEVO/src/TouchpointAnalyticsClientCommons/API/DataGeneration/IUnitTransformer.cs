using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Changes the unit of a collection run before it heads the run's files.
    /// </summary>
    public interface IUnitTransformer
    {
        void Transform(Unit unit);
    }
}
