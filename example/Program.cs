// Does the HealthMonitor host's part for one probe: creates it from a definition, initialises and starts it,
// prints each metric it raises, and stops it at Enter or end of input.
using System;
using System.Linq;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Velvodex.Core.HealthMonitor.Probes;

IProbe probe = args.FirstOrDefault() switch
{
    nameof(ResponseTimeProbe)    => new ResponseTimeProbe(),
    nameof(ConfigDataStoreProbe) => new ConfigDataStoreProbe(),
    nameof(NetworkProbe)         => new NetworkProbe(),
    _                            => null
};

if (probe == null || args.Length < 2)
{
    Console.Error.WriteLine("usage: ResponseTimeProbe|ConfigDataStoreProbe|NetworkProbe <probe name> key=value ...");
    return 2;
}

var definition = new ProbeDefinition
{
    Name          = args[1],
    Configuration = args.Skip(2).Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => (object) pair.ElementAtOrDefault(1))
};

probe.NewMetric += (sender, metric) =>
    Console.WriteLine(string.Join(" ", new[] {metric.Definition.Name, metric.SourceProbeName, metric.Label, metric.Value.ToString()}
                                           .Where(part => !string.IsNullOrEmpty(part))));

var initialised = probe.Initialise(definition);
if (initialised.IsFailed)
{
    initialised.Errors.ForEach(error => Console.Error.WriteLine($"Initialise failed: {error}"));
    return 1;
}

Console.WriteLine($"metrics: {string.Join(", ", probe.MetricDefinitions.Select(metricDefinition => metricDefinition.Name))}");
probe.Start();
Console.ReadLine();
probe.Stop();
probe.Dispose();
return 0;
