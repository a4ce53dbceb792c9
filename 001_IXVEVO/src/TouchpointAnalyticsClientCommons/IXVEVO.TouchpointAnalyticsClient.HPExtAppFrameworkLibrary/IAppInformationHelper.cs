namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// Marks a class that answers external apps with facts about the client (<see cref="AppInformationHelperExtension"/>).
    /// </summary>
    public interface IAppInformationHelper
    {
    }
}
