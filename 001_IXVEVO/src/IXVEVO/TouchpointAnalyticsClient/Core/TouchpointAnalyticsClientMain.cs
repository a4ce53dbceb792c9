/*
 * Starts the client process and decides whether it may run. The static constructor registers the
 * resolve and unhandled-exception handlers, sets the default thread culture to invariant and
 * creates a machine-wide named mutex. Main first checks each bundled DLL against a fixed hash
 * table (Base64 SHA-512 on OS version 6.1, CatHashHelper otherwise), except for --uninstall and
 * --prepare-update. It then initializes crypto, logging, local config, certificate pinning and
 * cloud config, and refreshes cached device data. Next it runs at most one command-line task, and
 * finally runs Program while holding the mutex. Errors before logging is ready go to a timestamped
 * FATAL file through WriteLog, while InitLocalConfig, UpdateCachedInfo and InitCloudConfig catch
 * their exceptions and log warnings so startup goes on.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core;
using TouchpointAnalyticsClientService;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Touchpoint analytics Client main
    /// </summary>
    internal class TouchpointAnalyticsClientMain
    {
        #region Const fields
        /// <summary>
        /// The Dictionary that contains the hashes of the assemblies that the client will load
        /// </summary>
        private static readonly Dictionary<string, string> DLL_HASHES = new Dictionary<string, string>
        {
            { "Aws4RequestSigner.dll", "95E318BFB46DD55DCE7E278A0AD23C5E27C48157DE7DF5C58D99FE675DC83E0D" },
            { "AWSSDK.CognitoIdentity.dll", "6AB785373056E49D584DDDC0856E0848F0BA8B4534378529D3CD2AECE54C0D5D" },
            { "AWSSDK.Core.dll", "04D78E7C8E593EBD74C135D55648BFDEA72AFB7D9E17B6D60E51DA3B0615891D" },
            { "AWSSDK.Kinesis.dll", "C5C3719502EB5134EADF3F79F0ED0F676F8574819D7BAAC7360591F4AA24D61B" },
            { "AWSSDK.SecurityToken.dll", "CFEE9D514F63C875EABC5A0C565C8D0B006280E66F37494A1AAB91B8353A10C9" },
            { "CaslSDK.dll", "EB8E7F7B3DB16EEF1DAD5700DA46B654385257FF56E57C7A235D98E9FC102A8D" },
            { "HPAExternalAppLib.dll", "5259945418A80768DFC43AE4879F82E88F8EC5FCCD53CFB70051316F9C44AEA4" },
            { "HPCaaSClientLib.dll", "D6352CEA669C5BA24B410DB8113DB3014DC54D3D651A369A4597B47F9ECE6AFA" },
            { "HPExtAppFrameworkLibrary.dll", "B6CCB0CC426E06B745EF8E00AA9FDF41E21FE4FC28E2A21A455C4803685882B4" },
            { "HPGraphicsAnalytics.dll", "355326A27EFD39DACCD03AE0F2C005FA181CD535680A314B871F7B2CDC84EDEB" },
            { "HPNetworkProxy.dll", "213244CB64B5E6EEDCB05901519CE770970DEF73176E133213E5F8A745CB7C2A" },
            { "HPTechpulseClientLib.dll", "21B9475CACE3962AF9A5FE76FE686C8332C5D7D03F5EEF8E74C16C7C0FC96E24" },
            { "log4net.dll", "2119CE023C4251720C88F7AD2C5850E2680D4D30912684C291EA0DC8216EF81E" },
            { "MathNet.Numerics.dll", "3D43EB39A4022DD04BF48A3C51CBB4786AB77C2E3870708734911AA7602A0140" },
            { "Microsoft.IdentityModel.JsonWebTokens.dll", "424E48CBEA792A875A3B05CB9D2DFAAD54BF021EADA93C9ABDBBEE7403BDC75D" },
            { "Microsoft.IdentityModel.Logging.dll", "80086F61B4E10BE2E63C700307D6498E4FCEE9147378AE63230EED3DA7CE1038" },
            { "Microsoft.IdentityModel.Tokens.dll", "EEE92EC710E6B4B24BBBB75BD006A5D4A1772732B69AC1BD428EF072B063DF28" },
            { "Microsoft.Win32.Registry.dll", "F7B699B422725D60724DCDE6AD8741F49042B8AC9A00BA37A8A2D19DFE2240DA" },
            { "Newtonsoft.Json.dll", "382711D03502FC5864AE1E6CCBC5EB67EB5DDCC8869EE459CC0D020E5FD1FC9B" },
            { "SmbiosSDK.dll", "FA87A44697DD744010A4C802F4B8EB7BD4190A05C5FA367830267A760DEB5FDF" },
            { "System.Data.SQLite.dll", "60B607238BA2069968B7AFD0DBC8454E091A5FB0095B6AC1F5AB47BEF2AFC212" },
            { "System.IdentityModel.Tokens.Jwt.dll", "01613E3D5D347B9EE4D9D6FC5172AEA5F2EF121BF9EA929FB763F7479CFAC8CE" },
            { "System.Net.Http.dll", "CD1FE0DD994521DBF7DAF6C29476C149C5F75555703B30D4926B8083CFF42D3A" },
            { "System.Runtime.CompilerServices.Unsafe.dll", "A07099F3F5B7EFFB27E6016F08B53A37530B756714D060C57A94EA2C972288F7" },
            { "Techpulse.IoT.Device.dll", "8BC7C7AD0021A2C1697C67F94A5B7AF2E1372CF464898094DAE055F3318CFA5D" },
            { "TouchpointAnalyticsClientAPI.dll", "34BA8572A79323BC4BB9478D5F01A95BB3D275B3B10F3F6B19745A6A7E03C062" },
            { "TouchpointAnalyticsClientCommons.dll", "8C0E091A92DBA56DAA2FD1F185FE367E17B36BE7980BDBF9D22FDA72691E68C6" },
            { "WMISDK.dll", "C449B3D07711A401596A3BCA75BE08B6E06EFC681272F798750FE893AE3BE801" }
        };

        /// <summary>
        /// Uses the same file names as DLL_HASHES, but each value here is a Base64 SHA-512 digest
        /// that Main compares as a string on OS version 6.1, while the hex values in DLL_HASHES are
        /// passed as a key/value pair to CatHashHelper.Validate on other versions.
        /// </summary>
        private static readonly Dictionary<string, string> WIN7_DLL_HASHES = new Dictionary<string, string>
        {
            { "Aws4RequestSigner.dll", "5TUOIgsdPoQ0E87NXhuRwwyxqR3u0Cqk7VwjoWyDkUtOP1y08KvIwku2shx4+U1yqCou9EJlGEBIE2zCOjXncw==" },
            { "AWSSDK.CognitoIdentity.dll", "AaAVrc3s4I3iI/4yReBQIcDr5dqYMXwqAPA9IEecxPDyFyFitNtN5YqfI3CQFUecwgVEwsg7ScihIycV/af9wQ==" },
            { "AWSSDK.Core.dll", "/q7tQ8JhVARWJP989AFGRaplkNrswgJoR0yE8XurAfCoZ/1pHe9l8tXLHRtFDrffgnAuez1hHqN5EEhgJ3fvfw==" },
            { "AWSSDK.Kinesis.dll", "w26MVy30+lb9r4EjYxNXlvVpiUmhbMCAD5uZo5RjQjsPB/gbyN4PSWgPLYUsYZJnV7b8NciTGroQd8DbAB9c4Q==" },
            { "AWSSDK.SecurityToken.dll", "PeCbaFz+LX2TYDuVakiN/zSX9t2mB+wRh3mcIAJ3jyo/9f6MTFmCk60mNiBYXQUtcNTHW+meq70kW8+9ytiSlA==" },
            { "CaslSDK.dll", "emxXHdYW8A6T4JONPiHYe2zQ9IkF3A1VkHJgPhZPaFIJlQf5HCeiaShEGndvLSC+SQj1sRGGrz+xtqAiCT39+Q==" },
            { "HPAExternalAppLib.dll", "ZxQzULMi04C17ediXKwokhGOv7zjSi7H/3LPDoAs4SCSFvpKH5jOAje3T8H3Ishdt4DVcH4LP7B7UalzXy+zvg==" },
            { "HPCaaSClientLib.dll", "u+zseKhbvLjqwzNrLkvo6Zc/lz1g0Edb+XP/90ZtfvewnVaDcBir3CoqDD7TIzuGsSsAFaGlRsIHIn+D6nRrfA==" },
            { "HPExtAppFrameworkLibrary.dll", "PpevzdHz1cC/Z7HCNXSzt+hgNoo8dfWux8au+z7FkTT8t4I6fDUsVwqFjDOGgFowx5Dp9yHIu/Nf3enNKW6kXg==" },
            { "HPGraphicsAnalytics.dll", "hDaZXgiZ5CvEVp9DLfCfENHtGoQJEz8TLfngG3Xv1hzvQ0s4vdYSkXAS2u9GWlgnRaC+bZNpegs696lE6qcqJQ==" },
            { "HPNetworkProxy.dll", "8yr/6PbKf0aFHbqsuv5OkbpPnyiHOtZjtqMKl83lWjr/7Xt4brD4hZtj4Ggh3vGLfHxzwjuN3NOTLxADCv7pVw==" },
            { "HPTechpulseClientLib.dll", "kJzefMUE8GGtpWJd46JuKuZOVPlgWxPgiFah9IJhfGMctsPHfkYbato3CG+r+ecDnmhcAdR+SgQ9K5JY+R0P/w==" },
            { "log4net.dll", "DeYXcaku5xRw5RvM9m06OcEFriPWDnPY5OfUQTXf9MjR3d/5u7a+cv8IPVHHhOXKgppq3v7of9kB0t5Y2w3bAw==" },
            { "MathNet.Numerics.dll", "GZxai5xvbDJMb9Ay94P2xhJ4uhPpPH1p2Q93bUH4fOiUolAZezj5QgOqmvZ4hOWN1n705YAvGuaRkG5PNz/2zg==" },
            { "Microsoft.IdentityModel.JsonWebTokens.dll", "4fjAsddwGpHJMroGATPcpb2y3XU8brCJ3tzRE+JB5CGB3KPFx4qWqSSMXRWdwisviwIAgB8bSk9e3oERGD7Yhw==" },
            { "Microsoft.IdentityModel.Logging.dll", "NebRlBu9jFIdBLFgScfK1a/yyAYulIZJPsSWfqaPF3+OLuFJQyZeRsHCXzCgInlkaJ6f4FZOw+HTkyVv2SwMOw==" },
            { "Microsoft.IdentityModel.Tokens.dll", "bueT+myDHVRmSnIq1X3NAz5b0sH7G75IKdlI6h3I1LvAcVZHHld6oJA/BHHXnzDfOTtcx0fJ9WvBVHZ7qDAxLw==" },
            { "Microsoft.Win32.Registry.dll", "glKr5kxnhj2eTHDoIPDGnFF7hniktME6Q2EYvCduXyHoRSK5NWbAvACe/8slHtZ728YOSQer6i8ztr43ZOKNHQ==" },
            { "Newtonsoft.Json.dll", "Vut/BwkpsjlkLatylTfd4sIoe9uFKtnoC1NYx0sUvCst3tkQ0OO2ME6ifrWH5fGdsKkuHLrmpw+yC07wUFfkrA==" },
            { "SmbiosSDK.dll", "weD88Xrx+UdTiB7nPPqPUaOe4syK7AQtNuiXL3GXT0C9Vyv52DpBJrPode30KdGMAQH32XLQDDjDl2qeB3G9Gg==" },
            { "System.Data.SQLite.dll", "q2+wVoekXN3c06J41sDY6hVYfidxihAMjiKqQATYbP9KhrTVxk+C4MBhhMfPdywoa4rCwtxGXRi72mN7mezVqA==" },
            { "System.IdentityModel.Tokens.Jwt.dll", "zIsCypd2BMIdecOSJf/ccEv1UyvquY4sL4WGcBwQ+cFGJnz9AXKqkLcoumXNtOjtUqLJ1WuYMQFcIFz3041oYQ==" },
            { "System.Net.Http.dll", "UwDTk2XoSmcBCuTCgtfgUXJWMRmvuE3BsGECF2g8fREIA67wKUUDSpOSYvan7PYptSwOk8HNY9Usp6Oz5ge7fQ==" },
            { "System.Runtime.CompilerServices.Unsafe.dll", "RBYQ0rn4QdJUlNfIIiLQfh1EOw2gfwz3NcJeyC9szpmj8yNocq7DjMTfd55hXSJGlmYGbM7+1/51mC7vraRjlg==" },
            { "Techpulse.IoT.Device.dll", "hUIp/wirjzawRb7gF9pcTRNjtRtyYYuCDTqqtgsPE61U80lNMpzHIfoDxa7fwza4JOZmjyaVQ9fIJ92aBG4uRA==" },
            { "TouchpointAnalyticsClientAPI.dll", "kwYeL3qgtNCQhRhORBFjdj7TYOi/ugwaUpH/l0GFa51FVdidn+rWWRaNaHdwCyJPxd+XpCoqwiEDX5WwaVQV4g==" },
            { "TouchpointAnalyticsClientCommons.dll", "vIX4LnN5OrPNsMgCk4TsgfqtZwSUrA8OI4+5mNKGWXn0kbI7+RMs/mAJfAWMKfzA3WH6XzZAKWiJ5rV/+UAw3A==" },
            { "WMISDK.dll", "mWYy2ay5PcX298SE3F05uCL2y3/b/RO2P0AJnfiG3VAlx/wLXY7RMLz6ZrxA3gyGHyO96DedHzRPNm7fEqxLHw==" }
        };

        /// <summary>
        /// The log facility
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientMain));
        #endregion Const fields

        #region Private fields
        /// <summary>
        /// The single instance mutex
        /// </summary>
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// The is system shutting down
        /// </summary>
        private static bool? enableIsSystemShuttingDown = null;
        #endregion Private fields

        #region Constructors
        /// <summary>
        /// Initializes static members of the <see cref="TouchpointAnalyticsClientMain"/> class.
        /// </summary>
        static TouchpointAnalyticsClientMain()
        {
            // These handlers are set in the static constructor, which runs before Main, so they
            // are active before the hash check or any bundled library can fail to load or throw.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
            // Threads that do not set their own culture format with the invariant culture, which
            // covers the "g" dates in GetAssemblyInfo.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            // The rule grants the World SID full control, so processes under other accounts can
            // open and wait on the same mutex.
            MutexAccessRule mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            // The "Global\" prefix makes the name visible across sessions; initiallyOwned is false
            // and createdNew is discarded, so ownership is decided only by the WaitOne call in
            // Main.
            singleInstanceMutex = new Mutex(false, "Global\\IXVEVO Touchpoint Analytics Client Multiple Instance Blocker", out _, mutexSecurity);
        }
        #endregion

        #region Callbacks

        /// <summary>
        /// Defines the entry point of the application.
        /// </summary>
        /// <param name="args">The arguments.</param>
        private static void Main(string[] args)
        {
            // The hash checks look for each listed file next to the executing assembly, whereas
            // AssemblyResolveHandler searches under the AppDomain ApplicationBase.
            string dir = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
            // A null args becomes an empty list, so the Contains and FindIndex calls below never
            // see null.
            var argumentList = new List<string>(args ?? new string[] { });

            // Version 6.1 selects WIN7_DLL_HASHES and in-process SHA-512 hashing; any other
            // version uses DLL_HASHES and CatHashHelper.
            bool isWin7Device = Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;
            if(isWin7Device)
            {
                LOG.DebugFormat("Win-7 OS device found.");
            }
            else
            {
                LOG.DebugFormat("Higer than Win-7 OS device found.");
            }

            // With --uninstall or --prepare-update anywhere in the arguments, the whole check is
            // skipped, so those tasks still run when installed files no longer match the tables.
            if (!argumentList.Contains("--uninstall") && !argumentList.Contains("--prepare-update"))
            {
                // HASHES validation must be done first.
                // We don't want to throw a different error or have any unexpected behavior if one of the assemblies is invalid or tampered.
                var dict = isWin7Device ? WIN7_DLL_HASHES : DLL_HASHES;
                dict = dict ?? new Dictionary<string, string>();
                IEnumerable<KeyValuePair<string, string>> dlls = dict;
                LOG.Debug($"Input file count :: [{dict.Count}]");
                LOG.Debug($"Input Data :: [{string.Join(", ", dict)}]");
                foreach (KeyValuePair<string, string> dll in dlls ?? Enumerable.Empty<KeyValuePair<string, string>>())
                {
                    // In the 6.1 branch a missing file makes File.ReadAllBytes throw outside any
                    // try, so the exception reaches CurrentDomain_UnhandledException instead of
                    // the invalid-assembly path.
                    var path = Path.Combine(dir, dll.Key);
                    bool isValid = true;
                    if (isWin7Device)
                    {
                        // The whole file is hashed and the Base64 result is compared with an
                        // ordinal, case-sensitive string comparison, so a change to any byte
                        // yields a mismatch.
                        using (var shaM = new SHA512Managed())
                        {
                            // Note:
                            // String conversion of byte-array must happen with old function
                            // So that cohabitation works fine.
                            // Update ValidateHash(Base64)/ValidateHash(Byte) both one by one.
                            var calculatedHash = Convert.ToBase64String(shaM.ComputeHash(File.ReadAllBytes(path)));
                            if (calculatedHash != dll.Value)
                            {
                                isValid = false;
                            }
                        }
                    }
                    else
                    {
                        // Any exception from CatHashHelper.Validate is logged and treated as a
                        // failed check, so this branch ends in the invalid-assembly path rather
                        // than a crash.
                        try
                        {
                            isValid = CatHashHelper.Validate(dll, path);
                        }
                        catch (Exception e)
                        {
                            LOG.Debug($"Error for {dll.Key} :: {e}");
                            isValid = false;
                        }
                    }

                    // A failed log4net.dll check only deletes the file and lets the loop continue.
                    // Any other failed file logs both hashes, writes a FATAL file and exits with
                    // INVALID_ASSEMBLY.
                    if (!isValid)
                    {
                        // This is a temporary patch to allow old versions of log4net without the hashes to run
                        if (path.EndsWith("log4net.dll", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        {
                            File.Delete(path); //remove the log4net old library because between Client versions the size is the same, but the PublicKey is different, that could cause an error when we copy the new one.
                        }

                        if (!path.EndsWith("log4net.dll", StringComparison.OrdinalIgnoreCase))
                        {
                            // The actual hash is read from CatHashHelper.ActualFileHash, the value
                            // that helper holds.
                            LOG.DebugFormat(dll.Key + " :: Expected-HASH : '" + dll.Value + "', Actual-HASH : '" + CatHashHelper.ActualFileHash + "'");
                            WriteLog("Invalid or tampered assembly: " + path, 99);
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.INVALID_ASSEMBLY, true);
                        }
                    }
                }
            }

            // Logging and config setup run the bundled libraries' code, so they come after the
            // hash validation; until then only the FATAL file reports a failed check.
            CryptoUtils.InitEnigmaAlgorithm();
            // InitializeLog comes before InitLocalConfig so config processing can log;
            // InitializeLogWithFilter below applies whatever the cloud configuration changes.
            TaLogManagement.InitializeLog();
            InitLocalConfig();
            var productCode = new global::TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.MSIProductCode().GetTaClientProductcodeOnExeStart(3);
            LOG.Debug("IXVEVO Touchpoint Analytics Client Product-Code :: [" + productCode + "] args :: " + string.Join(" ", args));

            // Pinning and inclusion validation are set up before InitCloudConfig, the first step
            // here that makes the cloud download attempt.
            CertificateWebRequestHelper.ManagePinset((int)ValidationStrategy.InclusionValidation);
            CertificateWebRequestHelper.EnableValidationRequests(ValidationStrategy.InclusionValidation);

            InitCloudConfig();
            //Need to re-initialize as new configuration can bring different value for log
            TaLogManagement.InitializeLogWithFilter();

            // Runs for every invocation, including the install, uninstall and update tasks below,
            // because it comes before the argument branches.
            UpdateCachedInfo();

            // Only the first matching flag in this chain runs. For example, "--install
            // --uninstall" runs Install and never reaches Uninstall.
            if (args != null)
            {
                if (argumentList.Contains("--install"))
                {
                    // Every "--install" entry is removed and the rest, such as "--set-account
                    // name", is passed to Install unchanged. UpdateAccountNameIfNeeded then sees
                    // the full list.
                    CommandLineStandaloneTasks.Install(argumentList.Where(s => s != "--install").ToArray());
                    UpdateAccountNameIfNeeded(argumentList);

                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--uninstall"))
                {
                    CommandLineStandaloneTasks.Uninstall();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--prepare-update"))
                {
                    CommandLineStandaloneTasks.PrepareUpdate();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--finalize-update"))
                {
                    // Like the install branch, FinalizeUpdate gets the arguments without its own
                    // flag, and the account name is applied afterwards from the full list.
                    CommandLineStandaloneTasks.FinalizeUpdate(argumentList.Where(s => s != "--finalize-update").ToArray());
                    UpdateAccountNameIfNeeded(argumentList);
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--farewell"))
                {
                    FarewellTask.Begin();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
            }

            // Don't let multple instance of App to run simulatanously
            if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, true))
            {
                // WaitOne with a zero timeout tests ownership without blocking. It returns false
                // when another process already holds the global mutex, and this process then exits
                // with ALREADY_RUNNING.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.ALREADY_RUNNING);
            }

            // On the normal start path "--set-account" is still honoured. For example, arguments
            // ["--set-account", "acme"] set the name and exit with SUCCESS, so Program never runs.
            UpdateAccountNameIfNeeded(argumentList);

            Program programStartClient = new Program(args: args);
            programStartClient.Run();

            // The release happens on the same thread that acquired the mutex in WaitOne, which
            // Mutex.ReleaseMutex requires.
            singleInstanceMutex.ReleaseMutex();
        }

        /// <summary>
        /// Initialize incident management service
        /// </summary>
        private static void InitIncidentMgtService()
        {
        }

        private static void InitDatabaseMgtService()
        {
            try
            {
                // Any exception from the orchestrator is reduced to its message in a warning and
                // does not propagate.
                DatabaseManagementOrchestrator.Instance.LoadAndExecute();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error while Initialize {nameof(DatabaseManagementOrchestrator)}. Exception :: {ex.Message}");
            }
        }

        private static void InitDatValve()
        {
            try
            {
                // Only writes a debug message, and the empty catch discards any exception from
                // that logging call.
                LOG.Debug("Disable Data-Value feature");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called if the Assembly being loaded is not found. <br />
        /// Looks for [AssemblyName].dll in the Providers folder of the application base (provider assemblies only), <br />
        /// then in the platform folder (x64 or Win32) of the application base.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The Assembly that caused the error</param>
        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs e)
        {
            string dllName = e.Name.Split(',')[0] + ".dll";

            string providersPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Providers");
            // The test is a case-sensitive substring match on the file name. For example,
            // "DataProvider.dll" is looked up in the Providers folder first, and a load failure
            // there falls through to the platform folder.
            if (dllName.Contains("Provider"))
            {
                string providerPath = Path.Combine(providersPath, dllName);
                if (File.Exists(providerPath))
                {
                    try
                    {
                        return AssemblyHelper.LoadHPSignedFrom(providerPath);
                    }
                    catch
                    {
                        /*Next strategy*/
                    }
                }
            }

            // The subfolder follows the process bitness, not the OS: a 32-bit process on a 64-bit
            // OS still searches Win32.
            var platformPath = Environment.Is64BitProcess ? "x64" : "Win32";
            string assemblyPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, platformPath), dllName);

            if (!File.Exists(assemblyPath))
            {
                // Returning null tells the runtime this handler could not resolve the assembly, so
                // the original load failure surfaces to the requester.
                return null;
            }

            // Unlike the provider branch, an exception from LoadHPSignedFrom here is not caught
            // and leaves the handler.
            return AssemblyHelper.LoadHPSignedFrom(assemblyPath);
        }

        private static void UpdateAccountNameIfNeeded(List<string> argumentList)
        {
            if (argumentList.Contains("--set-account"))
            {
                // Contains returned true, so FindIndex yields the index of the first
                // "--set-account" and is never -1.
                int argumentIndex = argumentList.FindIndex(delegate (string argument)
                {
                    return argument == "--set-account";
                });
                // The value must follow the flag. For example, ["--install", "--set-account"]
                // gives index 1, and 1 + 1 >= 2 leads to Exit with SET_ACCOUNT_INCORRECT_ARGUMENT.
                if (argumentIndex + 1 >= argumentList.Count)
                {
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SET_ACCOUNT_INCORRECT_ARGUMENT);
                }
                CommandLineStandaloneTasks.SetAccountName(argumentList[argumentIndex + 1]);
                // With more arguments, such as ["--install", "--set-account", "acme"] (count 3),
                // no exit happens here and the caller's own Exit ends the task.
                if (argumentList.Count == 2)
                {
                    // Altough --set-account is a valid option and can be used along with --install, this is the safest way I could find to assure we only call Exit once
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
            }
        }

        /// <summary>
        /// Event handler for Resource Resolve, so it doesn't freeze when resource was not found
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="args">Unused</param>
        /// <returns>Always Null</returns>
        private static Assembly CurrentDomain_ResourceResolve(object sender, ResolveEventArgs args)
        {
            // ResourceResolve is raised when a requested manifest resource cannot be found. The
            // message names the resource and the requesting assembly, which may be null.
            string message = string.Format("Unable to link to a resource. Application will terminate immediately.\n" +
                                "Resource name: {0}, requested by {1}",
                                args.Name, args.RequestingAssembly);

            // The message is written to both the FATAL file and the Windows event log, so it is
            // recorded even if log4net was never initialized.
            WriteLog(message, (int)WindowsEventCodes.HpLogUnresolvedResource);
            EventLogUtils.WriteEntryInEvents(message,
                                             EventLogEntryType.Error,
                                             WindowsEventCodes.HpLogUnresolvedResource,
                                             nameof(WindowsEventCodes.HpLogUnresolvedResource),
                                             EventLogEntryType.Error);
            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNRESOLVED_RESOURCE);
            return null;
        }

        /// <summary>
        /// Event handler for unhandled exceptions, so it doesn't freeze in case of error
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">The event arguments, which contain the exception object</param>
        [HandleProcessCorruptedStateExceptions]
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The message records whether the runtime is already terminating, followed by the full
            // exception chain from GetExceptionText.
            var message = "Unhandled Exception. Application will terminate immediately.\r\n\r\n" + string.Format("Is terminating: {0}\r\n", e.IsTerminating) + GetExceptionText((Exception)e.ExceptionObject);

            WriteLog(message, (int)WindowsEventCodes.HpLogUnhandledException);
            EventLogUtils.WriteEntryInEvents(message,
                                             EventLogEntryType.Error,
                                             WindowsEventCodes.HpLogUnhandledException,
                                             nameof(WindowsEventCodes.HpLogUnhandledException),
                                             EventLogEntryType.Error);
            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNHANDLED_EXCEPTION);
        }

        /// <summary>
        /// Recursive method to retrieve exceptions, inner exceptions and other data about an exception.
        /// </summary>
        /// <param name="ex">Any C# exception</param>
        /// <returns>A string containing all the information gathered about the exception</returns>
        private static string GetExceptionText(Exception ex)
        {
            // TargetSite is null for an exception that was never thrown, so the report then
            // describes the executing assembly instead.
            var assemblyException = ex.TargetSite?.Module?.Assembly ?? Assembly.GetExecutingAssembly();

            // Each level appends its assembly block, type and message, so an exception with two
            // inner exceptions yields three ASSEMBLY/EXCEPTION sections.
            var text = "\r\nASSEMBLY\r\n" + GetAssemblyInfo(assemblyException) +
                "\r\nEXCEPTION\r\n" + string.Format("Type: {0}\r\n", ex.GetType()) + "Message: " + ex.Message + "\r\n";
            // For COM failures the ErrorCode HRESULT is added, because the message alone often
            // does not identify the error.
            var exception = ex as System.Runtime.InteropServices.COMException;
            if (exception != null)
                text += string.Format("COMException Error Code: {0}\r\n", exception.ErrorCode);
            if (ex.StackTrace != null)
                text = text + "Stack trace:\r\n" + ex.StackTrace + "\r\n";
            // Recursion follows only InnerException, so for an AggregateException only its first
            // inner exception is reported.
            if (ex.InnerException != null)
                text = text + "- INNER EXCEPTION -\r\n" + GetExceptionText(ex.InnerException);

            return text;
        }

        /// <summary>
        /// Retrieves information about the Assembly in question.
        /// </summary>
        /// <param name="assembly">The assembly that we are getting information from.</param>
        /// <returns></returns>
        private static string GetAssemblyInfo(Assembly assembly)
        {
            // File times and the file version are read from assembly.Location on disk, not from
            // the loaded image.
            var info = new FileInfo(assembly.Location);
            return "Name: " + assembly.GetName().Name +
                "\r\nLocation: " + assembly.Location +
                "\r\n" + string.Format("Assembly version: {0}\r\n", assembly.GetName().Version) +
                "File version: " + FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion +
                "\r\nCreation date: " + info.CreationTime.ToString("g") +
                "\r\nLast modified date: " + info.LastWriteTime.ToString("g") + "\r\n";
        }

        private static void WriteLog(string message, int errorCode)
        {
            StreamWriter sw = null;
            try
            {
                // The name carries the time to the second under CommonApplicationData, and the
                // writer opens in append mode, so two reports in the same second go into the same
                // file.
                string logFilePath = string.Format(@"{0}\IXVEVO\IXVEVO Touchpoint Analytics Client\FATAL-{1:dd-MM-yyyy H-mm-ss}.err", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DateTime.Now);
                FileInfo logFile = new FileInfo(logFilePath);
                // The directory is created on first use, because this can run before any installer
                // or logging setup has made it.
                if (logFile != null && logFile.Directory != null && !logFile.Directory.Exists)
                {
                    logFile.Directory.Create();
                }
                sw = new StreamWriter(logFilePath, true);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("error-code :: {0}", errorCode));
                sb.AppendLine("message :: " + message);
                sw.WriteLine(sb.ToString());
            }
            catch (Exception)
            {
                // Any failure, such as missing rights, is swallowed so that crash reporting cannot
                // throw again. The finally block still disposes the writer.
                return;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Dispose();
                }
            }
        }

        /// <summary>
        /// Initialize configs local file parsing
        /// </summary>
        private static void InitLocalConfig()
        {
            try
            {
                // The Attach calls come before ProcessLocalConfig, so the plugin orchestrator, the
                // feature toggles and the configuration file are all attached when local
                // processing runs.
                TaConfigurationFile configurationFile = TaConfigurationFile.Instance;
                configurationFile.Attach(PluginDataProviderOrchestrator.Instance);
                configurationFile.Attach(FeatureToggleManager.Instance);

                TaConfigDownloader configDownloader = TaConfigDownloader.Instance;
                configDownloader.Attach(configurationFile);

                configDownloader.ProcessLocalConfig();
            }
            catch (Exception ex)
            {
                // A failure is only logged, and Main goes on to certificate and cloud setup
                // whether or not local config was processed.
                LOG.Warn($"Unable to {nameof(InitLocalConfig)} :: {ex.Message}");
            }
        }

        private static void UpdateCachedInfo()
        {
            try
            {
                // Each updater has its own try, so one that throws is logged and the following
                // ones still run. The outer catch covers building the list.
                var listUpdaters = new List<IUpdateCachedInformation>();

                // Serial Number      
                listUpdaters.Add(new CachedUpdater.UpdateDeviceSerialHandler());

                foreach (var updater in listUpdaters)
                {
                    try
                    {
                        var isSuccess = updater.ProcessUpdate();
                        LOG.Info($"[{updater?.GetType()?.Name}] cached data updated :: {isSuccess}");
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Error in updating cached data :: {updater?.GetType()?.Name}. Exception :: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error in {nameof(UpdateCachedInfo)}. Exception :: {ex.Message}");
            }
        }

        /// <summary>
        /// Initialize configs cloud download.
        /// </summary>
        private static void InitCloudConfig()
        {
            // Any exception from these steps is logged as a warning and startup continues. A throw
            // in ProcessCloudConfig skips DisableConfigDownloader, because that call is in the
            // same try.
            try
            {
                TaConfigDownloader configDownloader = TaConfigDownloader.Instance;
                configDownloader.Attach(TaConfigurationFile.Instance);

                configDownloader.ProcessCloudConfig();

                // Disable cloud sync after download attempt with configDownloader.ProcessCloudConfig()
                // It should not try to sync again cloud to access config again in one session of client.
                configDownloader.DisableConfigDownloader();
            }
            catch (Exception ex)
            {
                LOG.Warn($"Unable to {nameof(InitCloudConfig)} :: {ex.Message}");
            }
        }
        #endregion Callbacks
    }
}
