/*
 * Turns each probe Result into gauge metrics and keeps a running count of consecutive failures.
 * The constructor registers both metric definitions with the base class. On failure, Evaluate
 * raises the count and reports it. On success, it reports the response time, plus a zero count if
 * a failure streak just ended. The count lives in the instance, so calls must arrive in probe
 * order and one instance tracks one streak.
 */
using System.Collections.Generic;
using System.Linq;
using FluentResults;
using Serilog;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Probes.Model;

namespace Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies
{
    public class ResponseTimeEvaluationStrategy : ResponseEvaluationStrategy
    {
        /// <summary>
        /// Counts failures since the last success; it resets to zero on each success.
        /// </summary>
        private int numberOfConsecutiveFailedProbings;
        private readonly ILogger logger = Log.ForContext<ResponseTimeEvaluationStrategy>();

        private readonly MetricDefinition numberOfFailedProbesMetricDefinition = new MetricDefinition(MetricKind.Gauge, "velvodex_number_of_failed_probes", "Number of consecutively failed probings.");
        private readonly MetricDefinition responseTimeMetricDefinition         = new MetricDefinition(MetricKind.Gauge, "velvodex_response_time_milliseconds", "Response time of last probing in milliseconds.");

        public ResponseTimeEvaluationStrategy(string sourceProbeName) : base(sourceProbeName)
        {
            MetricDefinitions = new List<MetricDefinition> {responseTimeMetricDefinition, numberOfFailedProbesMetricDefinition};
        }

        public override Result<IEnumerable<Metric>> Evaluate(Result<NetworkProbeResponseData> probeResult)
        {
            var metrics = new List<Metric>();

            if (probeResult.IsFailed)
            {
                numberOfConsecutiveFailedProbings++;
                CreateAndAddMetric(metrics, numberOfFailedProbesMetricDefinition, SourceProbeName, numberOfConsecutiveFailedProbings);
            }
            else
            {
                // The zero is sent only on the first success after failures. Results failed,
                // failed, ok report 1, 2, then 0 with the time; a later success reports only the
                // time.
                if (numberOfConsecutiveFailedProbings > 0)
                {
                    CreateAndAddMetric(metrics, numberOfFailedProbesMetricDefinition, SourceProbeName, 0);
                }

                numberOfConsecutiveFailedProbings = 0;
                // Value is read only in this branch, where the Result has succeeded.
                CreateAndAddMetric(metrics, responseTimeMetricDefinition, SourceProbeName, probeResult.Value.ResponseTimeMilliseconds);
            }

            return Result.Ok(metrics.AsEnumerable());
        }

        private void CreateAndAddMetric(ICollection<Metric> metricList, MetricDefinition metricDefinition, string sourceProbeName, double metricValue)
        {
            var result = metricDefinition.Create(sourceProbeName, metricValue, "");
            // A failed creation drops only this one metric with a warning, and Evaluate still
            // returns Ok with the others.
            if (result.IsFailed)
            {
                logger.Warning("Could not create metric.");
                return;
            }

            metricList.Add(result.Value);
        }
    }
}
