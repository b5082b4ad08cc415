#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Threading;

using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.Sel.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer.Policy;
#endregion

namespace Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer
{
    /// <summary>
    ///  The Telemetry Platinum Consumer Plugin
    /// </summary>
    [PluginInfo(
        Name = TelemetryPlatinumConsumerPlugin.PluginName,
        Version = TelemetryPlatinumConsumerPlugin.PluginVersion,
        Id = TelemetryPlatinumConsumerPlugin.PluginId)]
    public class TelemetryPlatinumConsumerPlugin : TrustedDevicePluginBase, IDisposable
    {

        #region Public Fields

        public const string PluginName = "Telemetry Platinum Consumer Plugin";
        public const string PluginVersion = "1.0";
        public const string PluginId = "{C62CD838-D49C-445C-AAE0-94B64AB5BA53}";
        public const string PluginLogId = "TPC";

        /// <summary>
        /// The order of these values matters. They are array indices for the wake-up events, and
        /// WaitHandle.WaitAny reports the lowest index when several handles are signaled, so
        /// AgentStopping at index 0 wins over a pending RetrieveData. NumWakeupEvents must stay
        /// last because it is the count.
        /// </summary>
        public enum WakeupType
        {
            AgentStopping,
            RetrieveData,
            ProcessDataComplete,
            NumWakeupEvents
        }
        #endregion

        #region Private Constants

        /// <summary>
        /// Guid for the plugin
        /// </summary>
        private readonly Guid _pluginGuid = new Guid(PluginId);

        /// <summary>
        /// Object used to synchronize thread events.
        /// </summary>
        private readonly object _syncEventObject = new object();

        /// <summary>
        /// Object used to synchronize data obtained from the data source.
        /// </summary>
        private readonly object _syncDataObject = new object();

        /// <summary>
        /// Maximum waiting time for Platinum provider is done and timed out when it equal MaximumProviderCheckTrial * ProviderCheckTrialInterval
        /// </summary>
        private readonly ushort MaximumProviderCheckTrial = 10;
        private readonly ushort ProviderCheckTrialInterval = 500;
        #endregion

        #region Private Fields for Dependency Injection
        private readonly AutoResetEvent[] _wakeupEvents;
        private readonly WaitHandle[] _waitHandles;
        /// <summary>
        /// The policy object contains the policy values and actions to take based on policy values
        /// </summary>
        TelemetryPlatinumConsumerPolicy _policy = new TelemetryPlatinumConsumerPolicy();

        /// <summary>
        /// The Unique ID associated with the BIOS Verification Records
        /// </summary>
        Guid _biosVerificationGuid = new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7");

        /// <summary>
        /// Unique ID associated with the Endpoint Data
        /// </summary>
        Guid _endpointDataGuid = new Guid("042C9332-D58E-4AFA-9DFB-34D05356F0C1");

        /// <summary>
        /// Unique ID associated with the Indicator of Attack Records
        /// </summary>
        Guid _indicatorOfAttackGuid = new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1");

        /// <summary>
        /// The Unique ID associated with the BIOS Event data item
        /// </summary>
        Guid _biosEventsGuid = new Guid("{56EA5450-60C1-4C3C-B2AE-E19A371F7EFB}");

        /// <summary>
        /// Data Aggregator plugin
        /// </summary>
        IDataAggregator _dataAggregatorPlugin;

        /// <summary>
        /// Data consumer to use to process data sources
        /// </summary>
        IDataConsumer _dataConsumer;

        /// <summary>
        /// List of data available events still to be processed
        /// </summary>
        private readonly List<SourceDataAvailableEventArgs> _dataAvailableList;

        /// <summary>
        /// The Platinum upload plugin
        /// </summary>
        IPlatinumUploadPlugin _platinumUploadPlugin;

        /// <summary>
        /// Plugin GUID associated to the Platinum upload plugin
        /// </summary>
        private const string PlatinumUploadGuid = "{7D3E6C00-44C9-442B-AF59-C24B12F44D22}";

        /// <summary>
        /// The installer encrypted data object
        /// </summary>
        private readonly IInstallerEncryptedData _installerEncryptedData;

        /// <summary>
        /// Flag indicates Customer Experience program opt 
        /// </summary>
        private bool _optIn = false;
        private bool _disposedValue;
        #endregion
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the TelemetryPlatinumConsumerPlugin class
        /// </summary>
        /// <param name="agent">The trusted device agent</param>
        /// <param name="log">Log Helper</param>
        /// <param name="dataAggregatorPlugin">Data Aggregator plugin</param>
        /// <param name="dataConsumer">Data consumer to use to process data sources</param>
        public TelemetryPlatinumConsumerPlugin(IAgent agent, ILogHelper log, IDataAggregator dataAggregatorPlugin, IDataConsumer dataConsumer, IPlatinumUploadPlugin platinumUploadPlugin, IInstallerEncryptedData installerEncryptedData) : this(agent, log)
        {
            // These assignments run after the chained constructor, so the injected installer data
            // object replaces the one that constructor built.
            _dataAggregatorPlugin = dataAggregatorPlugin;
            _dataConsumer = dataConsumer;
            _platinumUploadPlugin = platinumUploadPlugin;
            _installerEncryptedData = installerEncryptedData;
        }

        /// <summary>
        /// Initializes a new instance of the TelemetryPlatinumConsumerPlugin class
        /// </summary>
        /// <param name="agent">The trusted device agent</param>
        /// <param name="log">Log Helper</param>
        public TelemetryPlatinumConsumerPlugin(IAgent agent, ILogHelper log)
            : base(agent: agent, pluginGuid: new Guid(PluginId), log: log, logPrefix: PluginLogId, threadHelperFactory: null)
        {
            // The reported plugin version is the assembly file version, while PluginVersion above
            // is reported as the API version.
            string assemblyFileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            PluginInfo = new AgentPluginInfo
            {
                PluginName = TelemetryPlatinumConsumerPlugin.PluginName,
                PluginGuid = _pluginGuid,
                PluginVersion = assemblyFileVersion,
                PluginApiVersion = TelemetryPlatinumConsumerPlugin.PluginVersion,
                PluginDescription = Resources.PluginDescriptionTelemetryPlatinumConsumerPlugin,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = false,
            };

            _dataAvailableList = new List<SourceDataAvailableEventArgs>();
            // There is one auto-reset event per WakeupType value, stored at the index equal to
            // that value. This lets the index returned by WaitHandle.WaitAny be cast straight back
            // to WakeupType. NumWakeupEvents only sizes both arrays and has no event of its own.
            _wakeupEvents = new AutoResetEvent[(int)WakeupType.NumWakeupEvents];
            _waitHandles = new WaitHandle[(int)WakeupType.NumWakeupEvents];
            for (int i = 0; i < (int)WakeupType.NumWakeupEvents; i++)
            {
                var autoEvent = new AutoResetEvent(false);
                _wakeupEvents[i] = autoEvent;
                _waitHandles[i] = autoEvent;
            }

            // Only ArgumentNullException is caught. In that case _installerEncryptedData stays
            // null and DelayedStartupNotification disables opt-in. Any other exception leaves the
            // constructor.
            try
            {
                var systemInformation = new SystemInformation();
                _installerEncryptedData = new InstallerEncryptedData("{0B0C1830-AEDB-481E-A54A-E473DE7DD2A3}", systemInformation.ServiceTag, "Software\\Torritix\\TrustedDevice");
            }
            catch (ArgumentNullException ex)
            {
                LogHelper.LogException("Failed to initialize installer encrypted data due to missing parameter", ex);
            }

            // The plugin is reported enabled only once the wake-up events and installer data are
            // set up.
            PluginInfo.PluginEnabled = true;
        }

        /// <summary>
        /// Initializes a new instance of the TelemetryPlatinumConsumerPlugin class
        /// </summary>
        /// <param name="agent">Trusted device agent</param>
        public TelemetryPlatinumConsumerPlugin(IAgent agent)
                : this(agent, null)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Initiates plugin initialization
        /// </summary>
        public override void InitializePlugin()
        {
            InvokeFunction(() =>
            {
                LogHelper.LogDebug("Telemetry Platinum Consumer Plugin - InitializePlugin called");

                // Policy is read first because the delayed start below uses its
                // DelayedStartupInMinutes. On failure the default policy object stays in place,
                // but initialization stops here.
                if (!GetPolicy())
                {
                    SetManagerState(ManagerState.Error);
                    return;
                }

                // Any aggregator passed to the constructor is replaced by the one located here.
                _dataAggregatorPlugin = GetDataAggregator();
                if (_dataAggregatorPlugin == null)
                {
                    LogHelper.LogError("Failed to locate the Data Aggregator plugin");
                    SetManagerState(ManagerState.Error);
                    return;
                }

                // The upload plugin is replaced the same way. Every early return leaves
                // IsPluginInitialized false and the state Error.
                _platinumUploadPlugin = AcquireInterfaceFromPlugin<IPlatinumUploadPlugin>(PlatinumUploadGuid);
                if (_platinumUploadPlugin == null)
                {
                    LogHelper.LogError("Failed to locate the Platinum Upload plugin");
                    SetManagerState(ManagerState.Error);
                    return;
                }

                // The worker thread is not started here; it starts from DelayedStartupNotification
                // once this delay has elapsed.
                SetDelayedStartNotification(TimeSpan.FromMinutes(_policy.DelayedStartupInMinutes));
                SetManagerState(ManagerState.Active);
                IsPluginInitialized = true;
            });
        }

        /// <summary>
        /// Called by the Agent to indicate the delayed startup period has
        /// elapsed.
        /// </summary>
        public override void DelayedStartupNotification()
        {
            InvokeFunction(() =>
            {
                LogHelper.LogTrace("Telemetry Platinum Consumer Plugin - DelayedStartupNotification called!");

                // This is null only when the constructor could not build it. Opt-in then stays
                // false and no worker thread starts.
                if (_installerEncryptedData == null)
                {
                    LogHelper.LogInfo("Disabling Telemetry Opt-In due to initialization failure");
                    return;
                }

                try
                {
                    string productCode = RetrieveOnboardingRegValue("Platinum1");
                    string onboardingKey = RetrieveOnboardingRegValue("Platinum2");
                    string onboardingUrl = RetrieveOnboardingRegValue("Platinum3");

                    if (!string.IsNullOrWhiteSpace(onboardingUrl))
                    {
                        if (!Uri.TryCreate(onboardingUrl, UriKind.Absolute, out Uri onboardingUri)
                            || (onboardingUri.Scheme != Uri.UriSchemeHttp && onboardingUri.Scheme != Uri.UriSchemeHttps))
                        {
                            onboardingUrl = string.Empty;
                            LogHelper.LogWarning("Platinum onboarding URL is not valid");
                        }
                    }

                    // All three values present means opt-in, all three blank means the user opted
                    // out, and any other mix is treated as tampered data.
                    if (!string.IsNullOrWhiteSpace(productCode) && !string.IsNullOrWhiteSpace(onboardingKey) && !string.IsNullOrWhiteSpace(onboardingUrl))
                    {
                        // Opt-in is set before the provider is initialized. However, the worker
                        // thread, and with it the data consumer, only starts when initialization
                        // succeeds.
                        _optIn = true;
                        LogHelper.LogInfo($"Telemetry Opt-In: {_optIn}");

                        if (_platinumUploadPlugin.InitializePlatinumUploadProvider(productCode, onboardingKey, onboardingUrl))
                        {
                            // Thread for sending take over to a background thread.
                            StartThread(OnThreadStart);
                        }
                        else
                        {
                            LogHelper.LogError("Unable to initialize the PlatinumUpload plugin");
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(productCode) && string.IsNullOrWhiteSpace(onboardingKey) && string.IsNullOrWhiteSpace(onboardingUrl))
                    {
                        _optIn = false;
                        LogHelper.LogInfo($"Telemetry Opt-In: {_optIn}, Disabling telemetry data since the user chose to opt-out");
                    }
                    else
                    {
                        _optIn = false;
                        LogHelper.LogWarning($"Telemetry Opt - In: {_optIn}, Disabling telemetry data since the onboarding data has been tampered with");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged here so delayed startup never throws, and opt-in keeps
                    // whatever value it had at that point.
                    LogHelper.LogException("Caught an exception", ex);
                }
            });
        }

        public override void StopPlugin()
        {
            InvokeFunction(() =>
            {
                LogHelper.LogDebug("Telemetry Platinum Consumer Plugin - StopPlugin called.");

                // Kick the thread off it's WaitAny
                OnThreadStop();

                // Stop the thread running the plugin
                StopThread();

                // This is reached only if both signalling and stopping the thread succeed.
                IsPluginStopped = true;

            },
            () =>
            {
                // Always, even in failure, go to the inactive state.
                SetManagerState(ManagerState.Inactive);
            });
        }


        /// <summary>
        /// Performs thread initialization
        /// </summary>
        private void OnThreadStart()
        {
            // Setup the thread name for logging purposes
            ThreadName = PluginLogId;

            // Check platinum provider status first.
            for (int i = 0; !_platinumUploadPlugin.IsPlatinumProviderReady() && i < MaximumProviderCheckTrial; i++)
            {
                // The provider is polled at most MaximumProviderCheckTrial times, with a sleep of
                // ProviderCheckTrialInterval milliseconds between checks. That is 10 × 500 ms,
                // about 5 seconds, before giving up. The loop ends early once the provider reports
                // ready.
                Thread.Sleep(ProviderCheckTrialInterval);
            }

            // If platinum provider isn't ready, close this plugin directly.
            if (!_platinumUploadPlugin.IsPlatinumProviderReady())
            {
                // This is reached when the provider is still not ready after the last sleep. The
                // thread returns before the consumer is created, so no data source is registered
                // and no notification arrives.
                LogHelper.LogError("Platinum provider state is not ready to send event to Platinum SDK");
                SetManagerState(ManagerState.Error);
                return;
            }


            // Create consumer and add telemetry data sources
            AddDataSources();

            // Check for existing data in each data source.
            RetrieveAllData();

            // Loop until the service is notified or the event handle is set to stop.
            bool stopping = false;
            while (!ThreadAborting && !stopping)
            {
                // An exception from one pass is logged and the loop keeps waiting; only a stop
                // request or thread abort ends it.
                try
                {
                    // This blocks with no timeout until an event is set. The wait resets the
                    // returned event, so several RetrieveData signals set before the thread wakes
                    // collapse into one pass. That is enough because RetrieveData drains the whole
                    // list.
                    var wakeup = (WakeupType)WaitHandle.WaitAny(_waitHandles);

                    // Set the current state to stopping if requested.
                    if (wakeup == WakeupType.AgentStopping)
                    {
                        LogHelper.LogInfo("Stop action received");
                        stopping = true;
                    }

                    // Proceed with action only if not aborting or stopping
                    if (!(ThreadAborting || stopping))
                    {
                        // After a stop request no data is processed in this pass, even if a
                        // retrieve was also signaled.
                        if (wakeup == WakeupType.RetrieveData)
                        {
                            LogHelper.LogDebug("Retrieve data action received");
                            RetrieveData();         // Implementation of necessary telemetry metrics such as IoA, BiosVerification, Endpoint Data, Biosevents
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogException("Exception caught in OnThreadStart", ex);
                }
            }

            // Set state to inactive
            SetManagerState(ManagerState.Inactive);
        }

        /// <summary>
        /// Performs cleanup operation before thread stop
        /// </summary>
        private void OnThreadStop()
        {
            lock (_syncEventObject)
            {
                // Signal to allow the thread to respond to the stop action
                _wakeupEvents[(int)WakeupType.AgentStopping].Set();
            }
        }

        /// <summary>
        /// Returns the consumer name based on a given provider ID
        /// </summary>
        /// <param name="providerId">A provider ID</param>
        /// <returns>returns a string, ie. Endpoint, BiosVerification, IoA, BIOS Events, or an empty string</returns>
        private string GetProviderName(Guid providerId)
        {
            LogHelper.LogDebug("GetConsumerName called with providerId: " + providerId);

            string providerName = string.Empty;

            // Guid.ToString() gives the hyphenated form without braces, upper-cased here, so every
            // case label must be written that way. Any id not listed returns an empty string.
            switch (providerId.ToString().ToUpperInvariant())
            {
                case "4B85556D-23AE-4F93-BA48-9EB59182040A":
                    providerName = "Endpoint";
                    break;
                case "4345CBAD-0910-48C1-B822-901A809A5590":
                    providerName = "BiosVerification";
                    break;
                case "88A0FEC3-7260-4F4E-B8FD-867B0EFBE09B":
                    providerName = "IoA";
                    break;
                case "B0A297AC-0063-4BA0-97BA-1BBE9BBBE283":
                    providerName = "BIOS Events";
                    break;
            }

            LogHelper.LogDebug("GetConsumerName returned " + providerName);

            return providerName;
        }

        /// <summary>
        /// Adds data sources for the consumer
        /// </summary>
        private void AddDataSources()
        {
            // Note: all data sources added must be added to the Telemetry data collection

            // Create the consumer and register for data available notifications.
            _dataConsumer = _dataAggregatorPlugin.CreateConsumer(_pluginGuid);
            _dataConsumer.DataAvailable += OnDataAvailable;
            
            // This adds every source of the given data type. The BIOS events queue below is added
            // separately by explicit provider and source id.
            _dataConsumer.AddDataSourcesByType(new VelaDataType().DataTypeId);

            // This provider id must match the "BIOS Events" case in GetProviderName, or its
            // uploads get an empty provider name.
            Guid dataProviderIdBios = new Guid("{B0A297AC-0063-4BA0-97BA-1BBE9BBBE283}");
            _dataConsumer.AddDataSource(dataProviderIdBios, _biosEventsGuid, DataSourceType.Queue);

        }
        /// <summary>
        /// Retrieves data from the consumed data sources
        /// </summary>
        private void RetrieveData()
        {
            LogHelper.LogTrace("RetrieveData - Begin");
            // The data lock is held through processing and upload, so OnDataAvailable blocks on it
            // until this pass ends. Because the list is also cleared under this lock, no entry
            // added by a notification can be dropped between processing and clearing.
            lock (_syncDataObject)
            {
                // Queue the data for processing.
                foreach (SourceDataAvailableEventArgs dataAvailable in _dataAvailableList)
                {
                    IConsumedDataSource consumedDataSource = _dataConsumer.Find(dataAvailable);
                    if (consumedDataSource == null)
                    {
                        LogHelper.LogWarning($"Failed to locate consumed data source [Provider={dataAvailable.DataProviderId}, Source={dataAvailable.DataSourceId}]");
                        continue;
                    }

                    // An empty result from ProcessData means nothing is uploaded for this entry,
                    // and the entry is still cleared below.
                    List<List<KeyValuePair<string,string>>> dataToUpload = ProcessData(consumedDataSource, dataAvailable);
                    if (dataToUpload.Any())
                    {
                        LogHelper.LogInfo($"Data to upload count: {dataToUpload.Count}");

                        // Only the first upload of each notification's batch carries the machine
                        // statistic. For three records the flags are true, false, false.
                        bool sendMachineStatistic = true;
                        // An unknown provider id yields an empty name, which is passed to the
                        // upload unchanged.
                        string providerName = GetProviderName(dataAvailable.DataProviderId);
                        foreach (List<KeyValuePair<string, string>> eventData in dataToUpload)
                        {
                            LogHelper.LogTrace("providerName: " + providerName);
                            _platinumUploadPlugin.UploadTelemetryData(providerName, eventData,sendMachineStatistic);
                            sendMachineStatistic = false;
                        }
                    }
                }
                // Clear the list of telemetry data available signals.
                _dataAvailableList.Clear();

                LogHelper.LogTrace("RetrieveData - End");
                _wakeupEvents[(int)WakeupType.ProcessDataComplete].Set();
            }
        }

        /// <summary>
        /// Retrieves data
        /// </summary>
        private void RetrieveAllData()
        {
            LogHelper.LogInfo("Performing initial poll of all data sources");

            // Queue the data for processing.
            lock (_syncDataObject)
            {
                // Sources holds what AddDataSources registered, so AddDataSources must run before
                // this method.
                foreach (IConsumedDataSource consumedDataSource in _dataConsumer.Sources)
                {

                    LogHelper.LogInfo($"Requesting data from Data Provier: {consumedDataSource.DataProviderId}, Data Source: {consumedDataSource.DataSourceId}, Data Source Type: {consumedDataSource.DataSourceType}");

                    var dataAvailable = new SourceDataAvailableEventArgs(consumedDataSource.DataSourceId, consumedDataSource.DataSourceType)
                    {
                        DataProviderId = consumedDataSource.DataProviderId,
                    };

                    // There is one entry per registered source, built like a real notification so
                    // that _dataConsumer.Find in RetrieveData resolves it the same way. Data that
                    // existed before start is picked up on the first wake-up.
                    _dataAvailableList.Add(dataAvailable);
                }
            }
            // Wake-up the thread to notify it of the new data available.
            lock (_syncEventObject)
            {
                // Signal to allow the thread to retrieve the data
                _wakeupEvents[(int)WakeupType.RetrieveData].Set();
            }
        }

        /// <summary>
        /// Retrieves the onboarding registry key value from secure storage
        /// </summary>
        /// <param name="key">The key value to retrieve</param>
        /// <returns>Value of the key, or an empty string or null</returns>
        private string RetrieveOnboardingRegValue(string key)
        {
            // Returns empty when the key is missing or reading fails, and null when the stored
            // value is not a string. Callers test with IsNullOrWhiteSpace, so both mean absent.
            string keyValue = string.Empty;
            try
            {
                keyValue = _installerEncryptedData.GetValue(key, typeof(string), encrypted: true) as string;
            }
            catch (ArgumentException)
            {
                // This is an expected case when the key doesn't exist.
            }
            catch (Exception ex)
            {
                LogHelper.LogException($"Caught an exception reading the {key} data: ", ex);
            }

            return keyValue;
        }


        /// <summary>
        /// Add new information to the tail end of the queue
        /// </summary>
        /// <param name="sender">The type of data that was available</param>
        /// <param name="eventArgs">Arguments associated with the event</param>
        public void OnDataAvailable(object sender, SourceDataAvailableEventArgs eventArgs)
        {
            InvokeFunction(() =>
            {
                // While opt-in is off, notifications are dropped rather than queued, so none of
                // them is uploaded later.
                if (!_optIn)
                {
                    LogHelper.LogInfo("Skipping data retrieval since opt-in is disabled");
                    return;
                }

                LogHelper.LogTrace($"Received data available notification [Provider={eventArgs.DataProviderId}, Source={eventArgs.DataSourceId}]");
                // The data lock is released before the event lock is taken; the two locks are
                // never held at once here or in RetrieveAllData.
                lock (_syncDataObject)
                {
                    _dataAvailableList.Add(eventArgs);
                }
                // Wake-up the thread to notify it of the new data available.
                lock (_syncEventObject)
                {
                    // Signal to allow the thread to retrieve the data
                    _wakeupEvents[(int)WakeupType.RetrieveData].Set();
                }
            });
        }

        /// <summary>
        /// Acquire the Policy
        /// </summary>
        /// <returns><strong>true</strong> to indicate the acquisition of a valid policy, otherwise <strong>false</strong>.</returns>
        public bool GetPolicy()
        {
            return InvokeFunction(() =>
            {
                ITrustedDevicePolicyProxy policyProxyPlugin = GetPolicyProxy();

                if (policyProxyPlugin != null)
                {
                    if (policyProxyPlugin.PolicyAvailable)
                    {
                        TelemetryPlatinumConsumerPolicy trustedDevicePolicy = policyProxyPlugin.GetPolicy<TelemetryPlatinumConsumerPolicy>(TelemetryPlatinumConsumerPolicy.PolicyName, null);

                        if (trustedDevicePolicy != null)
                        {
                            LogHelper.LogInfo("Successfully retrieved policy");
                            _policy = trustedDevicePolicy;
                            _policy.LogPolicyValues(LogHelper);
                            return true;
                        }

                        LogHelper.LogError("Failed to retrieve policy");
                    }
                    else
                    {
                        LogHelper.LogInfo("Policy is not available");
                    }
                }
                else
                {
                    LogHelper.LogError("Failed to locate the Policy Proxy plugin");
                }
                // A missing proxy, an unavailable policy or a null policy all return false and
                // leave _policy unchanged.
                return false;
            }, null);
        }

        /// <summary>
        /// Processes data from the consumed data source
        /// </summary>
        /// <param name="consumedDataSource">The consumed data source to query data</param>
        /// <param name="dataAvailable">The event data that was signaled for data being available</param>
        /// <returns>collection of object to be uploaded</returns>
        private List<List<KeyValuePair<string,string>>> ProcessData(IConsumedDataSource consumedDataSource, SourceDataAvailableEventArgs dataAvailable)
        {
            List<List<KeyValuePair<string, string>>> dataCollection = new List<List<KeyValuePair<string, string>>>() { };
            object data = consumedDataSource.Query(singleRecord: true);
            if (data == null)
            {
                LogHelper.LogTrace($"No data available from the consumed data source [Provider={dataAvailable.DataProviderId}, Source={dataAvailable.DataSourceId}]");
                return dataCollection;
            }

            string providerName = GetProviderName(dataAvailable.DataProviderId);
            LogHelper.LogTrace("Uploading " + providerName + " Data to Platinum");

            // The record type is chosen by source id, not by provider id. A source outside these
            // four yields an empty list.
            if (consumedDataSource.DataSourceId == _indicatorOfAttackGuid)
            {
                LogHelper.LogTrace("Data type is Indicators of Attack");
                ProcessIndicatorOfAttack(data, ref dataCollection);
            }
            else if (consumedDataSource.DataSourceId == _biosVerificationGuid)
            {
                LogHelper.LogTrace("Data type is BIOS Verification");
                ProcessBiosVerification(data,ref dataCollection);
            }
            else if (consumedDataSource.DataSourceId == _endpointDataGuid)
            {
                LogHelper.LogTrace("Data type is Endpoint Data");
                ProcessEndpointData(data,ref dataCollection);
            }
            else if (consumedDataSource.DataSourceId == _biosEventsGuid)
            {
                LogHelper.LogTrace("Data type is Bios Events Attributes");
                ProcessBiosEvents(data,ref dataCollection);
            }
            else
            {
                LogHelper.LogError($"Received an invalid data type: {data.GetType()}");
                return dataCollection;
            }

            return dataCollection;

        }

        /// <summary>
        /// Collect Bios Verification data as ready to be uploaded dataset
        /// </summary>
        /// <param name="data">Data to be processed</param>
        /// <param name="dataCollection">the collected valid dataset</param>
        private void ProcessBiosVerification(object data, ref List<List<KeyValuePair<string, string>>> dataCollection)
        {
            IBiosVerificationData biosVerificationData = data as IBiosVerificationData;
            if (biosVerificationData == null)
            {
                LogHelper.LogError($"Failed to convert BIOS Verification data, type = {data.GetType()}");
                return;
            }

            List<KeyValuePair<string, string>> biosVerificationEventData = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>( "ReturnCode",biosVerificationData.ReturnCode ),
                new KeyValuePair<string, string>( "BIOSVerification",biosVerificationData.BiosVerification ),
                new KeyValuePair<string, string>( "UtcTimeStamp",biosVerificationData.CollectionTime.ToString(CultureInfo.InvariantCulture))
            };
            dataCollection.Add(biosVerificationEventData);
        }

        /// <summary>
        /// Collect Indicator of Attack data as ready to be uploaded dataset
        /// </summary>
        /// <param name="data">Data to be processed</param>
        /// <param name="dataCollection">the collected valid dataset</param>
        private void ProcessIndicatorOfAttack(object data, ref List<List<KeyValuePair<string, string>>> dataCollection)
        {

            var recordDataCollection = data as List<object>;
            if (recordDataCollection == null)
            {
                LogHelper.LogError($"Record type {data.GetType()} is not in the expected format");
                return;
            }

            // A record of another type is logged and skipped, and the rest of the list is still
            // processed.
            foreach (object record in recordDataCollection)
            {
                var ioaChainData = record as IIndicatorOfAttackChainData;
                if (ioaChainData == null)
                {
                    LogHelper.LogError($"Failed to convert Indicator of Attack data, type = {data.GetType()}");
                }
                else
                {
                    // A DateTime.MinValue timestamp is sent as an empty string rather than as a
                    // converted time.
                    List<KeyValuePair<string, string>> ioaEventData = new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair<string, string>( "Category",ioaChainData.Category ),
                            new KeyValuePair<string, string>( "ChainName",ioaChainData.ChainName ),
                            new KeyValuePair<string, string>( "UtcLastUpdated",ioaChainData.LastUpdated == DateTime.MinValue ?
                            string.Empty : ioaChainData.LastUpdated.ToUniversalTime().ToString(CultureInfo.InvariantCulture)),
                            new KeyValuePair<string, string>( "Percentage",ioaChainData.Percentage.ToString(CultureInfo.InvariantCulture)),
                            new KeyValuePair<string, string>( "TriggerType",ioaChainData.TriggerType)
                        };

                    // threatCriteria includes the threat criteria of the Chain Guid
                    foreach (KeyValuePair<string, bool> threatCriterion in ioaChainData.ThreatCriteria)
                    {
                        // Colons in criterion names become underscores, so "A:B" is sent as key
                        // "A_B". Values are the literals "True" or "False".
                        ioaEventData.Add(new KeyValuePair<string, string>(threatCriterion.Key.Replace(':', '_'), threatCriterion.Value ? "True" : "False"));
                    }

                    dataCollection.Add(ioaEventData);
                }
            }
        }

        /// <summary>
        /// Fills a collection object ready for upload
        /// </summary>
        /// <param name="data">Incoming raw data</param>
        /// <param name="dataCollection">the collected valid dataset</param>
        private void ProcessEndpointData(object data, ref List<List<KeyValuePair<string, string>>> dataCollection)
        {
            IEndpointDataInfo endpointData = data as IEndpointDataInfo;
            if (endpointData == null)
            {
                LogHelper.LogError($"Failed to convert Endpoint data, type = {data.GetType()}");
                return;
            }

            // As with the other records, an unset timestamp is sent as an empty string.
            List<KeyValuePair<string, string>> endpointEventData = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>( "BiosVersion",endpointData.BiosVersion ),
                new KeyValuePair<string, string>( "ImageId",endpointData.ImageId ),
                new KeyValuePair<string, string>( "UtcTimeStamp", endpointData.LocalTimeStamp == DateTime.MinValue ?
                string.Empty : endpointData.LocalTimeStamp.ToUniversalTime().ToString(CultureInfo.InvariantCulture))
            };
            dataCollection.Add(endpointEventData);
        }

        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "No need to localize exception text")]
        private void ProcessBiosEvents(object data, ref List<List<KeyValuePair<string, string>>> dataCollection)
        {
            List<object> recordDataCollection = data as List<object>;
            if (recordDataCollection == null)
            {
                LogHelper.LogError($"Record type {data.GetType()} is not in the expected format");
                return;
            }

            foreach (object record in recordDataCollection)
            {
                var eventData = record as IEventData;
                if (eventData == null)
                {
                    LogHelper.LogError($"Failed to convert Bios Events data, type = {data.GetType()}");
                    continue;
                }

                BiosEventRecord biosEventRecord = eventData as BiosEventRecord;
                if (biosEventRecord != null)
                {
                    LogHelper.LogTrace("eventData record is type BiosEventRecord");
                    try
                    {
                        // oldValue may be null and is passed on as null. An exception while
                        // building this record skips only this record, and the loop continues with
                        // the next one.
                        biosEventRecord.GetIoAEventData(out string newValue, out string oldValue);
                        List<KeyValuePair<string, string>> biosEventData = new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair<string, string>( "AttributeName" , biosEventRecord.EventCode.ToString() ),
                            new KeyValuePair<string, string>( "OldValue", oldValue?.ToLowerInvariant()),
                            new KeyValuePair<string, string>( "NewValue", newValue.ToLowerInvariant()),
                            new KeyValuePair<string, string>( "UtcLastUpdated", biosEventRecord.Timestamp == DateTime.MinValue ?
                            string.Empty : biosEventRecord.Timestamp.ToUniversalTime().ToString(CultureInfo.InvariantCulture))
                        };
                        dataCollection.Add(biosEventData);
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogException("Caught eception in ProcessBiosEvent", e);
                        continue;
                    }
                }
                else
                {
                    LogHelper.LogError("eventData record is not in the expected format");
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The handler is detached before the consumer is disposed, so no notification
                    // reaches this plugin through a disposed consumer. Setting the field to null
                    // together with _disposedValue makes repeated calls do nothing.
                    if (_dataConsumer != null)
                    {
                        _dataConsumer.DataAvailable -= OnDataAvailable;
                        _dataConsumer.Dispose();
                        _dataConsumer = null;
                    }
                }

                _disposedValue = true;
            }
        }

        [ExceptionHandling(IgnoreExceptionTesting = true)]
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
