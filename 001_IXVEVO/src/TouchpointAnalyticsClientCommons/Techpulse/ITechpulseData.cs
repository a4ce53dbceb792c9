namespace IXVEVO.TouchpointAnalyticsClient.Commons.Techpulse
{
    /// <summary>
    /// Marks a class that reads the device-management agent's data (deployer, tenant) through the
    /// <c>TechpulseDataExtension</c> methods.
    /// </summary>
    public interface ITechpulseData
    {
    }
}
