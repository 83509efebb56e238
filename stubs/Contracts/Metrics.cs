// Stand-in for the HealthMonitor host's metric contracts (Velvodex.Core.HealthMonitor.Contracts), which are not served here.
using FluentResults;

namespace Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics
{
    public enum MetricKind
    {
        Gauge,
        Boolean,
        Double
    }

    /// <summary>Describes a metric and creates its values; a value that does not fit the kind fails.</summary>
    public class MetricDefinition
    {
        public MetricDefinition(MetricKind kind, string name, string description)
        {
            Kind = kind;
            Name = name;
        }

        public MetricKind Kind { get; }

        public string Name { get; }

        public Result<Metric> Create(string sourceProbeName) => Create(sourceProbeName, 0d, "");

        public Result<Metric> Create(string sourceProbeName, double value, string label)
        {
            return Kind switch
            {
                MetricKind.Gauge  => Result.Ok<Metric>(new Gauge(this, sourceProbeName, label, value)),
                MetricKind.Double => Result.Ok(new Metric(this, sourceProbeName, label, value)),
                _                 => Result.Fail<Metric>($"{this} takes no number")
            };
        }

        public Result<Metric> Create(string sourceProbeName, bool value, string label)
        {
            return Kind == MetricKind.Boolean
                ? Result.Ok(new Metric(this, sourceProbeName, label, value ? 1 : 0))
                : Result.Fail<Metric>($"{this} takes no boolean");
        }

        public override string ToString() => $"{Name} ({Kind})";
    }

    /// <summary>A value of a metric, as a probe raised it; a boolean is 1 or 0.</summary>
    public class Metric
    {
        public Metric(MetricDefinition definition, string sourceProbeName, string label, double value)
        {
            Definition      = definition;
            SourceProbeName = sourceProbeName;
            Label           = label;
            Value           = value;
        }

        public MetricDefinition Definition { get; }

        public string SourceProbeName { get; }

        public string Label { get; }

        public double Value { get; protected set; }
    }

    public class Gauge : Metric
    {
        public Gauge(MetricDefinition definition, string sourceProbeName, string label, double value)
            : base(definition, sourceProbeName, label, value)
        {
        }

        public new double Value
        {
            get => base.Value;
            set => base.Value = value;
        }
    }
}
