/*
 * Carries one probe's outcome, which ResponseTimeEvaluationStrategy reads for its response-time
 * gauge.
 */
namespace Velvodex.Core.HealthMonitor.Probes.Model
{
    public class NetworkProbeResponseData
    {
        public bool   IsSuccessful          { get; set; }
        public double ResponseTimeMilliseconds { get; set; }

        public string ResponseBody { get; set; }
    }
}
