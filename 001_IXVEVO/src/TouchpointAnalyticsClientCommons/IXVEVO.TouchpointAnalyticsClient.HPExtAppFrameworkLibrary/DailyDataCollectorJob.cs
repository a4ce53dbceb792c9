using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// The hooks the external apps' daily data collection reaches the client through.
    /// </summary>
    public static class DailyDataCollectorJob
    {
        private static readonly HookSet<IOnDataRequestAction> _onDataRequest = new HookSet<IOnDataRequestAction>(a => a.Action);

        public static void AttachOnDataRequestFunc(IOnDataRequestAction action) => _onDataRequest.Attach(action);

        /// <summary>The first answer of the attached hooks; null when none answers.</summary>
        public static object RequestData(string sender, string key) =>
            _onDataRequest.Invoke(sender, key).FirstOrDefault(r => r != null);
    }
}
