// Stand-in for the agent's data objects and the BIOS event capture plugin's records: plain records holding
// what their maker gives them.
#region Using Directives

using System;
using System.Collections.Generic;
using Torritix.TrustedDevice.Sel.Interfaces;
#endregion

namespace Torritix.TrustedDevice.Common.DataObjects
{
    public interface IBiosVerificationData
    {
        string ReturnCode { get; }
        string BiosVerification { get; }
        DateTime CollectionTime { get; }
    }

    public interface IEndpointDataInfo
    {
        string BiosVersion { get; }
        string ImageId { get; }
        DateTime LocalTimeStamp { get; }
    }

    public interface IIndicatorOfAttackChainData
    {
        string Category { get; }
        string ChainName { get; }
        DateTime LastUpdated { get; }
        int Percentage { get; }
        string TriggerType { get; }
        IReadOnlyDictionary<string, bool> ThreatCriteria { get; }
    }

    public record BiosVerificationData(string ReturnCode, string BiosVerification, DateTime CollectionTime) : IBiosVerificationData;

    public record EndpointDataInfo(string BiosVersion, string ImageId, DateTime LocalTimeStamp) : IEndpointDataInfo;

    public record IndicatorOfAttackChainData(string Category, string ChainName, DateTime LastUpdated, int Percentage, string TriggerType,
        IReadOnlyDictionary<string, bool> ThreatCriteria) : IIndicatorOfAttackChainData;
}

namespace Torritix.TrustedDevice.Sel.Interfaces
{
    /// <summary>
    /// A captured event.
    /// </summary>
    public interface IEventData
    {
    }
}

namespace Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records
{
    /// <summary>
    /// A BIOS attribute change captured by the BIOS event capture plugin.
    /// </summary>
    public record BiosEventRecord(string EventCode, DateTime Timestamp, string NewValue, string OldValue) : IEventData
    {
        public void GetIoAEventData(out string newValue, out string oldValue)
        {
            newValue = NewValue;
            oldValue = OldValue;
        }
    }
}
