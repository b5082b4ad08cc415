// Stand-in for the agent's data aggregator plugin: data providers register sources and publish records,
// consumers are told of each record published to a source they hold and query it.
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace Torritix.TrustedDevice.Common.DataAggregator
{
    /// <summary>
    /// Kind of a data source.
    /// </summary>
    public enum DataSourceType
    {
        /// <summary>
        /// Holds its latest value.
        /// </summary>
        Value,

        /// <summary>
        /// Holds its records, oldest first.
        /// </summary>
        Queue
    }

    /// <summary>
    /// The Vela data type: the telemetry sources.
    /// </summary>
    public class VelaDataType
    {
        public Guid DataTypeId { get; } = new Guid("{5E0C7A41-8B2D-4F3A-9C6E-7D1F2A3B4C5D}");
    }

    /// <summary>
    /// Tells a consumer that a source has data.
    /// </summary>
    public class SourceDataAvailableEventArgs : EventArgs
    {
        public SourceDataAvailableEventArgs(Guid dataSourceId, DataSourceType dataSourceType)
        {
            DataSourceId = dataSourceId;
            DataSourceType = dataSourceType;
        }

        public Guid DataProviderId { get; set; }
        public Guid DataSourceId { get; }
        public DataSourceType DataSourceType { get; }
    }

    public interface IDataAggregator
    {
        IDataConsumer CreateConsumer(Guid consumerId);
    }

    public interface IConsumedDataSource
    {
        Guid DataProviderId { get; }
        Guid DataSourceId { get; }
        DataSourceType DataSourceType { get; }
        object Query(bool singleRecord);
    }

    public interface IDataConsumer : IDisposable
    {
        event EventHandler<SourceDataAvailableEventArgs> DataAvailable;
        IEnumerable<IConsumedDataSource> Sources { get; }
        void AddDataSourcesByType(Guid dataTypeId);
        void AddDataSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType);
        IConsumedDataSource Find(SourceDataAvailableEventArgs dataAvailable);
    }

    /// <summary>
    /// The data aggregator: the sources that the providers registered and the consumers of them.
    /// </summary>
    public class DataAggregatorPlugin : IDataAggregator
    {
        public static readonly Guid PluginGuid = new Guid("{9A8B7C6D-5E4F-4A3B-8C2D-1E0F9A8B7C6D}");

        private readonly Dictionary<(Guid, Guid), DataSource> _sources = new Dictionary<(Guid, Guid), DataSource>();
        private readonly List<DataConsumer> _consumers = new List<DataConsumer>();

        /// <summary>
        /// Registers a provider's source.
        /// </summary>
        public void RegisterSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType, Guid dataTypeId)
        {
            GetSource(dataProviderId, dataSourceId, dataSourceType, dataTypeId);
        }

        /// <summary>
        /// Publishes a record to a registered source and tells each consumer holding it.
        /// </summary>
        public void Publish(Guid dataProviderId, Guid dataSourceId, object record)
        {
            DataSource source;
            DataConsumer[] consumers;
            lock (_sources)
            {
                source = _sources[(dataProviderId, dataSourceId)];
                consumers = _consumers.ToArray();
            }
            source.Add(record);
            foreach (DataConsumer consumer in consumers)
            {
                consumer.Notify(source);
            }
        }

        public IDataConsumer CreateConsumer(Guid consumerId)
        {
            var consumer = new DataConsumer(this);
            lock (_sources)
            {
                _consumers.Add(consumer);
            }
            return consumer;
        }

        internal DataSource GetSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType, Guid dataTypeId)
        {
            lock (_sources)
            {
                if (!_sources.TryGetValue((dataProviderId, dataSourceId), out DataSource source))
                {
                    source = new DataSource(dataProviderId, dataSourceId, dataSourceType, dataTypeId);
                    _sources.Add((dataProviderId, dataSourceId), source);
                }
                return source;
            }
        }

        internal DataSource[] GetSources(Guid dataTypeId)
        {
            lock (_sources)
            {
                return _sources.Values.Where(source => source.DataTypeId == dataTypeId).ToArray();
            }
        }

        internal void RemoveConsumer(DataConsumer consumer)
        {
            lock (_sources)
            {
                _consumers.Remove(consumer);
            }
        }
    }

    /// <summary>
    /// A provider's source: its latest value, or its queue of records.
    /// </summary>
    internal sealed class DataSource : IConsumedDataSource
    {
        private readonly Queue<object> _records = new Queue<object>();
        private object _value;

        public DataSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType, Guid dataTypeId)
        {
            DataProviderId = dataProviderId;
            DataSourceId = dataSourceId;
            DataSourceType = dataSourceType;
            DataTypeId = dataTypeId;
        }

        public Guid DataProviderId { get; }
        public Guid DataSourceId { get; }
        public DataSourceType DataSourceType { get; }
        public Guid DataTypeId { get; }

        public void Add(object record)
        {
            lock (_records)
            {
                if (DataSourceType == DataSourceType.Queue)
                {
                    _records.Enqueue(record);
                }
                else
                {
                    _value = record;
                }
            }
        }

        /// <summary>
        /// Gives the latest value, or the oldest record of a queue (all of them unless a single one is asked) as a list.
        /// </summary>
        public object Query(bool singleRecord)
        {
            lock (_records)
            {
                if (DataSourceType != DataSourceType.Queue)
                {
                    return _value;
                }
                if (_records.Count == 0)
                {
                    return null;
                }
                var records = new List<object>();
                do
                {
                    records.Add(_records.Dequeue());
                }
                while (!singleRecord && _records.Count > 0);
                return records;
            }
        }
    }

    /// <summary>
    /// A consumer of the aggregator's sources.
    /// </summary>
    internal sealed class DataConsumer : IDataConsumer
    {
        private readonly DataAggregatorPlugin _aggregator;
        private readonly List<DataSource> _sources = new List<DataSource>();

        public DataConsumer(DataAggregatorPlugin aggregator)
        {
            _aggregator = aggregator;
        }

        public event EventHandler<SourceDataAvailableEventArgs> DataAvailable;

        public IEnumerable<IConsumedDataSource> Sources
        {
            get
            {
                lock (_sources)
                {
                    return _sources.ToArray();
                }
            }
        }

        public void AddDataSourcesByType(Guid dataTypeId)
        {
            DataSource[] sources = _aggregator.GetSources(dataTypeId);
            lock (_sources)
            {
                _sources.AddRange(sources);
            }
        }

        public void AddDataSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType)
        {
            DataSource source = _aggregator.GetSource(dataProviderId, dataSourceId, dataSourceType, Guid.Empty);
            lock (_sources)
            {
                _sources.Add(source);
            }
        }

        public IConsumedDataSource Find(SourceDataAvailableEventArgs dataAvailable)
        {
            lock (_sources)
            {
                return _sources.FirstOrDefault(source => source.DataProviderId == dataAvailable.DataProviderId && source.DataSourceId == dataAvailable.DataSourceId);
            }
        }

        internal void Notify(DataSource source)
        {
            lock (_sources)
            {
                if (!_sources.Contains(source))
                {
                    return;
                }
            }
            DataAvailable?.Invoke(this, new SourceDataAvailableEventArgs(source.DataSourceId, source.DataSourceType) { DataProviderId = source.DataProviderId });
        }

        public void Dispose()
        {
            _aggregator.RemoveConsumer(this);
        }
    }
}
