// Stand-in for the agent's Platinum upload plugin: the Platinum SDK and its server are not reached;
// each uploaded event is written as one line to a writer.
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
#endregion

namespace Torritix.TrustedDevice.Common.Interfaces
{
    /// <summary>
    /// Uploads telemetry events to Platinum.
    /// </summary>
    public interface IPlatinumUploadPlugin
    {
        bool InitializePlatinumUploadProvider(string productCode, string onboardingKey, string onboardingUrl);
        bool IsPlatinumProviderReady();
        void UploadTelemetryData(string providerName, List<KeyValuePair<string, string>> data, bool sendMachineStatistic);
    }

    /// <summary>
    /// Platinum upload plugin writing each event to a writer.
    /// </summary>
    public class PlatinumUploadPlugin : IPlatinumUploadPlugin
    {
        public static readonly Guid PluginGuid = new Guid("{7D3E6C00-44C9-442B-AF59-C24B12F44D22}");

        private readonly TextWriter _writer;
        private volatile bool _providerReady;

        public PlatinumUploadPlugin(TextWriter writer)
        {
            _writer = writer;
        }

        /// <summary>
        /// Initializes the provider; only all three onboarding values make it ready.
        /// </summary>
        public bool InitializePlatinumUploadProvider(string productCode, string onboardingKey, string onboardingUrl)
        {
            _providerReady = new[] { productCode, onboardingKey, onboardingUrl }.All(value => !string.IsNullOrWhiteSpace(value));
            return _providerReady;
        }

        public bool IsPlatinumProviderReady() => _providerReady;

        public void UploadTelemetryData(string providerName, List<KeyValuePair<string, string>> data, bool sendMachineStatistic)
        {
            string pairs = string.Join(", ", data.Select(pair => $"{pair.Key}={pair.Value}"));
            lock (_writer)
            {
                _writer.WriteLine($"Upload {providerName} (machine statistic: {sendMachineStatistic}): {pairs}");
            }
        }
    }
}
