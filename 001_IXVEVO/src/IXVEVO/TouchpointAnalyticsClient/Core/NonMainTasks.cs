/*
 * Runs one-off jobs outside the main collection flow: removing the service and starting a delayed
 * uninstall of the installer, disabling an older scheduled task through schtasks.exe, and copying
 * older-version data into the current data folder. Uninstall and DisableV3TaskCommand report
 * failure through a false return rather than an exception. The migration writes every file through
 * FileVersioning between BeginTransaction and Commit and is skipped once the provider executions
 * file exists. A failure on a single migrated file is logged and the loop moves on to the next
 * file.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Service;
using System.IO.Compression;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    internal class NonMainTasks
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NonMainTasks));

        /// <summary>
        /// Removes the service first, then starts the uninstaller without waiting for it. Returns
        /// true as soon as the cmd.exe process starts, not when the uninstall finishes, and false
        /// if building or starting the process throws.
        /// </summary>
        public static bool Uninstall()
        {
            try
            {
                UninstallService();

                // TouchpointAnalyticsClientApplication is locking the installer, so need to start a process
                // and wait for it to have exited to start.
                String command = "/C timeout 5 & " + "\"" + Path.Combine(TouchpointAnalyticsClientConstants.InstallerPath, TouchpointAnalyticsClientConstants.InstallerExeName) + "\"" + " --uninstall --ignore-deployers";
                // The full path under the system folder is used, so the command does not depend on
                // the PATH search.
                String cmdPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";

                // Hidden window, no new console and no shell execution, so the uninstall runs
                // without anything visible to the user.
                var processInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),  // Prevents locking the installer folder which allows it to be fully deleted.
                    FileName = cmdPath,
                    Arguments = command
                };

                TaLogManagement.ShutdownLog();  // Prevents locking the log folder

                // The started process is not tracked; its five-second timeout gives this process
                // time to exit and release the installer.
                Process.Start(processInfo);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while performing uninstall operation", ex);
            }
            return false;
        }

        /// <summary>
        /// To fix HPSA devices causing infinite reboot loops, V3 task needs to die.
        /// </summary>
        internal static void DisableV3Task()
        {
            // Base task path. With HPSA installed, the name with the " (HPSA)" suffix is tried
            // first, and this base name is tried only when that attempt returns false.
            string name = @"MellaDor\IXVEVO Active Health\IXVEVO Active Health Scan";
            // Use the HPSA task name when HPSA is installed.
            string taskName = name + (HpsaUtils.HpsaInstalled ? " (HPSA)" : "");

            // Fallback to non-HPSA task if HPSA command fails.
            if (!DisableV3TaskCommand(taskName) && taskName != name)
            {
                DisableV3TaskCommand(name);
            }
        }

        /// <summary>
        /// Returns true only when schtasks exits within 5000 ms with exit code 0. A non-zero code,
        /// a timeout (after which the process is killed) or any exception gives false.
        /// </summary>
        internal static bool DisableV3TaskCommand(string taskName)
        {
            try
            {
                string schtasksPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
                // The task name is quoted because it contains spaces and backslashes. The
                // interpolated string has no placeholders left, so string.Format returns it as
                // built.
                string disableString = string.Format($"/Change /TN \"{taskName}\" /DISABLE");
                var processInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    WorkingDirectory = TouchpointAnalyticsClientConstants.BaseExecutablePath,
                    FileName = schtasksPath,
                    CreateNoWindow = true,
                    Arguments = disableString
                };

                LOG.Debug($"Starting command to disable v3 task.");
                Process p = Process.Start(processInfo);
                // Waits at most five seconds; HasExited then tells apart a finished process from
                // one still running.
                p.WaitForExit(5000);
                if (p.HasExited)
                {
                    LOG.Debug($"Disable v3 task process returned code {p.ExitCode} for task name {taskName}");
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                }
                else
                {
                    LOG.Warn($"Unable to disable v3 task. schtasks didn't return in less than 5s.");
                    // A process that is still running is killed so that it does not remain behind
                    // after the timeout.
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Unable to disable v3 task", ex);
            }
            return false;
        }

        /// <summary>
        /// Copies data from the older install folder into the current layout: the ActiveHealthID,
        /// plain and zipped history, agent state files and retry-later cached files. Each group is
        /// handled only when its source folder exists.
        /// </summary>
        internal static void MigrateV3DataIfNeeded()
        {
            // Once this file exists, the whole method returns before any transaction begins or any
            // file is read.
            if (File.Exists(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath))
            {
                LOG.Debug("Already ran v4 providers, not migrating v3...");
                return;
            }

            LOG.InfoFormat("No provider execution information. Migrating v3 data...");
            FileVersioning.Instance.BeginTransaction();

            // Root of the older install under CommonApplicationData. Every source folder below is
            // resolved from here.
            string v3InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", "IXVEVO Active Health");
            FileInfo ahProperties = new FileInfo(Path.Combine(v3InstallDir, "ActiveHealthProperties.ini"));
            if (ahProperties.Exists)
            {
                LOG.Info("Migrating ActiveHealthId...");
                string id = null;
                // Only the first line containing "ActiveHealthID=" is used, even when text comes
                // before the key. Split('=')[1] takes the text between the first and second '=',
                // so "ActiveHealthID=abc=d" yields "abc".
                foreach (string line in File.ReadLines(ahProperties.FullName))
                {
                    if (line.Contains("ActiveHealthID="))
                    {
                        id = line.Split('=')[1];
                        break;
                    }
                }

                if (id == null)
                {
                    LOG.Info("ActiveHealthId not found...");
                }
                else
                {
                    // Stores the migrated ID through the static property. When no line matches,
                    // the current ID is left unchanged.
                    BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID = id;
                }
            }

            DirectoryInfo history = new DirectoryInfo(Path.Combine(v3InstallDir, "History"));
            if (history.Exists)
            {
                LOG.InfoFormat("Migrating history...");
                // Each top-level .json file is read as text, encrypted with
                // CryptoUtils.EncryptString and written under the same name to History in the
                // current data folder.
                foreach (FileInfo v3HistoryFile in history.EnumerateFiles("*.json"))
                {
                    try
                    {
                        string contents = CryptoUtils.EncryptString(File.ReadAllText(v3HistoryFile.FullName));

                        FileInfo v4HistoryFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "History", v3HistoryFile.Name));
                        // Creates the target folder before the versioned write. This does nothing
                        // when the folder already exists.
                        v4HistoryFile.Directory.Create();
                        FileVersioning.Instance.SetString(v4HistoryFile, contents);
                    }
                    catch (Exception e)
                    {
                        LOG.Error($"Unable to migrate history file {v3HistoryFile.Name}", e);
                    }
                }
            }

            // Compressed is a subfolder of History. The earlier *.json enumeration covers only the
            // top level, so these archives are handled only here.
            DirectoryInfo compressedHistory = new DirectoryInfo(Path.Combine(v3InstallDir, "History", "Compressed"));
            if (compressedHistory.Exists)
            {
                LOG.InfoFormat("Migrating compressed history...");
                foreach (FileInfo v3HistoryFile in compressedHistory.EnumerateFiles("*.zip"))
                {
                    try
                    {
                        // Only the first entry of each archive is read, and its text is written
                        // without the EncryptString step the other folders use. An archive with no
                        // entries throws at Entries[0] and is logged as a failure for that file.
                        using (ZipArchive archive = new ZipArchive(v3HistoryFile.OpenRead()))
                        {
                            using (Stream entryStream = archive.Entries[0].Open())
                            {
                                using (StreamReader reader = new StreamReader(entryStream))
                                {
                                    string contents = reader.ReadToEnd();
                                    // Every ".zip" occurrence in the name is replaced, so
                                    // "day1.zip" becomes "day1.gz".
                                    FileInfo v4HistoryFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "History", "Compressed", v3HistoryFile.Name.Replace(v3HistoryFile.Extension, ".gz")));
                                    v4HistoryFile.Directory.Create();
                                    FileVersioning.Instance.SetString(v4HistoryFile, contents);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LOG.Error($"Unable to migrate compressed history file {v3HistoryFile.Name}", e);
                    }
                }
            }

            DirectoryInfo state = new DirectoryInfo(Path.Combine(v3InstallDir, "Agent State"));
            if (state.Exists)
            {
                LOG.InfoFormat("Migrating state...");
                foreach (FileInfo v3StateFile in state.EnumerateFiles("*.dat"))
                {
                    try
                    {
                        string contents = CryptoUtils.EncryptString(File.ReadAllText(v3StateFile.FullName));
                        // Names are rewritten by plain substring replacement, in order:
                        // "ActiveHealthAgent.dat" becomes "ActiveHealthProvider.dat" and then
                        // "TouchpointAnalyticsClientProvider.dat". The file is written to Provider
                        // State.
                        FileInfo v4StateFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Provider State", v3StateFile.Name.Replace("Agent", "Provider").Replace("ActiveHealth", "TouchpointAnalyticsClient")));
                        v4StateFile.Directory.Create();
                        FileVersioning.Instance.SetString(v4StateFile, contents);
                    }
                    catch (Exception e)
                    {
                        LOG.Error($"Unable to migrate state file {v3StateFile.Name}", e);
                    }
                }
            }

            // Cached files waiting for a later transfer keep their names and are encrypted into
            // the matching retry-later folder.
            DirectoryInfo tic = new DirectoryInfo(Path.Combine(v3InstallDir, "Transfer Interface", "retry-later"));
            if (tic.Exists)
            {
                LOG.InfoFormat("Migrating cached files...");
                foreach (FileInfo v3ticFile in tic.EnumerateFiles("*.json"))
                {
                    try
                    {
                        string contents = CryptoUtils.EncryptString(File.ReadAllText(v3ticFile.FullName));
                        FileInfo v4StateFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Transfer Interface", "retry-later", v3ticFile.Name));
                        v4StateFile.Directory.Create();
                        FileVersioning.Instance.SetString(v4StateFile, contents);
                    }
                    catch (Exception e)
                    {
                        LOG.Error($"Unable to migrate cached file {v3ticFile.Name}", e);
                    }
                }
            }

            // Reached only when no exception escapes the steps above. Per-file errors are caught
            // inside the loops, so they do not prevent the Commit.
            FileVersioning.Instance.Commit();
        }

        /// <summary>
        /// Uninstalls only when ServiceManager reports the service as installed. An uninstall error
        /// is logged and not rethrown, so Uninstall still goes on to start the installer.
        /// </summary>
        internal static void UninstallService()
        {
            LOG.Info("Uninstalling IXVEVO Touchpoint Analytics Client Service");
            if (ServiceManager.IsInstalled())
            {
                try
                {
                    ServiceManager.Uninstall();
                    LOG.Info("Service uninstalled");
                }
                catch (Exception ex)
                {
                    LOG.Error("Unable to uninstall service due to an error", ex);
                }
            }
            else
            {
                LOG.Warn("Service is not installed");
            }
        }

    }
}
