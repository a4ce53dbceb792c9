/*
 * Provides static file helpers: create and delete files and folders, and save or read text lines
 * encrypted through CryptoUtils. Most public methods catch their own exceptions, log them and
 * return false, an empty result or null instead of throwing. Writes pass each line through
 * CryptoUtils.EncryptString before FileSystemUtils.WriteLine, and reads pass each line through
 * DecryptString. When a read or a decryption throws, the read helpers delete the file, so a file
 * that cannot be decrypted is discarded and the next write starts a fresh one.
 */
using System;
using System.IO;
using System.Linq;

using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper
{
    public static class IOHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IOHandler));

        /// <summary>
        /// Chooses whether UseCryptoUtils encrypts or decrypts.
        /// </summary>
        private enum CryptoOperation
        {
            Read,
            Write
        };

        /// <summary>
        /// Deletes a file from disk
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>Operation Result</returns>
        public static bool DeleteFile(string path)
        {
            try
            {
                // A missing file is not an error. The method returns true without deleting
                // anything.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    LOG.Debug("File [" + path + "] deleted with success.");
                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to delete file [" + path + "] from disk. Reason: " + ex.Message);
                return false;
            }
        }

        public static bool DeleteFolder(string path)
        {
            DirectoryInfo folder = null;
            bool isFolderDeleted = false; 
            try
            {
                folder = new DirectoryInfo(path);
                // The path is taken from the string form of the DirectoryInfo. A null or empty
                // path makes the constructor throw, which is caught and gives false.
                if (folder != null &&  !string.IsNullOrEmpty(Convert.ToString(folder)))
                {
                    string filePath = Convert.ToString(folder);
                    if (Directory.Exists(filePath))
                    {
                        // Deletes recursively, so files and subfolders are removed along with the
                        // folder.
                        Directory.Delete(filePath, true);
                    }   
                }
                // True also when the folder did not exist to begin with.
                isFolderDeleted = true; 
            }
            catch(Exception ex)
            {
                LOG.Error("Unable to Delete the folder at [" + Convert.ToString(folder)
                            + "]. Reason: " + ex.Message);
            }
            return isFolderDeleted;
        }

        public static bool CreateFolder(string path)
        {
            bool created = false;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                // A folder that already exists counts as success.
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
                created = true;
            }
            catch (Exception e)
            {
                LOG.Warn(string.Format("Unable to create folder at path : [{0}] exception : {1}", path, e));
            }

            return created;
        }
        public static bool CreateFile(string path)
        {
            bool created = false;
            try
            {
                FileInfo file =  new FileInfo(path);
                if (!file.Exists)
                {                   
                    // The DirectoryInfo is built on the file path itself. Because that path is not
                    // an existing directory, the parent folder is always passed to CreateFolder,
                    // which does nothing if the folder is already there.
                    DirectoryInfo directoryInfo = new DirectoryInfo(path);
                    if (!directoryInfo.Exists)
                    {
                        CreateFolder(directoryInfo.Parent.FullName);
                    }
                    // Create returns an open FileStream. It is closed at once so the empty file is
                    // not left locked.
                    file.Create().Close();
                }
                created = true;
            }
            catch (Exception e)
            {
                LOG.Warn(string.Format("Unable to create file at path : [{0}] exception : {1}", path, e));
            }
            return created;
        }

        /// <summary>
        /// Reads an encrypted text file from the disk and returns its decryption
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>Read and decrypted content</returns>
        /// <remarks>File is deleted on error.</remarks>
        public static string ReadEncryptedContent(string path)
        {
            try
            {
                string encryptedContent = FileSystemUtils.ReadLine(path);
                // Empty content comes back as an empty string without being decrypted. Null is
                // returned only from the catch block.
                return string.IsNullOrEmpty(encryptedContent) ? string.Empty : ReadBasedOnEnvironmentSettings(encryptedContent);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to read [" + path + "] file from disk. Reason: " + ex.Message);
                // The unreadable or undecryptable file is removed so later reads do not fail on it
                // again.
                DeleteFile(path);
                return default(string);
            }
        }

        /// <summary>
        /// Reads all text lines from an encrypted text file from the disk and returns their equivalent decryption
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>Read and decrypted lines</returns>
        /// <remarks>File is deleted on error.</remarks>
        public static string[] ReadEncryptedLines(string path)
        {
            try
            {
                string[] encryptedLines = new string[0];
                // A missing file gives an empty array without an error log and without any delete.
                if (!File.Exists(path))
                {
                    LOG.Debug("File [" + path + "] does not exist. No further processing is done.");
                    return encryptedLines;
                }

                encryptedLines = FileSystemUtils.ReadLines(path);
                return DecryptLines(encryptedLines);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to read file [" + path + "]. Reason: " + ex.Message);
                DeleteFile(path);
                return new string[0];
            }
        }

        private static string[] DecryptLines(string[] encryptedLines)
        {
            try
            {
                // Each line is decrypted on its own. One bad line fails the whole read, and
                // ReadEncryptedLines then deletes the file.
                return encryptedLines.Select(ReadBasedOnEnvironmentSettings).ToArray();
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to decrypt content. Reason: " + ex.Message);
                // Rethrown so the caller's catch block deletes the file and returns an empty
                // array.
                throw;
            }
        }

        /// <summary>
        /// Saves a text content (encrypted) to a text file on disk (new line not appended)
        /// </summary>
        /// <param name="path">Path to save the file to</param>
        /// <param name="fileName">Name of file to save the text to</param>
        /// <param name="textContent">Text content to save</param>
        /// <param name="append">True if text must be appended, false otherwise</param>
        /// <returns>Operation Result</returns>
        public static bool PersistText(string path, string fileName, string textContent, bool append)
        {
            try
            {
                // The folder and file name are joined with Path.Combine. PersistLine does the
                // parent-folder check and the encryption.
                return PersistLine(Path.Combine(path, fileName), textContent, append);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to save text content to file [" + path + fileName + "]. Reason: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves a line content to a text file on disk (appends new line)
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <param name="newLine">Line content to save</param>
        /// <param name="append">True if text must be appended, false otherwise</param>
        /// <returns>Operation Result</returns>
        public static bool PersistLine(string path, string newLine, bool append)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                // The DirectoryInfo is built on the file path, so Parent is the folder that holds
                // the file. A root path has no Parent, which ends in the catch block and returns
                // false.
                if (directoryInfo != null && !directoryInfo.Parent.Exists)
                {
                    CreateFolder(directoryInfo.Parent.FullName);
                }
                newLine = WriteBasedOnEnvironmentSettings(newLine);
                // Writes the encrypted line with the hidden flag off, the same argument that
                // PersistLineInHiddenFile sets from its caller.
                return FileSystemUtils.WriteLine(path, newLine, append, false);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to save line content to [" + path + "]. Reason: " + ex.Message);
                return false;
            }
        }

        public static bool PersistLineInHiddenFile(string path, string newLine, bool hidden)
        {
            try
            {
                // Encryption happens before the delete, so an encryption failure leaves the
                // existing file untouched.
                newLine = WriteBasedOnEnvironmentSettings(newLine);
                // Any existing file is removed first. If the delete fails, it is only logged and
                // the write is still attempted with append off.
                DeleteFile(path);
                return FileSystemUtils.WriteLine(path, newLine, false, hidden);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to save line content to [" + path + "]. Reason: " + ex.Message);
                return false;
            }
        }

        #region Crypto Utils

        private static string WriteBasedOnEnvironmentSettings(string value)
        {
            return Process(CryptoOperation.Write, value);
        }

        private static string ReadBasedOnEnvironmentSettings(string value)
        {
            return Process(CryptoOperation.Read, value);
        }

        /// <summary>
        /// Forwards to UseCryptoUtils for both directions.
        /// </summary>
        private static string Process(CryptoOperation operation, string value)
        {
            return UseCryptoUtils(operation, value);
            
        }

        /// <summary>
        /// Crypto Utils -> recommended for .NET 4.0
        /// </summary>
        /// <param name="operation">Operation (write/read)</param>
        /// <param name="value">Value to de/encrypt</param>
        /// <returns></returns>
        private static string UseCryptoUtils(CryptoOperation operation, string value)
        {
            switch (operation)
            {
                case CryptoOperation.Write:
                    return CryptoUtils.EncryptString(value);

                // Any value other than Write, including Read, decrypts.
                case CryptoOperation.Read:
                default:
                    return CryptoUtils.DecryptString(value);
            }
        }
                
        #endregion
    }
}
