/*
 * Drives TelemetryPlatinumConsumerPlugin through its whole life against the stub agent:
 * construction, initialization from the policy and the other plugins, the delayed start that
 * settles the opt-in from the stored onboarding values, forwarding of published records, and then
 * stop and dispose. Each test builds a TestAgent, which holds the agent, data aggregator, upload
 * plugin and recording log. A test changes its plugins or stored values before the plugin starts.
 * It then checks results by counting or waiting for log lines and by taking the upload lines in
 * order with NextUpload. WaitFor is used where the line may be written after the call that causes
 * it returns.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer;
using Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer.Policy;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;
using Xunit;
#endregion

namespace TelemetryPlatinumConsumer.Tests
{
    /// <summary>
    /// The plugin's jobs, run as the agent runs them.
    /// </summary>
    public class TelemetryPlatinumConsumerPluginTests
    {
        /// <summary>
        /// The valid onboarding URL shared by the opt-in cases; the ftp variant in the
        /// delayed-start theory is expected to be rejected.
        /// </summary>
        private const string OnboardingUrl = "https://onboarding.test/platinum";
        /// <summary>
        /// Fixed UTC instant put into the records; the expected upload lines show it as
        /// month/day/year hour:minute:second, so changing it means changing those strings.
        /// </summary>
        private static readonly DateTime _timeStamp = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

        #region Load

        [Fact]
        public void Load_EachConstructorDescribesThePlugin()
        {
            var agent = new TrustedDeviceAgent();
            // The three constructors: agent only, with a log helper, and with four more arguments
            // all null. The last is the form the delayed-start theory uses to make initialization
            // fail, yet here it must still describe the plugin the same way.
            var plugins = new[]
            {
                new TelemetryPlatinumConsumerPlugin(agent),
                new TelemetryPlatinumConsumerPlugin(agent, new RecordingLogHelper()),
                new TelemetryPlatinumConsumerPlugin(agent, new RecordingLogHelper(), null, null, null, null)
            };

            foreach (TelemetryPlatinumConsumerPlugin plugin in plugins)
            {
                AgentPluginInfo info = plugin.PluginInfo;
                Assert.Equal("Telemetry Platinum Consumer Plugin", info.PluginName);
                Assert.Equal(new Guid("{C62CD838-D49C-445C-AAE0-94B64AB5BA53}"), info.PluginGuid);
                Assert.Equal("1.0.0.0", info.PluginVersion);
                Assert.Equal("1.0", info.PluginApiVersion);
                Assert.Equal("Forwards the agent's telemetry data to the Platinum upload plugin when telemetry was opted in.", info.PluginDescription);
                // The state is already Active after construction, before InitializePlugin runs.
                Assert.Equal("Active", info.PluginState);
                Assert.True(info.PoliciesEnforced);
                Assert.True(info.PluginEnabled);
            }
        }
        #endregion

        #region Initialize

        [Fact]
        public void Initialize_TakesThePolicyAndAsksForTheDelayedStart()
        {
            var testAgent = new TestAgent();

            TelemetryPlatinumConsumerPlugin plugin = testAgent.StartPlugin();

            Assert.True(plugin.IsPluginInitialized);
            Assert.Equal("Active", plugin.PluginInfo.PluginState);
            // The logged delay of 0 minutes makes the delayed start due at once, so the WaitFor
            // below need not wait long for a notification that may come after StartPlugin returns.
            Assert.Equal(1, testAgent.Log.Count("Info: DelayedStartupInMinutes: 0"));
            Assert.True(testAgent.Log.WaitFor("DelayedStartupNotification called"));
        }

        [Theory]
        [InlineData("policy proxy", "Error: Failed to locate the Policy Proxy plugin")]
        [InlineData("policies", "Info: Policy is not available")]
        [InlineData("policy document", "Error: Failed to retrieve policy")]
        [InlineData("data aggregator", "Error: Failed to locate the Data Aggregator plugin")]
        [InlineData("upload plugin", "Error: Failed to locate the Platinum Upload plugin")]
        public void Initialize_WithoutWhatItNeedsLeavesThePluginInError(string missing, string expectedLog)
        {
            var testAgent = new TestAgent();
            // Each case overwrites one plugin that TestAgent registered, because AddPlugin assigns
            // by GUID. Storing null makes GetPlugin give null, just as an absent plugin would. A
            // proxy holding a document only under another name gives the caller's default from
            // GetPolicy, which the plugin is expected to log as a failed retrieval.
            switch (missing)
            {
                case "policy proxy":
                    testAgent.Agent.AddPlugin(PolicyProxyPlugin.PluginGuid, null);
                    break;
                case "policies":
                    testAgent.Agent.AddPlugin(PolicyProxyPlugin.PluginGuid, new PolicyProxyPlugin(new Dictionary<string, string>()));
                    break;
                case "policy document":
                    testAgent.Agent.AddPlugin(PolicyProxyPlugin.PluginGuid, new PolicyProxyPlugin(new Dictionary<string, string> { ["OtherPolicy"] = "<OtherPolicy />" }));
                    break;
                case "data aggregator":
                    testAgent.Agent.AddPlugin(DataAggregatorPlugin.PluginGuid, null);
                    break;
                case "upload plugin":
                    testAgent.Agent.AddPlugin(PlatinumUploadPlugin.PluginGuid, null);
                    break;
            }

            // The plugin starts only after the switch, so the replacement is in place before
            // initialization.
            TelemetryPlatinumConsumerPlugin plugin = testAgent.StartPlugin();

            Assert.False(plugin.IsPluginInitialized);
            Assert.Equal("Error", plugin.PluginInfo.PluginState);
            Assert.Equal(1, testAgent.Log.Count(expectedLog));
        }

        [Fact]
        public void Policy_LogPolicyValuesNeedsALogHelper()
        {
            // LogPolicyValues is expected to check its log helper and throw on null, not to fail
            // later.
            Assert.Throws<ArgumentNullException>(() => new TelemetryPlatinumConsumerPolicy().LogPolicyValues(null));
        }
        #endregion

        #region Delayed start

        /// <summary>
        /// Rows are product code, key, URL, whether the plugin is built to initialize, expected
        /// opt-in and expected log. If all three onboarding values are missing, the plugin takes it
        /// as the user's opt-out. If only some are missing, it takes it as tampering. The expected
        /// texts, spacing included, must match the plugin's log as written.
        /// </summary>
        [Theory]
        [InlineData("PRODUCT-1", "onboarding-key", OnboardingUrl, true, true, "Info: Performing initial poll of all data sources")]
        [InlineData(null, null, null, true, false, "Info: Telemetry Opt-In: False, Disabling telemetry data since the user chose to opt-out")]
        [InlineData("PRODUCT-1", null, OnboardingUrl, true, false, "Warning: Telemetry Opt - In: False, Disabling telemetry data since the onboarding data has been tampered with")]
        [InlineData("PRODUCT-1", "onboarding-key", "ftp://onboarding.test/platinum", true, false, "Warning: Platinum onboarding URL is not valid")]
        [InlineData("PRODUCT-1", "onboarding-key", OnboardingUrl, false, false, "Info: Disabling Telemetry Opt-In due to initialization failure")]
        public void DelayedStart_OptsInOnlyWithAllOnboardingValues(string productCode, string onboardingKey, string onboardingUrl,
            bool storageOpened, bool optIn, string expectedLog)
        {
            var testAgent = new TestAgent(productCode, onboardingKey, onboardingUrl);
            // A false storageOpened picks the constructor with four null arguments, which should
            // end in the initialization-failure line.
            TelemetryPlatinumConsumerPlugin plugin = storageOpened
                ? new TelemetryPlatinumConsumerPlugin(testAgent.Agent, testAgent.Log)
                : new TelemetryPlatinumConsumerPlugin(testAgent.Agent, testAgent.Log, null, null, null, null);

            plugin.InitializePlugin();

            Assert.True(testAgent.Log.WaitFor(expectedLog));
            // In the stub, the provider is ready only after InitializePlatinumUploadProvider got
            // three non-blank values. So false here means the plugin did not hand all three on.
            Assert.Equal(optIn, testAgent.UploadPlugin.IsPlatinumProviderReady());
        }
        #endregion

        #region Forwarding

        [Fact]
        public void Forwarding_UploadsEachRecordKind()
        {
            var testAgent = new TestAgent("PRODUCT-1", "onboarding-key", OnboardingUrl);
            // The endpoint source is published before the plugin starts, so only the initial poll
            // can upload it.
            testAgent.DataAggregator.Publish(TestAgent.EndpointProvider, TestAgent.EndpointSource, new EndpointDataInfo("1.4.0", "IMG-7", _timeStamp));

            testAgent.StartPlugin();

            // The value published before the start reaches the first poll.
            Assert.Equal("Upload Endpoint (machine statistic: True): BiosVersion=1.4.0, ImageId=IMG-7, UtcTimeStamp=12/01/2026 08:30:00", testAgent.NextUpload());
            // Waiting for the end of the initial poll keeps its upload apart from the uploads of
            // the records published next.
            Assert.True(testAgent.Log.WaitFor("RetrieveData - End"));

            testAgent.DataAggregator.Publish(TestAgent.BiosVerificationProvider, TestAgent.BiosVerificationSource, new BiosVerificationData("0", "Passed", _timeStamp));
            // The upload names the field BIOSVerification, not the record's BiosVerification.
            Assert.Equal("Upload BiosVerification (machine statistic: True): ReturnCode=0, BIOSVerification=Passed, UtcTimeStamp=12/01/2026 08:30:00", testAgent.NextUpload());

            // One list of two chains is a single published record but is expected to give two
            // uploads, one per chain.
            testAgent.DataAggregator.Publish(TestAgent.IndicatorOfAttackProvider, TestAgent.IndicatorOfAttackSource, new List<object>
            {
                new IndicatorOfAttackChainData("Persistence", "Run Key", _timeStamp, 75, "Registry", new Dictionary<string, bool> { ["Registry:RunKey"] = true, ["Process:Unsigned"] = false }),
                new IndicatorOfAttackChainData("Execution", "Script", DateTime.MinValue, 5, "Process", new Dictionary<string, bool>())
            });
            // Criteria keys have ':' turned into '_'. Only the first chain's upload sends the
            // machine statistic. The second chain, with DateTime.MinValue and no criteria, gives
            // an empty UtcLastUpdated and no criteria pairs.
            Assert.Equal("Upload IoA (machine statistic: True): Category=Persistence, ChainName=Run Key, UtcLastUpdated=12/01/2026 08:30:00, Percentage=75, TriggerType=Registry, Registry_RunKey=True, Process_Unsigned=False", testAgent.NextUpload());
            Assert.Equal("Upload IoA (machine statistic: False): Category=Execution, ChainName=Script, UtcLastUpdated=, Percentage=5, TriggerType=Process", testAgent.NextUpload());

            testAgent.DataAggregator.Publish(TestAgent.BiosEventsProvider, TestAgent.BiosEventsSource, new BiosEventRecord("SecureBoot", _timeStamp, "Disabled", "Enabled"));
            // EventCode becomes AttributeName, both values are lowercased, and OldValue comes
            // before NewValue.
            Assert.Equal("Upload BIOS Events (machine statistic: True): AttributeName=SecureBoot, OldValue=enabled, NewValue=disabled, UtcLastUpdated=12/01/2026 08:30:00", testAgent.NextUpload());
        }

        [Fact]
        public void Forwarding_SkipsAnInvalidSourceAndAnUnreadableBiosEvent()
        {
            var testAgent = new TestAgent("PRODUCT-1", "onboarding-key", OnboardingUrl);
            testAgent.StartPlugin();
            Assert.True(testAgent.Log.WaitFor("RetrieveData - End"));

            // UnknownSource is registered with the aggregator, since Publish would throw
            // otherwise. The plugin is expected to reject it with one error and no upload.
            testAgent.DataAggregator.Publish(TestAgent.EndpointProvider, TestAgent.UnknownSource, new EndpointDataInfo("1.4.0", "IMG-7", _timeStamp));
            testAgent.DataAggregator.Publish(TestAgent.BiosEventsProvider, TestAgent.BiosEventsSource, new BiosEventRecord("SecureBoot", _timeStamp, null, "Enabled"));
            // A null NewValue is expected to raise an exception that the plugin logs, while a null
            // OldValue just uploads as empty.
            testAgent.DataAggregator.Publish(TestAgent.BiosEventsProvider, TestAgent.BiosEventsSource, new BiosEventRecord("TpmState", _timeStamp, "On", null));

            // The first upload taken is TpmState, which shows that neither earlier publish
            // uploaded anything.
            Assert.Equal("Upload BIOS Events (machine statistic: True): AttributeName=TpmState, OldValue=, NewValue=on, UtcLastUpdated=12/01/2026 08:30:00", testAgent.NextUpload());
            Assert.Equal(1, testAgent.Log.Count("Error: Received an invalid data type"));
            // The expected exception text must match the plugin's log character for character.
            Assert.Equal(1, testAgent.Log.Count("Exception: Caught eception in ProcessBiosEvent"));
        }
        #endregion

        #region Stop and dispose

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Stop_EndsTheWorkerThreadAndLeavesThePluginInactive(bool optedIn)
        {
            TestAgent testAgent = optedIn ? new TestAgent("PRODUCT-1", "onboarding-key", OnboardingUrl) : new TestAgent();
            testAgent.DataAggregator.Publish(TestAgent.EndpointProvider, TestAgent.EndpointSource, new EndpointDataInfo("1.4.0", "IMG-7", _timeStamp));
            TelemetryPlatinumConsumerPlugin plugin = testAgent.StartPlugin();
            // Waits until the delayed start has settled the opt-in, so the stop meets a plugin
            // past its startup.
            Assert.True(testAgent.Log.WaitFor("Telemetry Opt-In"));
            if (optedIn)
            {
                // Takes the initial poll's upload so the worker is past it before stopping.
                testAgent.NextUpload();
            }

            // StopPlugin runs on its own thread with a 5-second Join, so a worker that never ends
            // fails the test instead of hanging it.
            var agentThread = new Thread(plugin.StopPlugin);
            agentThread.Start();
            Assert.True(agentThread.Join(TimeSpan.FromSeconds(5)), "the worker thread did not end");

            // The stop action is logged only in the opted-in run; both runs must still end
            // Inactive and stopped.
            Assert.Equal(optedIn ? 1 : 0, testAgent.Log.Count("Info: Stop action received"));
            Assert.Equal("Inactive", plugin.PluginInfo.PluginState);
            Assert.True(plugin.IsPluginStopped);
        }

        [Fact]
        public void Dispose_DetachesThePluginFromItsConsumer()
        {
            var testAgent = new TestAgent("PRODUCT-1", "onboarding-key", OnboardingUrl);
            TelemetryPlatinumConsumerPlugin plugin = testAgent.StartPlugin();
            Assert.True(testAgent.Log.WaitFor("RetrieveData - End"));

            // In the stub, disposing a consumer removes it from the aggregator's list, so a later
            // Publish notifies it no more.
            plugin.Dispose();
            testAgent.DataAggregator.Publish(TestAgent.EndpointProvider, TestAgent.EndpointSource, new EndpointDataInfo("1.4.0", "IMG-7", _timeStamp));

            // The stub raises DataAvailable inside Publish, so no wait is needed before counting.
            Assert.Equal(0, testAgent.Log.Count("Received data available notification"));
        }
        #endregion
    }
}
