using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The graphics-manufacturer JSON file the graphics-information helper writes in the data folder.
    /// </summary>
    public class GraphicsManufacturerHelper : IGraphicsManufactureFileInfo
    {
        public static readonly string FilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "GraphicsManufacturer.json");

        public void DeleteFile()
        {
            FileSystemUtils.DeleteFile(FilePath);
        }

        /// <summary>
        /// The file's JSON; an empty string when there is no file.
        /// </summary>
        public override string ToString()
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
        }
    }
}
