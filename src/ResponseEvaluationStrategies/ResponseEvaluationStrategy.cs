/*
 * Abstract base for turning a network probe's result into metrics; subclasses fill in the metric
 * definitions and implement the evaluation, using the probe name passed at construction.
 */
using System.Collections.Generic;
using FluentResults;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Probes.Model;

namespace Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies
{
    public abstract class ResponseEvaluationStrategy
    {
        protected ResponseEvaluationStrategy(string sourceProbeName)
        {
            SourceProbeName = sourceProbeName;
        }

        /// <summary>
        /// Remains null until a subclass assigns it, because the base constructor never sets it.
        /// </summary>
        public IReadOnlyCollection<MetricDefinition> MetricDefinitions { get; protected set; }
        
        protected string SourceProbeName { get; }

        public abstract Result<IEnumerable<Metric>> Evaluate(Result<NetworkProbeResponseData> probeResult);
        
    }
}
