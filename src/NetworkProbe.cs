/*
 * Turns a probe definition into a repeating network check and reports each outcome as gauge
 * metrics. Initialise parses the configuration, picks an HTTP or SIP client from the destination
 * scheme, initialises it and wraps it in a NetworkProbeTask. Start hands that task a callback that
 * turns each probe result into gauges and raises NewMetric for each one. The consecutive-failure
 * counter is the only state that changes between probe results, and Start and Stop fail unless
 * Initialise has succeeded first.
 */
using Serilog;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Velvodex.Core.HealthMonitor.Probes.HTTP;
using Velvodex.Core.HealthMonitor.Probes.SIP;
using Velvodex.Core.HealthMonitor.Utilities;
using Velvodex.FluentResultsExtensions;
using FluentResults;
using System;
using System.Collections.Generic;

namespace Velvodex.Core.HealthMonitor.Probes
{
    public class NetworkProbe : IProbe, IDisposable
    {
        private readonly ILogger logger = Log.ForContext<NetworkProbe>();
        /// <summary>
        /// ParseConfiguration rejects the configuration if either of these keys is absent, before
        /// any value is read.
        /// </summary>
        private static readonly string[] MandatoryParameterNames = new[] { "destination", "probingIntervalSeconds" };
        private const int DefaultResponseTimeoutMilliseconds = 500;
        private const int DefaultProbingIntervalSeconds = 30;

        private readonly MetricDefinition numberOfFailedProbesMetricDefinition = new MetricDefinition(MetricKind.Gauge,
            "velvodex_number_of_failed_probes", "Number of consecutively failed probings.");

        private readonly MetricDefinition responseTimeMetricDefinition = new MetricDefinition(MetricKind.Gauge,
            "velvodex_response_time_milliseconds", "Response time of last probing in milliseconds.");

        /// <summary>
        /// Counts failed results since the last success; it is only changed inside
        /// CheckSuccessAndCreateMetrics.
        /// </summary>
        private int numberOfConsecutiveFailedProbings;

        /// <summary>
        /// Stays null until Initialise succeeds, and Start and Stop test for that null to refuse to
        /// run.
        /// </summary>
        private NetworkProbeTask probeTask;


        /// <summary>
        /// Deletes and frees up used resources.
        /// </summary>
        public void Dispose()
        {
            probeTask?.Dispose();
        }

        /// <summary>
        /// List of metric metadata to be exposed by this probe.
        /// </summary>
        public IReadOnlyCollection<MetricDefinition> MetricDefinitions { get; private set; }

        /// <summary>
        /// Gets the definition for this probe.
        /// </summary>
        public ProbeDefinition Definition { get; private set; }

        /// <summary>
        /// Initialise the probe.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public Result Initialise(ProbeDefinition definition)
        {
            // Definition is assigned before parsing, so it remains set even when Initialise
            // returns a failure.
            Definition = definition;

            var probeConfigurationResult = ParseConfiguration(Definition.Configuration);
            if (probeConfigurationResult.IsFailed) return probeConfigurationResult.ToResult();

            CreateMetricDefinitionList();

            var networkProbeClientResult = CreateNetworkProbeClient(probeConfigurationResult.Value.DestinationUrl);
            if (networkProbeClientResult.IsFailed) return networkProbeClientResult.ToResult();

            var networkProbeClient = networkProbeClientResult.Value;
            // The client receives the whole parsed configuration, including the timeout, TLS and
            // SIP transport settings, which this class does not use itself.
            var initialisationResult = networkProbeClient.Initialise(probeConfigurationResult.Value);
            if(initialisationResult.IsFailed)
            {
                // No task owns the client yet, so it is disposed here; on success ownership moves
                // to probeTask and Dispose releases it from there.
                networkProbeClient.Dispose();
                return initialisationResult;
            }

            probeTask = new NetworkProbeTask(probeConfigurationResult.Value.ProbingIntervalSeconds,
                probeConfigurationResult.Value.Continuous, networkProbeClient);

            return Result.Ok();
        }

        /// <summary>
        /// Event triggered whenever this probe collected a new metric.
        /// </summary>
        public event EventHandler<Metric> NewMetric;

        /// <summary>
        /// Start up the probe.
        /// </summary>
        /// <returns></returns>
        public Result Start()
        {
            if(probeTask == null)
            {
                return Result.Fail("Probe not initialised").Log(logger);
            }

            // The callback receives each probe result and keeps only the response time, so a
            // failed result arrives as a failed Result<double>.
            probeTask.Start(result =>
            {
                foreach (var metric in CheckSuccessAndCreateMetrics(result.Map(data => data.ResponseTimeMilliseconds)))
                {
                    // The try sits inside the loop, so an exception thrown by one handler is
                    // logged as a warning and the remaining metrics are still raised.
                    try
                    {
                        NewMetric?.Invoke(this, metric);
                    }
                    catch (Exception e)
                    {
                        // Merging with the probe result puts the probe's own outcome into the
                        // logged warning next to the handler's exception.
                        Result.Merge(result, Result.Fail(new Error("OnNewMetric callback failed.").CausedBy(e)))
                            .LogWarning(logger);
                    }
                }
            });


            return Result.Ok();
        }

        /// <summary>
        /// Stop the probe.
        /// </summary>
        /// <returns></returns>
        public Result Stop()
        {
            if (probeTask == null)
            {
                return Result.Fail("Probe not initialised").Log(logger);
            }

            probeTask.Cancel();

            return Result.Ok();
        }


        internal void CreateMetricDefinitionList()
        {
            MetricDefinitions = new List<MetricDefinition>()
            {
                responseTimeMetricDefinition, numberOfFailedProbesMetricDefinition
            };
        }

        /// <summary>
        /// Failure example: three failed results in a row yield one gauge each, with values 1, 2
        /// and 3, and no response-time gauge. A following success yields a failed-probes gauge of 0
        /// and then the response time. Later successes yield only the response time.
        /// </summary>
        internal IEnumerable<Metric> CheckSuccessAndCreateMetrics(Result<double> result)
        {
            var gauges = new List<Gauge>();

            // Reads Definition, so this needs Initialise to have set it first.
            var probeName = Definition.Name;

            if(result.IsFailed)
            {
                numberOfConsecutiveFailedProbings++;

                CreateAndAddMetric(gauges, numberOfFailedProbesMetricDefinition, probeName, numberOfConsecutiveFailedProbings);

                return gauges;
            }

            // Write '0' to 'number of failed probes' gauge, to let receiver know the successful probing after a series of failed probes.
            if (numberOfConsecutiveFailedProbings > 0)
            {
                CreateAndAddMetric(gauges, numberOfFailedProbesMetricDefinition, probeName, 0);
            }

            // Resetting after the zero gauge is written ensures the zero is sent just once after a
            // failure streak.
            numberOfConsecutiveFailedProbings = 0;

            CreateAndAddMetric(gauges, responseTimeMetricDefinition, probeName, result.Value);

            return gauges;
        }

        /// <summary>
        /// A definition that cannot be created, or that does not create a Gauge, is logged as fatal
        /// and skipped, so the caller gets a shorter list and no error.
        /// </summary>
        internal void CreateAndAddMetric(ICollection<Gauge> gaugeList, MetricDefinition metricDefinition, string sourceProbeName, double metricValue)
        {
            var metricResult = metricDefinition.Create(sourceProbeName);
            if (metricResult.IsFailed)
            {
                logger.Fatal("Could not create metric.");
                return;
            }

            if (metricResult.Value is Gauge gauge)
            {
                gauge.Value = metricValue;
                gaugeList.Add(gauge);

                return;
            }

            logger.Fatal($"Could not create metric. Unsupported metric type {metricDefinition.Kind}");
        }

        internal Result<NetworkProbeConfiguration> ParseConfiguration(IReadOnlyDictionary<string, object> configuration)
        {
            var parameterNamesResult = configuration.AreKeysPresent(MandatoryParameterNames);
            if (parameterNamesResult.IsFailed)
            {
                return parameterNamesResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }

            var networkProbeConfiguration = new NetworkProbeConfiguration();

            var destinationUriResult = configuration.GetUriValue("destination");
            if (destinationUriResult.IsFailed)
            {
                return destinationUriResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }
            else
            {
                networkProbeConfiguration.DestinationUrl = destinationUriResult.Value;
            }

            if (destinationUriResult.Value.Port == -1)
            {
                return Result.Fail<NetworkProbeConfiguration>("missing port in 'destination' url").Log(logger);
            }

            var intParseResult = configuration.GetIntegerValue("probingIntervalSeconds", DefaultProbingIntervalSeconds);
            if (intParseResult.IsFailed)
            {
                return intParseResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }
            else
            {
                networkProbeConfiguration.ProbingIntervalSeconds = intParseResult.Value;
            }

            // Optional key; 500 ms is used when it is absent.
            intParseResult = configuration.GetIntegerValue("responseTimeoutMilliseconds", DefaultResponseTimeoutMilliseconds);
            if (intParseResult.IsFailed)
            {
                return intParseResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }
            else
            {
                networkProbeConfiguration.ResponseTimeoutMilliseconds = intParseResult.Value;
            }

            // Optional flags: probing is continuous unless configured otherwise, and the TLS check
            // is done unless skipTlsCheck is set.
            var booleanResult = configuration.GetBooleanValue("continuousProbing", true);
            networkProbeConfiguration.Continuous = booleanResult.Value;
            booleanResult = configuration.GetBooleanValue("skipTlsCheck", false);
            networkProbeConfiguration.SkipTlsCheck = booleanResult.Value;

            // The SIP transport defaults to UDP and is parsed even for HTTP destinations.
            var sipTransportResult = configuration.GetEnumValue<SipTransportMode>("sipTransportMode", SipTransportMode.Udp);
            networkProbeConfiguration.SipTransport = sipTransportResult.Value;

            return Result.Ok(networkProbeConfiguration);
        }

        internal Result<INetworkProbeClient> CreateNetworkProbeClient(Uri destinationUri)
        {
            INetworkProbeClient networkProbeClient;

            // Uri schemes are lower-cased, so an HTTP or SIPS destination matches these cases
            // however it was written.
            switch (destinationUri.Scheme)
            {
                case "http":
                case "https":
                    networkProbeClient = new HttpProbeClient();
                    break;

                case "sip":
                case "sips":
                    networkProbeClient = new SipProbeClient();
                    break;

                // Any other scheme fails here, and Initialise returns this failure before it
                // creates any task.
                default:
                    return Result.Fail<INetworkProbeClient>(new Error("").CausedBy(new ArgumentOutOfRangeException()));
            }

            return Result.Ok(networkProbeClient);
        }
    }
}
