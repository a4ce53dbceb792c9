using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// The hooks external apps reach the client's on-change collection through: an executer attaches itself,
    /// an app calls <see cref="Collect"/>, <see cref="Upload"/>, <see cref="Save"/>, <see cref="RequestData"/>
    /// or <see cref="CloudOperation"/>, and each attached hook of that kind runs.
    /// </summary>
    public static class EventOnDataChangeJob
    {
        private static readonly HookSet<IDataCollectionAction> _onCollect = new HookSet<IDataCollectionAction>(a => a.Action);
        private static readonly HookSet<IDataUploadAction> _onUpload = new HookSet<IDataUploadAction>(a => a.Action);
        private static readonly HookSet<IDataSaveAction> _onSave = new HookSet<IDataSaveAction>(a => a.Action);
        private static readonly HookSet<IOnDataRequestAction> _onDataRequest = new HookSet<IOnDataRequestAction>(a => a.Action);
        private static readonly HookSet<ICloudOperationAction> _onCloudOperation = new HookSet<ICloudOperationAction>(a => a.Action);

        public static void AttachOnCollectFunc(IDataCollectionAction action) => _onCollect.Attach(action);

        public static void AttachOnUploadFunc(IDataUploadAction action) => _onUpload.Attach(action);

        public static void AttachOnSaveFunc(IDataSaveAction action) => _onSave.Attach(action);

        public static void AttachOnDataRequestFunc(IOnDataRequestAction action) => _onDataRequest.Attach(action);

        public static void AttachOnCloudOperationFunc(ICloudOperationAction action) => _onCloudOperation.Attach(action);

        public static void DetachOnCloudOperationFunc(ICloudOperationAction action) => _onCloudOperation.Detach(action);

        public static void Collect(string sender, IEnumerable<string> dataClasses) => _onCollect.Invoke(sender, dataClasses);

        /// <summary>True when every attached hook uploaded the data (and one at least is attached).</summary>
        public static bool Upload(string sender, Dictionary<string, IEnumerable<JObject>> data) =>
            _onUpload.Invoke(sender, data).AllTrue();

        public static bool Save(string appName, Dictionary<string, IEnumerable<JObject>> data) =>
            _onSave.Invoke(appName, data).AllTrue();

        /// <summary>The first answer of the attached hooks; null when none answers.</summary>
        public static object RequestData(string sender, string key) =>
            _onDataRequest.Invoke(sender, key).FirstOrDefault(r => r != null);

        public static bool CloudOperation(string name, string jobId, string jsonContent) =>
            _onCloudOperation.Invoke(name, jobId, jsonContent).AllTrue();
    }
}
