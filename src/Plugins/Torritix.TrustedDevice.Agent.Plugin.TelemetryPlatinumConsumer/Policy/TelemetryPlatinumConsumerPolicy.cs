#region Using Directives

using System;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Common;
#endregion

namespace Torritix.TrustedDevice.Agent.Plugin.TelemetryPlatinumConsumer.Policy
{
    /// <summary>
    /// Telemetry Platinum Consumer Policies
    /// </summary>
    [Serializable]
    [XmlRootAttribute(PolicyName)]
    public class TelemetryPlatinumConsumerPolicy
    {
        /// <summary>
        /// Policy name
        /// </summary>
        public const string PolicyName = "TelemetryPlatinumConsumerPolicy";

        /// <summary>
        /// Default time to wait before considering the agent started.
        /// </summary>
        public const int DefaultDelayedStartup = 3;

        /// <summary>
        /// Time to wait before considering the agent started.
        /// </summary>
        [XmlElement(nameof(DelayedStartupInMinutes))]
        public int DelayedStartupInMinutes { get; set; } = DefaultDelayedStartup;

        /// <summary>
        /// Logs the policy values.
        /// </summary>
        /// <param name="logHelper">Log Helper object.</param>
        /// <exception cref="ArgumentNullException">Null log helper object</exception>
        public void LogPolicyValues(ILogHelper logHelper)
        {
            // Checked before any logging so a missing helper fails with a named argument, not a
            // NullReferenceException.
            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }
            // When the XML has no DelayedStartupInMinutes element, the serializer leaves the
            // initializer value, so this logs 3. Zero or negative values are logged as they are,
            // with no range check.
            logHelper.LogInfo($"{nameof(DelayedStartupInMinutes)}: {DelayedStartupInMinutes}");
        }
    }
}
