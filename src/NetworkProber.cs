/*
 * Builds and drives a network probe from a ProbeDefinition: Initialise parses and validates the
 * configuration dictionary, picks an HTTP or SIP client from the destination URL scheme,
 * initialises it and wraps it in a NetworkProbeTask. Start runs that task and, for every probe
 * result, lets each response evaluation strategy turn it into metrics, raising NewMetric for each
 * one. The strategies list and the task are shared between Initialise and the callbacks, so
 * Initialise must succeed before Start or Stop do anything but return a failure.
 */
using FluentResults;
using Serilog;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies;
using Velvodex.Core.HealthMonitor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Velvodex.FluentResultsExtensions;

namespace Velvodex.Core.HealthMonitor.Probes
{
    /// <summary>
    /// Implements a probe which probes an IP endpoint using different methods
    /// </summary>
    internal class NetworkProber : IDisposable
    {
        private readonly ILogger logger = Log.ForContext<NetworkProber>();

        /// <summary>
        /// Evaluated in insertion order for each probe result, so metrics are raised in that order.
        /// </summary>
        private readonly List<ResponseEvaluationStrategy> responseEvaluationStrategies = new List<ResponseEvaluationStrategy>();

        /// <summary>
        /// The default response timeout in milliseconds. May be overriden by the probing definition.
        /// </summary>
        private const int DefaultResponseTimeoutMilliseconds = 500;

        /// <summary>
        /// The probing interval in seconds. May be overriden by the probing definition.
        /// </summary>
        private const int DefaultProbingIntervalSeconds = 30;

        /// <summary>
        /// Stays null when Initialise fails at any step, which is how Start and Stop detect an
        /// uninitialised probe.
        /// </summary>
        private NetworkProbeTask probeTask;

        /// <summary>
        /// Mandatory parameter names of the probe definition configuration file structure.
        /// </summary>
        private static readonly string[] MandatoryParameterNames = {
            "destination",
            "probingIntervalSeconds"
        };

        /// <summary>
        /// Gets the definition as the probe initialised it
        /// </summary>
        public ProbeDefinition Definition { get; private set; }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposing the task also disposes the client it holds.
            probeTask?.Dispose();
        }

        public event EventHandler<Metric> NewMetric;

        /// <summary>
        /// Initialises the probe with the given probe definition.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="responseEvaluationStrategies"></param>
        /// <returns>Result object containing success or error.</returns>
        public Result Initialise(ProbeDefinition definition, IEnumerable<ResponseEvaluationStrategy> responseEvaluationStrategies)
        {
            // Stored before validation, so Definition reports it even when initialisation then
            // fails.
            Definition = definition;

            this.responseEvaluationStrategies.AddRange(responseEvaluationStrategies);

            var configResult = ParseConfiguration(Definition.Configuration);
            if (configResult.IsFailed)
            {
                return configResult.ToResult();
            }

            // Only the URL decides the client type; the rest of the configuration goes to the
            // client's own Initialise.
            var clientResult = CreateNetworkProbeClient(configResult.Value.DestinationUrl);
            if (clientResult.IsFailed)
            {
                return clientResult.ToResult();
            }
            var networkProbeClient = clientResult.Value;

            var initialise = networkProbeClient.Initialise(configResult.Value);
            if (initialise.IsFailed)
            {
                // No task owns the client yet, so it is disposed here; once the client is passed
                // to the task, the task's Dispose releases it.
                networkProbeClient.Dispose();
                return initialise;
            }

            probeTask = new NetworkProbeTask(
                configResult.Value.ProbingIntervalSeconds,
                configResult.Value.Continuous,
                networkProbeClient
            );

            return Result.Ok();
        }

        /// <summary>
        /// Starts the probe task after it has been initialised
        /// </summary>
        /// <returns>Empty successful result or failure result</returns>
        public Result Start()
        {
            if (probeTask == null)
            {
                return Result.Fail("Probe not initialised").Log(logger);
            }
            // The callback runs on the task's background thread, once per probe result.
            probeTask.Start(result =>
            {
                foreach (var metricsProcessingResult in
                    responseEvaluationStrategies.Select(responseEvaluationStrategy => responseEvaluationStrategy.Evaluate(result)))
                {
                    // A failed evaluation is skipped without logging, so the remaining strategies
                    // still report their metrics.
                    if (metricsProcessingResult.IsFailed)
                    {
                        continue;
                    }

                    foreach (var metric in metricsProcessingResult.Value)
                    {
                        try
                        {
                            NewMetric?.Invoke(this, metric);
                        }
                        catch (Exception e)
                        {
                            // A throwing subscriber is only logged as a warning combined with the
                            // probe result, so the other metrics and later probes still go out.
                            Result.Merge(result, Result.Fail(new Error("OnNewMetric callback failed.").CausedBy(e))).LogWarning(logger);
                        }
                    }
                }
            });
            // Success means only that the loop was launched; probe failures surface as results
            // passed to the strategies.
            return Result.Ok();
        }

        /// <summary>
        /// Stops the probe task
        /// </summary>
        /// <returns>Empty successful result or failure result</returns>
        public Result Stop()
        {
            if (probeTask == null)
            {
                return Result.Fail("Probe not initialised").Log(logger);
            }
            // Only signals cancellation; the loop ends at its next check and this returns without
            // waiting.
            probeTask.Cancel();

            return Result.Ok();
        }

        /// <summary>
        /// Parses the given configuration dictionary, checks if all properties exist and if their values are valid.
        /// </summary>
        /// <param name="configuration">the configuration object</param>
        /// <returns>Network probe-specific configurations</returns>
        internal Result<NetworkProbeConfiguration> ParseConfiguration(IReadOnlyDictionary<string, object> configuration)
        {
            // Both destination and probingIntervalSeconds must be present; the remaining keys fall
            // back to defaults.
            var result = configuration.AreKeysPresent(MandatoryParameterNames);
            if (result.IsFailed)
            {
                return result.ToResult<NetworkProbeConfiguration>().Log(logger);
            }

            var networkProbeConfiguration = new NetworkProbeConfiguration();

            var parseResult = configuration.GetUriValue("destination");
            if (parseResult.IsFailed)
            {
                return parseResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }

            networkProbeConfiguration.DestinationUrl = parseResult.Value;

            if (parseResult.Value.Port == -1)
            {
                return Result.Fail<NetworkProbeConfiguration>("missing port in 'destination' url").Log(logger);
            }

            var intParseResult = configuration.GetIntegerValue("probingIntervalSeconds", DefaultProbingIntervalSeconds);
            if (intParseResult.IsFailed)
            {
                return intParseResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }

            networkProbeConfiguration.ProbingIntervalSeconds = intParseResult.Value;

            // Optional key, with 500 ms as the default handed to the lookup.
            intParseResult = configuration.GetIntegerValue("responseTimeoutMilliseconds", DefaultResponseTimeoutMilliseconds);
            if (intParseResult.IsFailed)
            {
                return intParseResult.ToResult<NetworkProbeConfiguration>().Log(logger);
            }

            networkProbeConfiguration.ResponseTimeoutMilliseconds = intParseResult.Value;

            // Continuous probing defaults to true, skipTlsCheck defaults to false, and the SIP
            // transport defaults to Udp.
            var booleanResult = configuration.GetBooleanValue("continuousProbing", true);
            networkProbeConfiguration.Continuous = booleanResult.Value;

            booleanResult = configuration.GetBooleanValue("skipTlsCheck", false);
            networkProbeConfiguration.SkipTlsCheck = booleanResult.Value;

            var sipProbingTransport = configuration.GetEnumValue("sipTransportMode", SipTransportMode.Udp);
            networkProbeConfiguration.SipTransport = sipProbingTransport.Value;

            return Result.Ok(networkProbeConfiguration);
        }

        private static Result<INetworkProbeClient> CreateNetworkProbeClient(Uri destinationUri)
        {
            INetworkProbeClient newClient;
            switch (destinationUri.Scheme)
            {
                case "http":
                case "https":
                {
                    newClient = new HTTP.HttpProbeClient();
                    break;
                }
                case "sip":
                case "sips":
                {
                    newClient = new SIP.SipProbeClient();
                    break;
                }
                default:
                    // Any other scheme, such as tcp, fails with an empty message caused by
                    // ArgumentOutOfRangeException, and Initialise returns before a task exists.
                    return Result.Fail<INetworkProbeClient>(new Error("").CausedBy(new ArgumentOutOfRangeException()));
            }

            return Result.Ok(newClient);
        }
    }
}
