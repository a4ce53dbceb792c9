/*
 * Copies new .dmp files from a given folder into the driver crash data folder. It records which
 * ones it has already taken in a state file in that data folder, one file name per line. Each call
 * reads that list and copies only files whose names are not in it. It then appends the new names
 * and writes the list back inside a FileVersioning transaction. The result is true when there is
 * nothing to copy or the work succeeds, and false after an exception has been logged and written
 * to the event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;

using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using System.Security.Cryptography;

namespace TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash
{
    public class MiniDumpHandler
    {
        #region Constant

        private const string m_className = "MiniDumpWatcher.MiniDumpHandler";
        private const string DUMP_FILE_LIST = "DriverCrashWatcher.dat";
        /// <summary>
        /// Folder that is scanned for dumps. It is set once by the constructor and read by every
        /// CopyDumpFiles call.
        /// </summary>
        private string m_minDumpFolder;
        private static ILog m_log = LogManager.GetLogger(typeof(ServiceManager));

        #endregion

        #region Constructor


        public MiniDumpHandler(string folderPath)
        {
            m_minDumpFolder = folderPath;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Method to copy dmp files to dump folder
        /// </summary>
        /// <returns></returns>
        public bool CopyDumpFiles()
        {
            try
            {
                List<string> dmpFileList = FileSystemUtils.GetFiles(m_minDumpFolder, "*.dmp");
                // An empty dump folder counts as success, and the state file is neither read nor
                // written.
                if (dmpFileList.Count == 0)
                {
                    m_log.Info(m_className + " no dump files not found at : " + m_minDumpFolder);
                    return true;
                }

                ProviderStateFile stateFile = new ProviderStateFile(new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, DUMP_FILE_LIST)));
                string lastFileList = stateFile.ReadFile();

                // A null read gives an empty list, so every dump is copied. RemoveEmptyEntries
                // drops blank lines so they never match a file name.
                List<string> lastFiles = lastFileList != null ? lastFileList.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList<string>(): new List<string>();

                // Starts from the previous content, so new names are appended to the list rather
                // than replacing it.
                string fileList = lastFileList;
               
                foreach (string filePath in dmpFileList)
                {
                    string fileName = Path.GetFileName(filePath);
                    // Only the file name is compared, with case-sensitive List.Contains. With
                    // "a.dmp" in the state and a.dmp and b.dmp in the folder, only b.dmp is copied
                    // and the list becomes "a.dmp", newline, "b.dmp".
                    if (!lastFiles.Contains(fileName))
                    {
                        string dumpPath = Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, fileName);
                        // The third argument allows an existing file of the same name in the data
                        // folder to be overwritten.
                        FileSystemUtils.CopyTo(filePath, dumpPath, true);
                        m_log.Info(m_className + " Copied file " + filePath + " to " + dumpPath);

                        if (string.IsNullOrWhiteSpace(fileList))
                        {
                            fileList = fileName;
                        }
                        else
                        {
                            // Environment.NewLine, so this matches the split above.
                            fileList = fileList + Environment.NewLine + fileName;
                        }
                    }
                }

                // The list is written even when nothing new was copied, in which case the earlier
                // content is written back unchanged.
                if (!string.IsNullOrWhiteSpace(fileList))
                {
                    FileVersioning.Instance.BeginTransaction();
                    stateFile.WriteToFile(fileList);
                    FileVersioning.Instance.Commit();
                }
                return true;
            }

            catch (Exception ex)
            {
                string errMsg = m_className + " copy Dump Files : " + ex.Message;
                m_log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, EventLogEntryType.Information,
                    WindowsEventCodes.Provider_Information, m_className, EventLogEntryType.Error);
            }
           
            // Reached only after the catch block has logged the failure.
            return false;
        }

        #endregion
    }
}
