// Stand-in for the Torritix agent framework: the agent that loads plugins and the plugin description types.
#region Using Directives

using System;
using System.Collections.Generic;
#endregion

namespace Torritix.Client.Framework.Agent
{
    /// <summary>
    /// The agent that loads the plugins and hands them to each other.
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Gets a loaded plugin by its GUID, or null when the agent has no such plugin.
        /// </summary>
        /// <param name="pluginGuid">GUID of the plugin</param>
        object GetPlugin(Guid pluginGuid);
    }

    /// <summary>
    /// The agent: holds its plugins by their plugin GUIDs.
    /// </summary>
    public class TrustedDeviceAgent : IAgent
    {
        private readonly Dictionary<Guid, object> _plugins = new Dictionary<Guid, object>();

        /// <summary>
        /// Adds a loaded plugin.
        /// </summary>
        /// <param name="pluginGuid">GUID of the plugin</param>
        /// <param name="plugin">The plugin</param>
        public void AddPlugin(Guid pluginGuid, object plugin)
        {
            _plugins[pluginGuid] = plugin;
        }

        /// <inheritdoc/>
        public object GetPlugin(Guid pluginGuid)
        {
            return _plugins.TryGetValue(pluginGuid, out object plugin) ? plugin : null;
        }
    }

    /// <summary>
    /// Describes a plugin class to the agent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// A plugin's information as the agent reads it.
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
        public bool PoliciesEnforced { get; set; }
        public bool PluginEnabled { get; set; }
    }

    /// <summary>
    /// State of a plugin.
    /// </summary>
    public enum ManagerState
    {
        Active,
        Inactive,
        Error
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Marks how the agent's exception testing treats a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExceptionHandlingAttribute : Attribute
    {
        public bool IgnoreExceptionTesting { get; set; }
    }
}
