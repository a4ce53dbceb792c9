/*
 * Builds the final process list for a Windows process monitor payload from JSON aggregate events.
 * The constructor flattens the property values of every input object into one token list.
 * GetFinalPayload takes the top ten by the memory metric and by the CPU metric, writes each list's
 * rank into the tokens, then adds whitelisted processes not yet present and drops repeated tokens.
 * Ranks are written into the shared input tokens, so the returned tokens and _inputs are the same
 * objects. Errors in each step are logged at debug level and yield an empty or partial list
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    public class WindowsProcessMonitorFinalPayloadHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsProcessMonitorFinalPayloadHelper));

        private const string topMemMetricName = "8";
        private const string topCpuMetricName = "13";
        private const string topMemMetricRank = "12";
        private const string topCpuMetricRank = "17";
        private const string processIdentifier = "4";

        private readonly List<JToken> _inputs;

        public WindowsProcessMonitorFinalPayloadHelper(IEnumerable<JObject> input)
        {
            // Each JObject contributes its property values, e.g. {"a":{...},"b":{...}} gives two
            // tokens; a null input gives an empty list.
            _inputs = input?.Select(item => item.Values())?.SelectMany(item => item)?.ToList() ?? new List<JToken>();
        }

        public List<JToken> GetFinalPayload()
        {
            // Each list holds at most ten tokens, each with a positive value for its metric.
            List<JToken> processesTopMem = GetAggEventJObjectOrderBy(_inputs, topMemMetricName) ?? new List<JToken>();
            List<JToken> processesTopCpu = GetAggEventJObjectOrderBy(_inputs, topCpuMetricName) ?? new List<JToken>();

            List<JToken> processes = new List<JToken>();
            // Each top list is ranked on its own metric; the rank properties are written into the
            // JTokens themselves, so a process in both lists carries both ranks.
            processes.AddRange(UpdateAggEventRank(processesTopMem, topMemMetricName, topMemMetricRank) ?? new List<JToken>());
            processes.AddRange(UpdateAggEventRank(processesTopCpu, topCpuMetricName, topCpuMetricRank) ?? new List<JToken>());

            // considering only unique entries.
            processes.AddRange(GetTaTmProcesses(processes) ?? new List<JToken>());
            // A token in both top lists was added twice as the same instance, so it is kept once.
            return processes?.Distinct()?
                .ToList();
        }

        public List<JToken> GetTaTmProcesses(List<JToken> processesCollected)
        {
            List<JToken> tatmProcesses = new List<JToken>();
            try
            {
                var whitelistedTaTmProcess = GetTaTmWhitelistedProcesses() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                LOG.Debug($"ta/tm whitelisted processes :: {string.Join(", ", whitelistedTaTmProcess)}");
                // An empty or missing configured list adds no extra processes.
                if (whitelistedTaTmProcess.Count <= 0)
                {
                    return new List<JToken>();
                }

                var processesAlreadyCollected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var alreadyCollectedLoopItems = processesCollected ?? new List<JToken>();
                // First pass gathers the trimmed names of processes already in the top lists,
                // skipping blank names; the HashSet is locked because the parallel loop adds to it
                // from several threads.
                Parallel.ForEach(alreadyCollectedLoopItems, item =>
                {
                    var name = (item[processIdentifier]?.ToString() ?? string.Empty).Trim();

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        return;
                    }

                    lock (processesAlreadyCollected)
                    {
                        processesAlreadyCollected.Add(name);
                    }
                });

                // Second pass only reads that set and adds an input whose trimmed name is
                // whitelisted and not already collected, ignoring case, e.g. " SVC " with
                // whitelist {"svc"}; the parallel loop leaves the order of added tokens
                // unspecified.
                Parallel.ForEach(_inputs ?? Enumerable.Empty<JToken>(), item =>
                {
                    var name = (item[processIdentifier]?.ToString() ?? string.Empty).Trim();

                    // do not consider already collected process, avoid add duplication
                    if (processesAlreadyCollected.Contains(name))
                    {
                        return;
                    }

                    if (!whitelistedTaTmProcess.Contains(name))
                    {
                        return;
                    }

                    lock (tatmProcesses)
                    {
                        tatmProcesses.Add(item);
                    }
                });
            }
            catch (Exception exc)
            {
                LOG.Debug($"Error occurs while order by Aggregate Data Exception : {exc}");
            }
            return tatmProcesses;
        }

        private HashSet<string> GetTaTmWhitelistedProcesses()
        {
            // Reads the configured list of process names; the set matches them ignoring case.
            var configValue = TaConfigurationFile.Instance.ReadList<string>("windowsProcessMonitor.v1.tatmProcesses") ?? new List<string>();
            return new HashSet<string>(configValue, StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Method to etrecive top values based on given metric.
        /// </summary>
        private List<JToken> GetAggEventJObjectOrderBy(List<JToken> aggEventJObject, string orderByProperty1, int count = 10)
        {
            // final list.
            List<JToken> agGEventJObjectList = new List<JToken>();

            // Sorting and Take happen before the zero filter, so with 8 non-zero and 4 zero values
            // the top ten holds 8 non-zero and 2 zeros, and 8 remain after filtering.
            try
            {
                // get new list of top values based on orderbyproperty.
                agGEventJObjectList.AddRange(aggEventJObject
                    .OrderByDescending(item => item[orderByProperty1])
                    .ToList()
                    .Take(count)
                    .ToList());

                // exclude 0 values from list.
                if (agGEventJObjectList != null && agGEventJObjectList.Count > 0)
                {
                    // If this conversion throws, e.g. on a non-numeric value, the unfiltered top
                    // list already stored is returned.
                    agGEventJObjectList = agGEventJObjectList
                    .Where(item => Convert.ToDouble(item[orderByProperty1]) > 0)
                    .ToList();
                }
            }
            catch (Exception e)
            {
                LOG.Debug($"Error occurs while order by Aggregate Data Exception : {e}");
            }
            return agGEventJObjectList;
        }

        private List<JToken> UpdateAggEventRank(List<JToken> aggEventJObject, string orderByProperty1, string inclueProperty)
        {
            // final list.
            var agGEventJObjectList = new List<JToken>();

            try
            {
                // A null or empty list returns an empty list.
                int totalUserCount = aggEventJObject?.Count ?? 0;
                if (totalUserCount <= 0)
                {
                    //return empty list.
                    return agGEventJObjectList;
                }

                // Sorted again by the metric so ranks follow it: CPU values 50, 30 and 20 get
                // ranks 1, 2 and 3.
                aggEventJObject = aggEventJObject
                    .OrderByDescending(item => item[orderByProperty1])
                    .ToList()
                    .Take(aggEventJObject.Count)
                    .ToList();

                int userIndex = 1;
                foreach (JToken item in aggEventJObject)
                {
                    if (userIndex <= totalUserCount)
                    {
                        // The rank is written into the token itself, so it also appears in the
                        // matching _inputs entry.
                        item[inclueProperty] = userIndex++;
                    }
                    else
                    { // for additional application limiting rank to -1.
                        item[inclueProperty] = -1;
                    }
                    agGEventJObjectList.Add(item);
                }
            }
            catch (Exception e)
            {
                LOG.Debug($"Error occurs while order by Aggregate Data Exception : {e}");
            }
            return agGEventJObjectList;
        }


    }
}
