/*
 * Scans the external-apps data folder and all its subfolders for .dll files and turns each one
 * into an ExternalAppDataClass holding its version-resource fields, its size and the UTC time it
 * was read. Files are sorted by full path, ignoring case, so repeated runs list them in the same
 * order. A missing folder gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// Collects the maker's external apps present on the device: the libraries under the external-apps data
    /// folder, with their version and size.
    /// </summary>
    [DataClassKey(ExternalAppDataClass.DataClassKey)]
    public class HPAppsProvider : Provider
    {
        public override string Name => nameof(HPAppsProvider);

        protected override IEnumerable<DataClass> CollectDataClasses()
        {
            var folder = new DirectoryInfo(TouchpointAnalyticsClientConstants.ExternalAppData);
            if (!folder.Exists) return Enumerable.Empty<DataClass>();
            // ToList at the end reads every file's version here, rather than later when the caller
            // enumerates the result.
            return folder.GetFiles("*.dll", SearchOption.AllDirectories)
                .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(file =>
                {
                    // The name and version fields come from the file's version resource and may be
                    // null for a library without one.
                    var version = FileVersionInfo.GetVersionInfo(file.FullName);
                    return new ExternalAppDataClass
                    {
                        AppName = Path.GetFileNameWithoutExtension(file.Name),
                        ProductName = version.ProductName,
                        FileVersion = version.FileVersion,
                        ProductVersion = version.ProductVersion,
                        Size = file.Length,
                        DateTime = DateTime.UtcNow
                    };
                })
                .ToList();
        }
    }
}
