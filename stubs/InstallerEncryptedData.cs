// Stand-in for the agent's encrypted installer data (the values that the installer stores in the registry)
// and for the agent's system information.
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Globalization;
using Torritix.TrustedDevice.Common.Interfaces;
#endregion

namespace Torritix.TrustedDevice.Common.Interfaces
{
    /// <summary>
    /// Values that the installer stored for the agent.
    /// </summary>
    public interface IInstallerEncryptedData
    {
        /// <summary>
        /// Gets a stored value as the given type.
        /// </summary>
        /// <exception cref="ArgumentException">No value of that name was stored</exception>
        object GetValue(string name, Type type, bool encrypted);
    }
}

namespace Torritix.TrustedDevice.Common
{
    /// <summary>
    /// This machine's identity.
    /// </summary>
    public class SystemInformation
    {
        /// <summary>
        /// The machine's service tag: its name.
        /// </summary>
        public string ServiceTag => Environment.MachineName;
    }

    /// <summary>
    /// The values that the installer stores under a registry path and product id, kept for this process.
    /// </summary>
    public class InstallerEncryptedData : IInstallerEncryptedData
    {
        private static readonly ConcurrentDictionary<string, object> _registry = new ConcurrentDictionary<string, object>();

        private readonly string _registryKey;

        public InstallerEncryptedData(string productId, string serviceTag, string registryPath)
        {
            ArgumentNullException.ThrowIfNull(productId);
            ArgumentNullException.ThrowIfNull(serviceTag);
            ArgumentNullException.ThrowIfNull(registryPath);
            _registryKey = $"{registryPath}\\{productId}\\";
        }

        /// <summary>
        /// Stores a value as the installer does; a null value removes it.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (value == null)
            {
                _registry.TryRemove(_registryKey + name, out _);
            }
            else
            {
                _registry[_registryKey + name] = value;
            }
        }

        /// <inheritdoc/>
        public object GetValue(string name, Type type, bool encrypted)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(type);
            if (!_registry.TryGetValue(_registryKey + name, out object value))
            {
                throw new ArgumentException($"No value {name} is stored under {_registryKey}", nameof(name));
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
