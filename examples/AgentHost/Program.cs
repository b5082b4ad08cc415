/*
 * Runs an agent host in one process. It stores up to three command-line values as per-machine
 * installer data, builds an agent with a policy plugin fed from XML files, a data aggregator and
 * an upload plugin that writes to the console, and registers four provider and source pairs with
 * the aggregator. It then creates the consumer plugin over that agent, prints its info,
 * initializes it, publishes two rounds of records one second apart, and stops it. Sources are
 * registered before the plugin is created, so every feed exists before the first Publish.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;
#endregion

namespace Torritix.TrustedDevice.Examples.AgentHost
{
    /// <summary>
    /// Does the agent's part: loads the Telemetry Platinum Consumer plugin beside the stand-ins of the agent's
    /// other plugins, runs it while the data providers publish records, then stops it.
    /// Arguments: the optional onboarding values Platinum1 (product code), Platinum2 (onboarding key) and
    /// Platinum3 (onboarding URL), stored as the installer would; with none the plugin runs opted out.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each pair names one data feed, and PublishRecords reuses the same pair that Main passes
        /// to RegisterSource.
        /// </summary>
        private static readonly Guid _endpointProvider = new Guid("4B85556D-23AE-4F93-BA48-9EB59182040A");
        private static readonly Guid _endpointSource = new Guid("042C9332-D58E-4AFA-9DFB-34D05356F0C1");
        private static readonly Guid _biosVerificationProvider = new Guid("4345CBAD-0910-48C1-B822-901A809A5590");
        private static readonly Guid _biosVerificationSource = new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7");
        private static readonly Guid _indicatorOfAttackProvider = new Guid("88A0FEC3-7260-4F4E-B8FD-867B0EFBE09B");
        private static readonly Guid _indicatorOfAttackSource = new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1");
        private static readonly Guid _biosEventsProvider = new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283");
        private static readonly Guid _biosEventsSource = new Guid("56EA5450-60C1-4C3C-B2AE-E19A371F7EFB");

        public static void Main(string[] args)
        {
            // The installer's part: the onboarding values, stored for this machine.
            var installerData = new InstallerEncryptedData("{0B0C1830-AEDB-481E-A54A-E473DE7DD2A3}", new SystemInformation().ServiceTag, "Software\\Torritix\\TrustedDevice");
            // The loop always runs three times, and ElementAtOrDefault yields null past the end of
            // args. For example, one argument sets Platinum1 from it and passes null for Platinum2
            // and Platinum3.
            for (int i = 0; i < 3; i++)
            {
                installerData.SetValue($"Platinum{i + 1}", args.ElementAtOrDefault(i));
            }

            // The agent and its other plugins.
            var dataAggregator = new DataAggregatorPlugin();
            var agent = new TrustedDeviceAgent();
            // Every *.xml file in the Policies folder under the base directory becomes one entry,
            // keyed by its file name without the extension, with the file text as the value.
            // Directory.GetFiles throws if that folder does not exist.
            agent.AddPlugin(PolicyProxyPlugin.PluginGuid, new PolicyProxyPlugin(
                Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Policies"), "*.xml").ToDictionary(Path.GetFileNameWithoutExtension, File.ReadAllText)));
            agent.AddPlugin(DataAggregatorPlugin.PluginGuid, dataAggregator);
            agent.AddPlugin(PlatinumUploadPlugin.PluginGuid, new PlatinumUploadPlugin(Console.Out));

            // The three value sources share this data type id, while the queue source is
            // registered with Guid.Empty instead.
            Guid velaDataTypeId = new VelaDataType().DataTypeId;
            dataAggregator.RegisterSource(_endpointProvider, _endpointSource, DataSourceType.Value, velaDataTypeId);
            dataAggregator.RegisterSource(_biosVerificationProvider, _biosVerificationSource, DataSourceType.Value, velaDataTypeId);
            dataAggregator.RegisterSource(_indicatorOfAttackProvider, _indicatorOfAttackSource, DataSourceType.Value, velaDataTypeId);
            dataAggregator.RegisterSource(_biosEventsProvider, _biosEventsSource, DataSourceType.Queue, Guid.Empty);

            // The using block disposes the plugin after StopPlugin, and also disposes it if
            // anything inside throws.
            using (var plugin = new TelemetryPlatinumConsumerPlugin(agent))
            {
                // This info is read before InitializePlugin, so the printed state is the one the
                // constructor left.
                AgentPluginInfo info = plugin.PluginInfo;
                Console.WriteLine($"Plugin: {info.PluginName} {info.PluginGuid:B}, version {info.PluginVersion}, API {info.PluginApiVersion}");
                Console.WriteLine($"  {info.PluginDescription} State: {info.PluginState}, policies enforced: {info.PoliciesEnforced}, enabled: {info.PluginEnabled}");

                plugin.InitializePlugin();
                Console.WriteLine($"Plugin state after InitializePlugin: {plugin.PluginInfo.PluginState}");

                // Two rounds with a one-second pause after each give the running plugin records
                // that change between rounds.
                for (int round = 1; round <= 2; round++)
                {
                    PublishRecords(dataAggregator, round);
                    Thread.Sleep(1000);
                }

                plugin.StopPlugin();
                Console.WriteLine($"Plugin state after StopPlugin: {plugin.PluginInfo.PluginState}");
            }
        }

        /// <summary>
        /// Plays the four data providers: one record of each kind.
        /// </summary>
        private static void PublishRecords(DataAggregatorPlugin dataAggregator, int round)
        {
            // All four records in a round carry this one timestamp.
            DateTime now = DateTime.Now;
            // The round number changes the version string, from "1.1.0" in round 1 to "1.2.0" in
            // round 2.
            dataAggregator.Publish(_endpointProvider, _endpointSource, new EndpointDataInfo($"1.{round}.0", "IMG-2026", now));
            dataAggregator.Publish(_biosVerificationProvider, _biosVerificationSource, new BiosVerificationData("0", "Passed", now));
            // Scores scale with the round, 40 and 10 in round 1 and 80 and 20 in round 2, and
            // Process:Unsigned turns from false to true in round 2.
            dataAggregator.Publish(_indicatorOfAttackProvider, _indicatorOfAttackSource, new List<object>
            {
                new IndicatorOfAttackChainData("Persistence", "Run Key", now, 40 * round, "Registry", new Dictionary<string, bool> { ["Registry:RunKey"] = true }),
                new IndicatorOfAttackChainData("Execution", "Unsigned Binary", now, 10 * round, "Process", new Dictionary<string, bool> { ["Process:Unsigned"] = round > 1 })
            });
            // The third argument is "Enabled" in round 1 and "Disabled" in round 2, while the
            // fourth stays "Enabled".
            dataAggregator.Publish(_biosEventsProvider, _biosEventsSource, new BiosEventRecord("SecureBoot", now, round > 1 ? "Disabled" : "Enabled", "Enabled"));
        }
    }
}
