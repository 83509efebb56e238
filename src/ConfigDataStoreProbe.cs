/*
 * Adapts a NetworkProber to the IProbe contract, evaluating each probe response first with a
 * config-data-store system health strategy and then with a response time strategy. Initialise
 * builds both strategies from the definition name, records their metric definitions, subscribes to
 * the prober's metrics and hands it the strategies. Start, Stop, Definition and Dispose all
 * delegate to that prober, so Initialise must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using FluentResults;
using Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies;

namespace Velvodex.Core.HealthMonitor.Probes
{
    /// <summary>
    /// The config data store probe. Probes for the availability of the config data store
    /// </summary>
    public class ConfigDataStoreProbe : IProbe
    {
        /// <summary>
        /// Filled in Initialise from the strategies, in the same order they are evaluated, and it
        /// keeps its entries even when the prober's initialisation fails.
        /// </summary>
        private readonly List<MetricDefinition> metricDefinitions = new List<MetricDefinition>();
        private NetworkProber networkProber;

        /// <inheritdoc />
        public void Dispose()
        {
            networkProber.Dispose();
        }

        /// <inheritdoc />
        public Result Initialise(ProbeDefinition definition)
        {
            var responseTimeEvaluationStrategy = new ResponseTimeEvaluationStrategy(definition.Name);
            var systemHealthEvaluationStrategy = new ConfigDataStoreSystemHealthEvaluationStrategy(definition.Name);

            var responseEvaluationStrategies = new List<ResponseEvaluationStrategy>
            {
                systemHealthEvaluationStrategy,
                responseTimeEvaluationStrategy
            };

            metricDefinitions.AddRange(responseEvaluationStrategies.SelectMany(strategy => strategy.MetricDefinitions));

            networkProber = new NetworkProber();
            // Re-raises each metric with the prober as sender, not this probe.
            networkProber.NewMetric += (sender, metric) =>
            {
                NewMetric?.Invoke(sender, metric);
            };

            // Any configuration or client failure from the prober is returned unchanged, and Start
            // afterwards then reports the probe as not initialised.
            return networkProber.Initialise(definition, responseEvaluationStrategies);
        }

        /// <inheritdoc />
        public Result Start()
        {
            return networkProber.Start();
        }

        /// <inheritdoc />
        public Result Stop()
        {
            return networkProber.Stop();
        }

        /// <inheritdoc />
        public ProbeDefinition Definition => networkProber.Definition;

        /// <inheritdoc />
        public IReadOnlyCollection<MetricDefinition> MetricDefinitions => metricDefinitions;

        /// <inheritdoc />
        public event EventHandler<Metric> NewMetric;
    }
}
