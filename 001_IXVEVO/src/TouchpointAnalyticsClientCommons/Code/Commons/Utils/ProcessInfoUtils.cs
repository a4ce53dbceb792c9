/*
 * Takes a snapshot of the processes the system lists and turns each readable one into an
 * AppRunningTimeData record in a ProcessInfoList. GetWinRunningTimeResult drives the walk. For
 * each process it asks ImageFileName for the executable path; when it gets one, it classifies the
 * image with Is64BitImage from the file header and reads product details with FileVersionInfo.
 * Failures are contained at each level: an unreadable list returns null, an unreadable process is
 * dropped, and a missing path or version leaves the record with fewer details.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointTOPAnalyticsWindowsClient;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Looks at the running processes.
    /// </summary>
    public static class ProcessInfoUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessInfoUtils));

        /// <summary>
        /// The running processes with their start time, image, product details and kind; null when the
        /// process list cannot be read. <paramref name="tempFolder"/> is a working folder for the look-up;
        /// reading the list from the system needs none.
        /// </summary>
        public static ProcessInfoList<AppRunningTimeData> GetWinRunningTimeResult(string tempFolder)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to list the running processes", ex);
                return null;
            }

            var result = new ProcessInfoList<AppRunningTimeData>();
            // Each Process object holds a native handle, so it is disposed as soon as its record
            // is built, including when the try below skips it.
            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        // StartTime can throw for processes this account cannot open, and then the
                        // whole record is skipped. A process with a main window counts as an app,
                        // one without as a background process. ImageName starts as the process
                        // name in case no path can be read.
                        var data = new AppRunningTimeData
                        {
                            Id = process.Id,
                            ProcessName = process.ProcessName,
                            StartTime = process.StartTime,
                            RecordTime = DateTime.Now,
                            ProcessType = (int)(process.MainWindowHandle != IntPtr.Zero ? ProcessType.APP_PROCESS : ProcessType.BACKGROUND_PROCESS),
                            ImageName = process.ProcessName
                        };

                        // Reading the main module fails for processes that cannot be opened;
                        // ImageFileName then gives null, and the record keeps the process name
                        // with no bitness or version details.
                        string fileName = ImageFileName(process);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            data.ImageName = Path.GetFileName(fileName);
                            // Bitness comes from the executable file on disk, not from the running
                            // process.
                            data.ProductType = (int)(Is64BitImage(fileName) ? ProductType.PtProductType64Bit : ProductType.PtProductType32Bit);
                            // The version lookup is caught on its own so that a file without
                            // version resources still yields a record with its image name and
                            // bitness.
                            try
                            {
                                var version = FileVersionInfo.GetVersionInfo(fileName);
                                data.ProductName = version.ProductName;
                                data.Description = version.FileDescription;
                                data.ProductVersion = version.ProductVersion;
                            }
                            catch (Exception ex)
                            {
                                LOG.Debug($"No version information for {fileName} :: {ex.Message}");
                            }
                        }
                        result.Apps.Add(data);
                    }
                    catch (Exception ex)
                    {
                        // The process ended meanwhile, or its details are not readable.
                        LOG.Debug($"Skipping a process :: {ex.Message}");
                    }
                }
            }
            return result;
        }

        private static string ImageFileName(Process process)
        {
            try
            {
                // The null-conditional covers a process that reports no main module; both that
                // case and an exception give null.
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the executable is a 64-bit PE (x64, ARM64, IA64) or ELF image.
        /// </summary>
        private static bool Is64BitImage(string fileName)
        {
            try
            {
                // Any exception, such as denied access or a file too short to seek into, ends in
                // false, so the 32-bit label also covers images that could not be read.
                using (var reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    byte[] head = reader.ReadBytes(5);
                    // For ELF, byte 4 is the class field: 2 means 64-bit and 1 means 32-bit.
                    if (head.Length == 5 && head[0] == 0x7F && head[1] == (byte)'E' && head[2] == (byte)'L' && head[3] == (byte)'F')
                    {
                        return head[4] == 2;
                    }
                    if (head.Length >= 2 && head[0] == (byte)'M' && head[1] == (byte)'Z')
                    {
                        // For PE, the DOS header stores the PE header offset at 0x3C, and the
                        // machine field sits four bytes past that offset, after the signature. For
                        // example, 0x80 stored at 0x3C leads to reading the machine word at 0x84.
                        reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                        int peOffset = reader.ReadInt32();
                        reader.BaseStream.Seek(peOffset + 4, SeekOrigin.Begin);
                        ushort machine = reader.ReadUInt16();
                        return machine == 0x8664 || machine == 0xAA64 || machine == 0x0200;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when neither signature matched, for example for a script or a truncated
            // file.
            return false;
        }
    }
}
