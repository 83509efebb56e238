/*
 * Turns the response of a network probe into health metrics. Evaluate passes a failed probe result
 * through unchanged; otherwise it deserializes the JSON response body into a
 * ConfigDataStoreSystemHealth and builds metrics from it, returning a failure if parsing fails.
 * The constructor fills the inherited MetricDefinitions list with the same six definition
 * instances that later create the metrics, so what the strategy declares matches what it emits.
 * One metric is produced per definition, except the initialisation definition, which yields one
 * metric per service confirmation and may therefore appear zero or many times.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Serilog;
using FluentResults;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Probes.Model;
using Velvodex.FluentResultsExtensions;

namespace Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies
{
    public class ConfigDataStoreSystemHealthEvaluationStrategy : ResponseEvaluationStrategy
    {
        private readonly ILogger logger = Log.ForContext<ConfigDataStoreSystemHealthEvaluationStrategy>();

        /// <summary>
        /// Each definition is an instance field so that the declared list and the creation calls
        /// refer to the same object.
        /// </summary>
        private readonly MetricDefinition metricDefinitionSystemDatabaseSchemaMatch = new (MetricKind.Boolean, "velvodex_database_schema_match",
                                                                                        "actual database schema matches CDS expectation (1) or differs (0)");

        private readonly MetricDefinition metricDefinitionLastCall = new (MetricKind.Double, "velvodex_server_seconds_since_last_call",
                                                                          "Time (s) since VelvodexServer's last call (reported from CDS)");

        private readonly MetricDefinition metricDefinitionLastServerPing = new (MetricKind.Double, "velvodex_last_server_ping_seconds_ago",
                                                                                "Time (s) since VelvodexServer contacted CDS");

        private readonly MetricDefinition metricDefinitionCdsClientInitialised = new (MetricKind.Boolean, "velvodex_cds_client_initialised",
                                                                                      "CDS client reported successful initialisation to CDS (1), (0) otherwise");
        
        private readonly MetricDefinition metricDefinitionSystemIsLicensed = new (MetricKind.Boolean, "velvodex_system_is_licensed",
                                                                                  "VelvodexWare is licensed (1) or not (0)");

        private readonly MetricDefinition metricDefinitionSystemLicenseType = new (MetricKind.Double, "velvodex_system_license_type",
                                                                                   "VelvodexWare license type 0=Enterprise, 1=Hosted, 2=Cloud, 3=CloudLicensed");

        public ConfigDataStoreSystemHealthEvaluationStrategy(string sourceProbeName) : base(sourceProbeName)
        {
            // MetricDefinitions has to be filled here, at construction, so the base class can see
            // it before any call to Evaluate.
            CreateMetricDefinitions();
        }

        public override Result<IEnumerable<Metric>> Evaluate(Result<NetworkProbeResponseData> probeResult)
        {
            // Reading Value on a failed FluentResults result throws, so the body is only logged
            // when the probe succeeded.
            logger.Debug("Evaluate response '{0}'", probeResult.IsFailed ? "(probe failed)" : probeResult.Value.ResponseBody);
            if (probeResult.IsFailed)
            {
                // ToResult keeps the probe's errors and only changes the value type, so the caller
                // sees why the probe failed.
                return probeResult.ToResult<IEnumerable<Metric>>().LogVerbose(logger);
            }

            var cdsSystemHealthResult = ParseResponseAndCreateCdsSystemHealth(probeResult.Value.ResponseBody);
            return cdsSystemHealthResult
                .IsFailed ?
                    cdsSystemHealthResult.ToResult<IEnumerable<Metric>>() :
                    CreateMetricsFromCdsSystemHealth(cdsSystemHealthResult.Value);
        }

        private void CreateMetricDefinitions()
        {
            // The list order differs from the order in which CreateMetricsFromCdsSystemHealth
            // emits metrics; nothing here relies on the two orders matching.
            MetricDefinitions = new List<MetricDefinition>
            {
                metricDefinitionSystemDatabaseSchemaMatch,
                metricDefinitionLastCall,
                metricDefinitionCdsClientInitialised,
                metricDefinitionLastServerPing,
                metricDefinitionSystemIsLicensed,
                metricDefinitionSystemLicenseType
            };
        }

        private Result<ConfigDataStoreSystemHealth> ParseResponseAndCreateCdsSystemHealth(string responseString)
        {
            try
            {
                // A null body raises ArgumentNullException, which is an ArgumentException, and
                // malformed JSON raises JsonException; both are caught below, while any other
                // exception reaches the caller.
                return Result.Ok(JsonSerializer.Deserialize<ConfigDataStoreSystemHealth>(responseString));
            }
            catch (Exception e) when (e is ArgumentException || e is JsonException)
            {
                // The error has an empty message and carries the exception as its cause; a warning
                // is logged before the failure is returned.
                return Result.Fail<ConfigDataStoreSystemHealth>(new Error("").CausedBy(e)).LogWarning(logger);
            }
        }

        private Result<IEnumerable<Metric>> CreateMetricsFromCdsSystemHealth(ConfigDataStoreSystemHealth configDataStoreSystemHealth)
        {
            var metrics = new List<Metric>();
            
            // The two schema versions are compared ignoring case under the current culture, so
            // "V12" and "v12" give true (1), while "12" and "13" give false (0).
            CreateAndAddMetric(metrics, metricDefinitionSystemDatabaseSchemaMatch, configDataStoreSystemHealth.ActualSchemaVersion
                                                                                                              .Equals(configDataStoreSystemHealth.ExpectedSchemaVersion,
                                                                                                                      StringComparison
                                                                                                                          .CurrentCultureIgnoreCase));
            CreateAndAddMetric(metrics, metricDefinitionLastServerPing, configDataStoreSystemHealth.SecondsSinceLastServerPing);
            CreateAndAddMetric(metrics, metricDefinitionLastCall, configDataStoreSystemHealth.SecondsSinceLastCall);
            // The server type is mapped to a numeric code before it becomes a double metric; for
            // example "Hosted" gives 1, and an unrecognised value such as "OnPrem" gives -1.
            CreateAndAddMetric(metrics, metricDefinitionSystemLicenseType, ConvertToServerTypeMetricValue(configDataStoreSystemHealth.ServerType));
            CreateAndAddMetric(metrics, metricDefinitionSystemIsLicensed, configDataStoreSystemHealth.Licensed);
            // This adds one metric per confirmation and none when the collection is empty.
            CreateConfigDataStoreInitialisedMetrics(metrics, metricDefinitionCdsClientInitialised,
                                                    configDataStoreSystemHealth.ServiceConfigurationLoadedConfirmations);
            
            return Result.Ok<IEnumerable<Metric>>(metrics);
        }

        private void CreateAndAddMetric(ICollection<Metric> metrics, MetricDefinition metricDefinition, bool metricValue)
        {
            // An empty string goes in as the third argument, whereas the per-service metrics put
            // the service name there.
            var metric = metricDefinition.Create(SourceProbeName, metricValue, "");
            
            if (metric.IsFailed)
            {
                logger.Warning($"Could not create metric {metricDefinition}");
            }
            
            metrics.Add(metric.Value);
        }
        
        /// <summary>
        /// The int license-type code resolves to this overload through the implicit int-to-double
        /// conversion; the bool overload cannot take it.
        /// </summary>
        private void CreateAndAddMetric(ICollection<Metric> metrics, MetricDefinition metricDefinition, double metricValue)
        {
            var metric = metricDefinition.Create(SourceProbeName, metricValue, "");
            
            if (metric.IsFailed)
            {
                logger.Warning($"Could not create metric {metricDefinition}");
            }
            
            metrics.Add(metric.Value);
        }

        private void CreateConfigDataStoreInitialisedMetrics(ICollection<Metric> metrics,
                                                             MetricDefinition metricDefinition,
                                                             IEnumerable<ServiceConfigurationLoadedConfirmation> serviceConfigurationLoadedConfirmations)
        {
            foreach (var conf in serviceConfigurationLoadedConfirmations)
            {
                // The lowercased service name tells the per-service metrics apart; for example,
                // "AuthService" becomes "authservice".
                var metric = metricDefinition.Create(SourceProbeName, conf.WithoutErrors, conf.ServiceName.ToLowerInvariant());
                if (metric.IsFailed)
                {
                    logger.Warning($"Could not create metric {metricDefinitionCdsClientInitialised}");
                }
                
                metrics.Add(metric.Value);
            }
        }
        
        /// <summary>
        /// Matching is exact and case-sensitive, so "cloud" falls through to -1.
        /// </summary>
        private static int ConvertToServerTypeMetricValue(string serverType)
        {
            return serverType switch
            {
                "Enterprise" => 0,
                "Hosted" => 1,
                "Cloud" => 2,
                "CloudLicensed" => 3,
                _ => -1
            };
        }
    }
}
