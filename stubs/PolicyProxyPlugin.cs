// Stand-in for the agent's policy proxy plugin: holds the policy documents that the agent received.
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
#endregion

namespace Torritix.TrustedDevice.Common.Interfaces
{
    /// <summary>
    /// The agent's policies.
    /// </summary>
    public interface ITrustedDevicePolicyProxy
    {
        bool PolicyAvailable { get; }

        /// <summary>
        /// Gets the named policy, or the default policy when there is no such document.
        /// </summary>
        T GetPolicy<T>(string policyName, T defaultPolicy);
    }

    /// <summary>
    /// Policy proxy holding the policy documents (XML) by name.
    /// </summary>
    public class PolicyProxyPlugin : ITrustedDevicePolicyProxy
    {
        public static readonly Guid PluginGuid = new Guid("{3F1B4E2A-6C5D-4E8F-9A0B-1C2D3E4F5A6B}");

        private readonly IDictionary<string, string> _policyDocuments;

        public PolicyProxyPlugin(IDictionary<string, string> policyDocuments)
        {
            _policyDocuments = policyDocuments;
        }

        public bool PolicyAvailable => _policyDocuments.Count > 0;

        public T GetPolicy<T>(string policyName, T defaultPolicy)
        {
            if (!_policyDocuments.TryGetValue(policyName, out string policyDocument))
            {
                return defaultPolicy;
            }
            using (var reader = new StringReader(policyDocument))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
