/*
 * Runs on-demand data collection for on-change-trigger providers and sends the results on for
 * upload. UpdateOnChangeTriggerDataCollectionSet loads providers for newly configured data-class
 * keys into a shared, case-insensitive map. OnCollectNotification then does three things for each
 * requested data class: it looks up the action model and the mapped provider, collects new values,
 * and saves them to SQLite. It also converts them to JSON and queues them. Only after all classes
 * are handled does it invoke the Kinesis or IoT upload delegate for each queued batch. Every stage
 * checks the collect-permission delegate and logs and swallows exceptions, so callers never see a
 * failure.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Database;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger;
using IXVEVO.TouchpointAnalyticsClient.Commons.OnRequest;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.PartitionKey;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.OnChangeTrigger
{
	public class OnRequestDataCollectionHandler
	{
		/// <summary>
		/// Static, so every handler instance shares it; it guards the provider map against
		/// concurrent update and lookup.
		/// </summary>
		static readonly object _opsMutex = new object();
		readonly ILog LOG;
		/// <summary>
		/// Invoked late-bound through DynamicInvoke, so the arguments passed later must match each
		/// delegate's real signature in count and type; a mismatch throws at call time and is
		/// caught by the surrounding handler.
		/// </summary>
		readonly Delegate _canCollectDelegate;
		readonly LazyFunc<OnRequestDataClassesToCollect> _onRequestDCLazy;
		readonly Delegate _dataUploadToKinesisDelegate;
		readonly Delegate _dataUploadToIoTDelegate;

		/// <summary>
		/// Case-insensitive, so keys differing only in letter case map to one provider.
		/// </summary>
		readonly Dictionary<string, IOnChangeTriggerDataCollection> _onChangeTriggerDataCollectionSet = new Dictionary<string, IOnChangeTriggerDataCollection>(StringComparer.OrdinalIgnoreCase);
		public OnRequestDataCollectionHandler(ILog log,
			Delegate canCollectDelegate,
			LazyFunc<OnRequestDataClassesToCollect> onRequestDCLazy,
			Delegate dataUploadToKinesisDelegate,
			Delegate dataUploadToIoTDelegate)
		{
			LOG = log;
			_canCollectDelegate = canCollectDelegate;
			_onRequestDCLazy = onRequestDCLazy;
			_dataUploadToKinesisDelegate = dataUploadToKinesisDelegate;
			_dataUploadToIoTDelegate = dataUploadToIoTDelegate;
		}

		public bool CanCollect()
		{
			// Unboxes the delegate's result; a null or non-bool return throws, which every caller
			// in this class catches.
			return (bool)_canCollectDelegate.DynamicInvoke();
		}

		public void UpdateOnChangeTriggerDataCollectionSet()
		{
			lock (_opsMutex)
			{
				try
				{
					if (!CanCollect())
						return;

					IEnumerable<string> keys = _onRequestDCLazy.Value.GetKeyValuePairs()?.Select(item => item.Key) ?? new string[] { };
					// Skips keys already mapped so only new providers are loaded; e.g. keys {A, B}
					// with "a" already present loads only B.
					IEnumerable<string> filteredKeys = keys?.Where(key => !_onChangeTriggerDataCollectionSet.ContainsKey(key)) ?? new string[] { };
					IEnumerable<Commons.Provider> providers = new OnChangeTriggerMonitorLoader(filteredKeys).LoadProviders()
						?? new List<Commons.Provider>();

					LOG.Debug($"Provider count for OnChangeTriggerMonitor :: {providers.Count() > 0}");

					foreach (Commons.Provider provider in providers ?? Enumerable.Empty<Commons.Provider>())
					{
						try
						{
							if (provider is null) continue;
							if (string.IsNullOrWhiteSpace(provider.GetType().FullName)) continue;

							if (!(provider is IOnChangeTriggerDataCollection onChangeDataCollectionProvider)) continue;

							// Keyed by the provider's own DataClassKey rather than the requested
							// key; a second provider with the same key replaces the first.
							_onChangeTriggerDataCollectionSet[provider.DataClassKey] = onChangeDataCollectionProvider;

						}
						catch (Exception e)
						{
							LOG.Warn($"Error while UpdateOnChangeTriggerDataCollectionSet for {provider?.Name}. Exception :: {e.Message}");
						}
					}

					LOG.Debug($"UpdateOnChangeTriggerDataCollectionSet done successfully");
				}
				catch (Exception e)
				{
					LOG.Warn("Error while UpdateOnChangeTriggerDataCollectionSet. Exception :: " + e.Message);
				}
			}
		}

		public void OnCollectNotification(string sender, IEnumerable<string> dataClasses)
		{
			// Notifications from the same sender string object run one at a time; different
			// senders can run in parallel.
			lock (sender)
			{
				try
				{
					LOG.Debug("[OnCollect] sender:: " + sender + ", data-class key :: " + string.Join(", ", dataClasses ?? Array.Empty<string>()));
					if (!CanCollect())
					{
						LOG.Debug("[OnCollect] :: Not allowed to collect data. Returning");
						return;
					}

					if ((dataClasses?.Count() ?? 0) <= 0)
					{
						LOG.Debug("[OnCollect] ::Data classes count in 0");
						return;
					}
					List<DataUploadOnCollectionModel> dataUploadOnCollectionModels = new List<DataUploadOnCollectionModel>();

					foreach (string dataClass in dataClasses ?? Enumerable.Empty<string>())
					{
						try
						{
							LOG.Debug("[OnCollect] :: Processing for data class - " + dataClass);
							// This exception is caught by the per-class handler below, which logs
							// it and moves to the next data class.
							if (string.IsNullOrWhiteSpace(dataClass))
								throw new ArgumentNullException($"parameter 'dataClasses' cannot be NULL/Empty");

							// locking on data class, to avoid concurrent writing in SQLite DB
							lock (string.Intern(dataClass))
							{
								LOG.Debug("[OnCollect] :: Lock - " + dataClass);
								// A missing entry and a null model are treated alike: the class is
								// skipped.
								if (!_onRequestDCLazy.Value.TryGetValue(dataClass, out OnRequestDataClassActionModel onRequestDataClassActionModel) || onRequestDataClassActionModel is null)
								{
									LOG.Debug("[OnCollect] :: Did not find - " + dataClass + " in collection set");
									continue;
								}

								// A null or false Allowed flag both skip collection.
								if (onRequestDataClassActionModel?.Allowed != true)
								{
									LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Data collection is not allowed");
									continue;
								}

								IOnChangeTriggerDataCollection onChangeTriggerDataCollection;
								bool found;
								// Takes the shared mutex only for the lookup, so a slow collection
								// does not block UpdateOnChangeTriggerDataCollectionSet. The lock
								// order here is sender, then interned data class, then mutex.
								lock (_opsMutex)
									found = _onChangeTriggerDataCollectionSet.TryGetValue(dataClass, out onChangeTriggerDataCollection);
								if (!found)
								{
									LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Provider not inherited from IOnChangeTriggerDataCollection");
									continue;
								}

								Commons.Provider provider = onChangeTriggerDataCollection as Commons.Provider;

								if (provider is null)
								{
									LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Provider not inherited from IOnChangeTriggerDataCollection");
									continue;
								}

								OnRequestDataClassCollector collector = new OnRequestDataClassCollector();

								LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Calling collect data classes");
								// The StoreInState flag from the action model is handed to the
								// provider's state file, and the provider fills the collector.
								provider.CollectNewDataClasses(new ProviderStateFile(provider.FindStateFileForProvider(),
									onRequestDataClassActionModel.StoreInState),
									collector);

								// Only values filed under this exact data class key are used;
								// anything else the provider put in the collector is ignored.
								IEnumerable<DataClass> dataClassValues = collector[dataClass] ?? Array.Empty<DataClass>();

								if (dataClassValues.Count() <= 0)
								{
									LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Collected data classes count is 0");
									continue;
								}

								LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Saving to DB");
								// Saving collected data classes to SQLite DB
								SaveToSQLite(onChangeTriggerDataCollection, dataClassValues, onRequestDataClassActionModel);

								JsonSerializer executionSerializer = new JsonSerializer
								{
									NullValueHandling = NullValueHandling.Ignore,
									ContractResolver = new DatabasePorpsJsonPropertySerializedResolver()
								};

								LOG.Debug("[OnCollect] :: FOr " + dataClass + " - Converting to json payload");
								// Converting DataClass to JsonObject payload
								IEnumerable<JObject> executionPayload = dataClassValues.ConvertToJobjectsWithDataClassAsKey(dataClass, executionSerializer);

								if ((executionPayload?.Count() ?? 0) <= 0)
									continue;

								LOG.Debug($"[OnCollect] :: FOr {dataClass} - Partitionkey being used - {onRequestDataClassActionModel.PartitionKey}");

								// Adding payload to the upload list, uploaded on kinesis or IoT later
								dataUploadOnCollectionModels.Add(new DataUploadOnCollectionModel
								{
									PartitionKeyEnum = onRequestDataClassActionModel.PartitionKey,
									ChannelType = onRequestDataClassActionModel.ChannelType,
									DataClasses = executionPayload
								});

								// Reached only when a non-empty payload was queued, so a provider
								// that produced nothing is not marked collected.
								_onRequestDCLazy.Value.MarkedCollectd(provider);
							}
						}
						catch (ArgumentNullException an)
						{
							LOG.Warn("ArgumentNullException in OnCollectNotification. Exception :: " + an.Message);
						}
						catch (Exception pe)
						{
							LOG.Warn("Exception in OnCollectNotification for data-class '" + dataClass + "'. Exception :: " + pe.Message);
						}
					}

					//upload the collected payloads
					foreach (DataUploadOnCollectionModel dataUploadItems in dataUploadOnCollectionModels ?? new List<DataUploadOnCollectionModel>())
					{
						try
						{
							if (dataUploadItems.ChannelType == DataUploadChannelType.Kinesis)
							{
								_dataUploadToKinesisDelegate.DynamicInvoke(sender, dataUploadItems.PartitionKeyEnum, dataUploadItems.DataClasses);
							}
							if (dataUploadItems.ChannelType == DataUploadChannelType.IoT)
							{
								// The IoT delegate gets an empty string and null in its middle two
								// argument slots; only the sender and payloads carry data.
								_dataUploadToIoTDelegate.DynamicInvoke(sender, string.Empty, null, dataUploadItems.DataClasses);
							}
						}
						catch (Exception ue)
						{
							LOG.Warn($"Exception in OnCollectNotification while uploading for '{dataUploadItems.ChannelType}'. Exception :: {ue.Message}");
						}
					}
				}
				catch (Exception e)
				{
					LOG.Warn("Exception in OnCollectNotification. Exception :: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Re-checks permission because it can change between the caller's check and the save. A
		/// null model or a false SaveToSqlite flag means nothing is written.
		/// </summary>
		private void SaveToSQLite(IOnChangeTriggerDataCollection provider, IEnumerable<DataClass> dc, OnChangeTriggerDataClassModel triggerModel)
		{
			try
			{
				if (!CanCollect())
					return;

				bool isAllowed = triggerModel?.SaveToSqlite ?? false;
				LOG.Debug($"{provider?.Name} allowed to save data in SQLite => {isAllowed}");	
				//Using json converter
				if (!isAllowed) return;

				IEnumerable<JObject> jObjects = dc.ConvertListToJObject();
				bool saved = SQLiteDataExtension.SaveOnChangeMonitorTriggerDataToDB(provider, jObjects, LOG);
				LOG.Debug($"{provider?.Name} SQLite data saved {(saved ? "successfully" : "unsuccesfully")}");
			}
			catch (Exception ex)
			{
				LOG.Warn($"Error in SaveToSQLite for '" + provider?.Name + "'. Exception :: " + ex.Message);
			}
		}
	}
}
