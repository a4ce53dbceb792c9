namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// The file in which the graphics-information helper records the graphics manufacturers; its
    /// ToString() gives the file's JSON.
    /// </summary>
    public interface IGraphicsManufactureFileInfo
    {
        void DeleteFile();
    }
}
