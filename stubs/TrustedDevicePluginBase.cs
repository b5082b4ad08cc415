// Stand-in for the Torritix trusted device plugin framework: the plugins' base class and the log helper.
#region Using Directives

using System;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
#endregion

namespace Torritix.TrustedDevice.Common
{
    /// <summary>
    /// Writes a plugin's log.
    /// </summary>
    public interface ILogHelper
    {
        void LogTrace(string message);
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogException(string message, Exception exception);
    }

    /// <summary>
    /// Log helper writing each line, with the plugin's prefix, to the console.
    /// </summary>
    public class ConsoleLogHelper : ILogHelper
    {
        private readonly string _prefix;

        public ConsoleLogHelper(string prefix)
        {
            _prefix = prefix;
        }

        public void LogTrace(string message) => Write("Trace", message);
        public void LogDebug(string message) => Write("Debug", message);
        public void LogInfo(string message) => Write("Info", message);
        public void LogWarning(string message) => Write("Warning", message);
        public void LogError(string message) => Write("Error", message);
        public void LogException(string message, Exception exception) => Write("Error", $"{message} {exception}");

        private void Write(string level, string message)
        {
            Console.WriteLine($"[{_prefix}] {level}: {message}");
        }
    }

    /// <summary>
    /// Base class of the trusted device plugins: the part of the agent that each plugin calls.
    /// </summary>
    public abstract class TrustedDevicePluginBase
    {
        private readonly IAgent _agent;
        private Timer _delayedStartTimer;
        private Thread _thread;

        protected TrustedDevicePluginBase(IAgent agent, Guid pluginGuid, ILogHelper log, string logPrefix, object threadHelperFactory)
        {
            _agent = agent;
            LogHelper = log ?? new ConsoleLogHelper(logPrefix);
        }

        /// <summary>
        /// The plugin's information as the agent reads it, its state included.
        /// </summary>
        public AgentPluginInfo PluginInfo { get; protected set; }

        public ILogHelper LogHelper { get; }

        public bool IsPluginInitialized { get; protected set; }

        public bool IsPluginStopped { get; protected set; }

        protected string ThreadName { get; set; }

        protected bool ThreadAborting { get; private set; }

        public virtual void InitializePlugin()
        {
        }

        public virtual void DelayedStartupNotification()
        {
        }

        public virtual void StopPlugin()
        {
        }

        protected void InvokeFunction(Action function)
        {
            InvokeFunction(function, null);
        }

        /// <summary>
        /// Runs the function, logging and swallowing its exception, and always runs the final action.
        /// </summary>
        protected void InvokeFunction(Action function, Action finalAction)
        {
            try
            {
                function();
            }
            catch (Exception ex)
            {
                LogHelper.LogException("Caught an exception", ex);
            }
            finally
            {
                finalAction?.Invoke();
            }
        }

        /// <summary>
        /// Runs the function as the other forms do; gives the default value when it failed.
        /// </summary>
        protected T InvokeFunction<T>(Func<T> function, Action finalAction)
        {
            T result = default;
            InvokeFunction(() => { result = function(); }, finalAction);
            return result;
        }

        protected void SetManagerState(ManagerState state)
        {
            PluginInfo.PluginState = state.ToString();
        }

        protected ITrustedDevicePolicyProxy GetPolicyProxy()
        {
            return _agent.GetPlugin(PolicyProxyPlugin.PluginGuid) as ITrustedDevicePolicyProxy;
        }

        protected IDataAggregator GetDataAggregator()
        {
            return _agent.GetPlugin(DataAggregatorPlugin.PluginGuid) as IDataAggregator;
        }

        protected T AcquireInterfaceFromPlugin<T>(string pluginGuid) where T : class
        {
            return _agent.GetPlugin(new Guid(pluginGuid)) as T;
        }

        /// <summary>
        /// Has <see cref="DelayedStartupNotification"/> called once the delay has passed, as the agent does.
        /// </summary>
        protected void SetDelayedStartNotification(TimeSpan delay)
        {
            _delayedStartTimer = new Timer(_ => DelayedStartupNotification(), null, delay, Timeout.InfiniteTimeSpan);
        }

        protected void StartThread(Action threadStart)
        {
            _thread = new Thread(() => threadStart()) { IsBackground = true };
            _thread.Start();
        }

        protected void StopThread()
        {
            ThreadAborting = true;
            _thread?.Join();
        }
    }
}
