// Stand-in for the HealthMonitor host's probe contract (Velvodex.Core.HealthMonitor.Contracts), which is not served here.
using System;
using System.Collections.Generic;
using FluentResults;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;

namespace Velvodex.Core.HealthMonitor.Contracts.Interfaces
{
    /// <summary>A probe that the host creates, initialises, starts and stops, collecting its metrics.</summary>
    public interface IProbe : IDisposable
    {
        Result Initialise(ProbeDefinition definition);

        Result Start();

        Result Stop();

        ProbeDefinition Definition { get; }

        IReadOnlyCollection<MetricDefinition> MetricDefinitions { get; }

        event EventHandler<Metric> NewMetric;
    }
}
