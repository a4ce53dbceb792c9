using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// The hooks external apps that run cloud jobs reach the client through (an executer of the client attaches itself, an
    /// app calls <see cref="Upload(string, Dictionary{string, IEnumerable{JObject}})"/>, <see cref="Collect"/>,
    /// <see cref="SendJobResponse"/>, ... and each attached hook of that kind runs), and the apps' job executers and plug-in
    /// command executers the client runs (public classes implementing <see cref="IJobServiceExecuterAction"/> or
    /// <see cref="IPluginCommandExecuterAction"/> in the libraries under the ExternalApps data folder, found on first use).
    /// </summary>
    public class EventOnJobServiceJob
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventOnJobServiceJob));
        private static readonly HookSet<IOnDataRequestAction> _onDataRequest = new HookSet<IOnDataRequestAction>(a => a.Action);

        private readonly HookSet<IDataUploadAction> _onUpload = new HookSet<IDataUploadAction>(a => a.Action);
        private readonly HookSet<IDataUploadActionV2> _onUploadV2 = new HookSet<IDataUploadActionV2>(a => a.Action);
        private readonly HookSet<IDataCollectionAction> _onCollect = new HookSet<IDataCollectionAction>(a => a.Action);
        private readonly HookSet<IProcessJobResponseAction> _onJobResponse = new HookSet<IProcessJobResponseAction>(a => a.Action);
        private readonly HookSet<ICloudOperationAction> _onCloudOperation = new HookSet<ICloudOperationAction>(a => a.Action);
        private readonly HookSet<IPluginCommandRegisterAction> _onPluginCommand = new HookSet<IPluginCommandRegisterAction>(a => a.Action);
        private readonly HookSet<IScheduledJobPluginAction> _onScheduleJobResponse = new HookSet<IScheduledJobPluginAction>(a => a.SendPluginResponseAction);
        private readonly HookSet<IScheduledJobPluginAction> _onScheduleJobDelete = new HookSet<IScheduledJobPluginAction>(a => a.DeleteShadowAction);

        private readonly object _executersLock = new object();
        private Dictionary<string, IJobServiceExecuterAction> _jobExecuters;
        private Dictionary<string, IPluginCommandExecuterAction> _commandExecuters;

        private EventOnJobServiceJob()
        {
        }

        public static EventOnJobServiceJob Instance { get; } = new EventOnJobServiceJob();

        /// <summary>Attaches the upload hook, and its job upload hook too when it has one (<see cref="IDataUploadActionV2"/>).</summary>
        public void AttachOnUploadFunc(IDataUploadAction action)
        {
            _onUpload.Attach(action);
            if (action is IDataUploadActionV2 v2) _onUploadV2.Attach(v2);
        }

        public void DetachOnUploadFunc(IDataUploadAction action)
        {
            _onUpload.Detach(action);
            if (action is IDataUploadActionV2 v2) _onUploadV2.Detach(v2);
        }

        public void AttachOnCollectFunc(IDataCollectionAction action) => _onCollect.Attach(action);

        public void DetachOnCollectFunc(IDataCollectionAction action) => _onCollect.Detach(action);

        public void AttachJobResponseFunc(IProcessJobResponseAction action) => _onJobResponse.Attach(action);

        public void DetachJobResponseFunc(IProcessJobResponseAction action) => _onJobResponse.Detach(action);

        public void AttachOnCloudOperationFunc(ICloudOperationAction action) => _onCloudOperation.Attach(action);

        public void DetachOnCloudOperationFunc(ICloudOperationAction action) => _onCloudOperation.Detach(action);

        public void AttachPluginCommandRegisterFunc(IPluginCommandRegisterAction action) => _onPluginCommand.Attach(action);

        public void DetachPluginCommandRegisterFunc(IPluginCommandRegisterAction action) => _onPluginCommand.Detach(action);

        public void AttachScheduleJobResponseFunc(IScheduledJobPluginAction action) => _onScheduleJobResponse.Attach(action);

        public void DetachScheduleJobResponseFunc(IScheduledJobPluginAction action) => _onScheduleJobResponse.Detach(action);

        public void AttachScheduleJobDeleteShadowFunc(IScheduledJobPluginAction action) => _onScheduleJobDelete.Attach(action);

        public void DetachScheduleJobDeleteShadowFunc(IScheduledJobPluginAction action) => _onScheduleJobDelete.Detach(action);

        /// <summary>An app uploads data; true when every attached hook took it (and one at least is attached).</summary>
        public bool Upload(string sender, Dictionary<string, IEnumerable<JObject>> data) =>
            _onUpload.Invoke(sender, data).AllTrue();

        /// <summary>An app uploads data for the cloud job <paramref name="jobId"/>.</summary>
        public bool Upload(string sender, string jobId, Dictionary<string, IEnumerable<JObject>> data) =>
            _onUploadV2.Invoke(sender, jobId, data).AllTrue();

        /// <summary>An app asks that the data classes be collected and uploaded.</summary>
        public void Collect(string sender, IEnumerable<string> dataClasses) => _onCollect.Invoke(sender, dataClasses);

        /// <summary>An app reports the state (and result) of the cloud job <paramref name="id"/>.</summary>
        public bool SendJobResponse(string name, string id, string state, string result) =>
            _onJobResponse.Invoke(name, id, state, result).AllTrue();

        public bool CloudOperation(string name, string jobId, string jsonContent) =>
            _onCloudOperation.Invoke(name, jobId, jsonContent).AllTrue();

        /// <summary>An app asks that a command of another app's plug-in command executer be run; the first answer, else null.</summary>
        public object RequestPluginCommand(string callerName, string executerName, string command, string parameters) =>
            _onPluginCommand.Invoke(callerName, executerName, command, parameters).FirstOrDefault(r => r != null);

        /// <summary>An app reports a run of the scheduled job <paramref name="id"/>.</summary>
        public void SendScheduleJobResponse(string name, string id, string state, string result, string jobType) =>
            _onScheduleJobResponse.Invoke(name, id, state, result, jobType);

        /// <summary>An app asks that the scheduled job be scheduled no more.</summary>
        public void DeleteScheduleJob(string jobId, string jobType) => _onScheduleJobDelete.Invoke(jobId, jobType);

        /// <summary>True when a job executer of that name is found.</summary>
        public bool ContainsExternalDLLSet(string executerName) => FindJobExecuter(executerName) != null;

        /// <summary>Runs the job on the executer of that name; false when there is none or it did not start the job.</summary>
        public bool Process(string executerName, string jobPayload)
        {
            IJobServiceExecuterAction executer = FindJobExecuter(executerName);
            if (executer == null)
            {
                LOG.Warn($"No job executer '{executerName}'");
                return false;
            }
            return Invoke(executer.Action, jobPayload) is bool started && started;
        }

        public bool ContainsPluginCommandExecuter(string executerName) => FindCommandExecuter(executerName) != null;

        /// <summary>The answer of the plug-in command executer of that name to the command; null when there is none.</summary>
        public object ExecutePluginCommand(string executerName, string command, string parameters)
        {
            IPluginCommandExecuterAction executer = FindCommandExecuter(executerName);
            if (executer == null)
            {
                LOG.Warn($"No plug-in command executer '{executerName}'");
                return null;
            }
            return Invoke(executer.Action, command, parameters);
        }

        private static object Invoke(Delegate action, params object[] args)
        {
            try
            {
                return action?.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        private IJobServiceExecuterAction FindJobExecuter(string name)
        {
            LoadExecuters();
            return name != null && _jobExecuters.TryGetValue(name, out var executer) ? executer : null;
        }

        private IPluginCommandExecuterAction FindCommandExecuter(string name)
        {
            LoadExecuters();
            return name != null && _commandExecuters.TryGetValue(name, out var executer) ? executer : null;
        }

        // Finds the executers of the external apps' libraries once; a library or class that fails is logged and left out.
        private void LoadExecuters()
        {
            lock (_executersLock)
            {
                if (_jobExecuters != null) return;
                var jobExecuters = new Dictionary<string, IJobServiceExecuterAction>(StringComparer.OrdinalIgnoreCase);
                var commandExecuters = new Dictionary<string, IPluginCommandExecuterAction>(StringComparer.OrdinalIgnoreCase);
                string folder = TouchpointAnalyticsClientConstants.ExternalAppData;
                foreach (string dll in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories) : new string[0])
                {
                    try
                    {
                        foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract))
                        {
                            bool isJobExecuter = typeof(IJobServiceExecuterAction).IsAssignableFrom(type);
                            bool isCommandExecuter = typeof(IPluginCommandExecuterAction).IsAssignableFrom(type);
                            if (!isJobExecuter && !isCommandExecuter) continue;
                            try
                            {
                                object executer = Activator.CreateInstance(type);
                                if (executer is IJobServiceExecuterAction job && !string.IsNullOrWhiteSpace(job.Name)) jobExecuters[job.Name] = job;
                                if (executer is IPluginCommandExecuterAction command && !string.IsNullOrWhiteSpace(command.Name)) commandExecuters[command.Name] = command;
                                LOG.Info($"Job service executer {type.FullName} found in [{dll}]");
                            }
                            catch (Exception ex)
                            {
                                LOG.Warn($"Unable to create the executer {type.FullName} :: {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Unable to load executers from [{dll}] :: {ex.Message}");
                    }
                }
                _commandExecuters = commandExecuters;
                _jobExecuters = jobExecuters;
            }
        }

        public static void AttachOnDataRequestFunc(IOnDataRequestAction action) => _onDataRequest.Attach(action);

        /// <summary>The first answer of the attached hooks; null when none answers.</summary>
        public static object RequestData(string sender, string key) =>
            _onDataRequest.Invoke(sender, key).FirstOrDefault(r => r != null);
    }
}
