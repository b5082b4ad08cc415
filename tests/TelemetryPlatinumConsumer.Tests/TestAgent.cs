/*
 * Builds a test harness around a TrustedDeviceAgent that holds a policy proxy, a data aggregator
 * and an upload plugin. The consumer plugin is then created and initialized against that agent, so
 * tests can watch what it uploads and logs. The constructor writes the installer values, adds the
 * plugins and registers the aggregator's sources, all before StartPlugin is called. Uploaded lines
 * pass through PlatinumUploadPlugin into LineRecorder, where NextUpload takes them with a timeout.
 * Log lines collect in RecordingLogHelper, where tests search them by substring.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Xunit;
#endregion

// The installer's values are kept for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelemetryPlatinumConsumer.Tests
{
    /// <summary>
    /// The agent with its other plugins, as the tests play it: the stand-ins of stubs/, the installer's values,
    /// the data providers' sources, the plugin's log and the uploaded lines.
    /// </summary>
    internal sealed class TestAgent
    {
        /// <summary>
        /// Each source is registered under the provider of the same name, except UnknownSource,
        /// which the constructor registers under EndpointProvider.
        /// </summary>
        public static readonly Guid EndpointProvider = new Guid("4B85556D-23AE-4F93-BA48-9EB59182040A");
        public static readonly Guid EndpointSource = new Guid("042C9332-D58E-4AFA-9DFB-34D05356F0C1");
        public static readonly Guid BiosVerificationProvider = new Guid("4345CBAD-0910-48C1-B822-901A809A5590");
        public static readonly Guid BiosVerificationSource = new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7");
        public static readonly Guid IndicatorOfAttackProvider = new Guid("88A0FEC3-7260-4F4E-B8FD-867B0EFBE09B");
        public static readonly Guid IndicatorOfAttackSource = new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1");
        public static readonly Guid BiosEventsProvider = new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283");
        public static readonly Guid BiosEventsSource = new Guid("56EA5450-60C1-4C3C-B2AE-E19A371F7EFB");
        public static readonly Guid UnknownSource = new Guid("11111111-2222-3333-4444-555555555555");

        /// <summary>
        /// The policy proxy serves this document under the TelemetryPlatinumConsumerPolicy key,
        /// with DelayedStartupInMinutes set to 0.
        /// </summary>
        public const string PolicyDocument = "<TelemetryPlatinumConsumerPolicy><DelayedStartupInMinutes>0</DelayedStartupInMinutes></TelemetryPlatinumConsumerPolicy>";

        /// <summary>
        /// An omitted argument is passed to SetValue as null, so a test that leaves one out still
        /// writes that value.
        /// </summary>
        public TestAgent(string productCode = null, string onboardingKey = null, string onboardingUrl = null)
        {
            // Every TestAgent writes all three Platinum values, so each test replaces whatever an
            // earlier test stored.
            var installerData = new InstallerEncryptedData("{0B0C1830-AEDB-481E-A54A-E473DE7DD2A3}", new SystemInformation().ServiceTag, "Software\\Torritix\\TrustedDevice");
            installerData.SetValue("Platinum1", productCode);
            installerData.SetValue("Platinum2", onboardingKey);
            installerData.SetValue("Platinum3", onboardingUrl);

            // This is assigned in the body rather than by an initializer because it needs Uploads,
            // and property initializers run before the constructor body.
            UploadPlugin = new PlatinumUploadPlugin(Uploads);
            // The proxy's dictionary holds a single entry, keyed by the policy name and holding
            // PolicyDocument.
            Agent.AddPlugin(PolicyProxyPlugin.PluginGuid, new PolicyProxyPlugin(new Dictionary<string, string> { ["TelemetryPlatinumConsumerPolicy"] = PolicyDocument }));
            Agent.AddPlugin(DataAggregatorPlugin.PluginGuid, DataAggregator);
            Agent.AddPlugin(PlatinumUploadPlugin.PluginGuid, UploadPlugin);

            // The four value sources share VelaDataType's id, while the BIOS events source is a
            // queue and is given Guid.Empty as its data type.
            Guid velaDataTypeId = new VelaDataType().DataTypeId;
            DataAggregator.RegisterSource(EndpointProvider, EndpointSource, DataSourceType.Value, velaDataTypeId);
            DataAggregator.RegisterSource(BiosVerificationProvider, BiosVerificationSource, DataSourceType.Value, velaDataTypeId);
            DataAggregator.RegisterSource(IndicatorOfAttackProvider, IndicatorOfAttackSource, DataSourceType.Value, velaDataTypeId);
            DataAggregator.RegisterSource(EndpointProvider, UnknownSource, DataSourceType.Value, velaDataTypeId);
            DataAggregator.RegisterSource(BiosEventsProvider, BiosEventsSource, DataSourceType.Queue, Guid.Empty);
        }

        /// <summary>
        /// These initializers run for each TestAgent, so every test gets a fresh agent, aggregator,
        /// recorder and log.
        /// </summary>
        public TrustedDeviceAgent Agent { get; } = new TrustedDeviceAgent();
        public DataAggregatorPlugin DataAggregator { get; } = new DataAggregatorPlugin();
        public LineRecorder Uploads { get; } = new LineRecorder();
        public PlatinumUploadPlugin UploadPlugin { get; }
        public RecordingLogHelper Log { get; } = new RecordingLogHelper();

        /// <summary>
        /// Creates the plugin as the agent does and initializes it.
        /// </summary>
        public TelemetryPlatinumConsumerPlugin StartPlugin()
        {
            // The plugin gets this harness's Agent and Log, so the plugins it reaches and the
            // lines it logs are the ones tests inspect.
            var plugin = new TelemetryPlatinumConsumerPlugin(Agent, Log);
            plugin.InitializePlugin();
            return plugin;
        }

        /// <summary>
        /// Takes the next uploaded line, or fails after a few seconds.
        /// </summary>
        public string NextUpload()
        {
            // TryTake waits up to five seconds, and BlockingCollection's default queue hands lines
            // back in the order they were written.
            Assert.True(Uploads.Lines.TryTake(out string line, TimeSpan.FromSeconds(5)), "no upload came");
            return line;
        }
    }

    /// <summary>
    /// Keeps each line written to it.
    /// </summary>
    internal sealed class LineRecorder : TextWriter
    {
        /// <summary>
        /// A blocking collection lets NextUpload wait for lines written on another thread.
        /// </summary>
        public BlockingCollection<string> Lines { get; } = new BlockingCollection<string>();

        /// <summary>
        /// TextWriter declares Encoding abstract, so every subclass must supply it.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Only WriteLine(string) is recorded; text sent through Write is lost, because
        /// TextWriter's base Write(char) does nothing.
        /// </summary>
        public override void WriteLine(string value) => Lines.Add(value);
    }

    /// <summary>
    /// Keeps each logged line as "Level: message".
    /// </summary>
    internal sealed class RecordingLogHelper : ILogHelper
    {
        /// <summary>
        /// A concurrent queue lets lines be added from other threads while Count reads them.
        /// </summary>
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

        public void LogTrace(string message) => _lines.Enqueue("Trace: " + message);
        public void LogDebug(string message) => _lines.Enqueue("Debug: " + message);
        public void LogInfo(string message) => _lines.Enqueue("Info: " + message);
        public void LogWarning(string message) => _lines.Enqueue("Warning: " + message);
        public void LogError(string message) => _lines.Enqueue("Error: " + message);
        /// <summary>
        /// Only the exception's type name is kept, for example "Exception: upload failed
        /// InvalidOperationException".
        /// </summary>
        public void LogException(string message, Exception exception) => _lines.Enqueue($"Exception: {message} {exception.GetType().Name}");

        /// <summary>
        /// Contains matches ordinally and case-sensitively, and this counts lines, not occurrences:
        /// a line holding the text twice counts once.
        /// </summary>
        public int Count(string text) => _lines.Count(line => line.Contains(text));

        /// <summary>
        /// Waits a few seconds at most for a line holding the text.
        /// </summary>
        public bool WaitFor(string text) => SpinWait.SpinUntil(() => Count(text) > 0, TimeSpan.FromSeconds(5));
    }
}
