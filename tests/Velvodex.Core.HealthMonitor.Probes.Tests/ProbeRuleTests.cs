/*
 * Checks probe rules by calling evaluation and validation members directly, with no network
 * traffic. It covers failure counting, how the system-health strategy treats bodies that are not
 * JSON or are unexpected, and how SIP answers are validated and found complete. It also checks
 * that Initialise refuses bad configurations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentResults;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Velvodex.Core.HealthMonitor.Probes.Model;
using Velvodex.Core.HealthMonitor.Probes.ResponseEvaluationStrategies;
using Velvodex.Core.HealthMonitor.Probes.SIP;
using Xunit;

namespace Velvodex.Core.HealthMonitor.Probes.Tests
{
    public class ProbeRuleTests
    {
        /// <summary>
        /// The fixed 7 ms makes the response-time value predictable.
        /// </summary>
        private static Result<NetworkProbeResponseData> Response(string body) =>
            Result.Ok(new NetworkProbeResponseData {IsSuccessful = true, ResponseTimeMilliseconds = 7, ResponseBody = body});

        public static TheoryData<string> FailureCountingProbes => new() {nameof(ResponseTimeEvaluationStrategy), nameof(NetworkProbe)};

        [Theory]
        [MemberData(nameof(FailureCountingProbes))]
        public void FailedProbingsCountUpAndTheFirstSuccessReportsZeroOnce(string counter)
        {
            Func<bool, IEnumerable<Metric>> evaluate;
            if (counter == nameof(NetworkProbe))
            {
                var networkProbe = new NetworkProbe();
                // The probe is initialised but never started; port 1 only has to pass Initialise.
                networkProbe.Initialise(Definition(("destination", "http://127.0.0.1:1/"), ("probingIntervalSeconds", "1")));
                evaluate = success => networkProbe.CheckSuccessAndCreateMetrics(success ? Result.Ok(7d) : Result.Fail<double>("down")).ToList();
            }
            else
            {
                var strategy = new ResponseTimeEvaluationStrategy("probe");
                // FluentResults' Value throws on a failed result, so a failed probing must come
                // back as a successful result holding metrics.
                evaluate = success => strategy.Evaluate(success ? Response("") : Result.Fail<NetworkProbeResponseData>("down")).Value;
            }

            // A double of 7 prints as "7", so the expected strings hold in any culture.
            string Run(bool success) => string.Join(" ", evaluate(success).Select(metric => $"{metric.Definition.Name}={metric.Value}"));
            Assert.Equal("velvodex_number_of_failed_probes=1", Run(false));
            Assert.Equal("velvodex_number_of_failed_probes=2", Run(false));
            Assert.Equal("velvodex_number_of_failed_probes=0 velvodex_response_time_milliseconds=7", Run(true));
            Assert.Equal("velvodex_response_time_milliseconds=7", Run(true));
        }

        [Fact]
        public void SystemHealthBodyThatIsNoJsonYieldsNoMetricsAndAnUnknownServerTypeGivesMinusOne()
        {
            var strategy = new ConfigDataStoreSystemHealthEvaluationStrategy("cds");

            // A body that is not JSON fails the result outright, unlike a failed probing.
            Assert.True(strategy.Evaluate(Response("<html>maintenance</html>")).IsFailed);

            // The fields this body omits must not fail the evaluation, or Value would throw.
            // Versions "1" and "2" give a schema match of 0, and the unknown server type gives -1.
            var metrics = strategy.Evaluate(Response(@"{""ExpectedSchemaVersion"": ""1"", ""ActualSchemaVersion"": ""2"", ""ServerType"": ""Mainframe"",
                                                       ""ServiceConfigurationLoadedConfirmations"": []}")).Value.ToList();
            Assert.Equal(0, metrics.Single(metric => metric.Definition.Name == "velvodex_database_schema_match").Value);
            Assert.Equal(-1, metrics.Single(metric => metric.Definition.Name == "velvodex_system_license_type").Value);
        }

        [Fact]
        public void SipAnswerWithoutA200OrTheRequestsCallIdOrAnEmptyLineAtItsEndIsRefused()
        {
            using var client = new SipProbeClient();

            // A parsable answer without a 200 or with another Call-ID is a refused probing: the
            // result succeeds with IsSuccessful false. Text without a status line fails the result
            // itself.
            Assert.False(client.DecodeAndValidateResponse("SIP/2.0 503 Unavailable\r\nCall-ID: abc\r\n\r\n", "abc").Value.IsSuccessful);
            Assert.False(client.DecodeAndValidateResponse("SIP/2.0 200 OK\r\nCall-ID: xyz\r\n\r\n", "abc").Value.IsSuccessful);
            Assert.True(client.DecodeAndValidateResponse("Call-ID: abc\r\n\r\n", "abc").IsFailed);

            // Blank lines alone are no message, and a header block is incomplete until its closing
            // blank line arrives.
            Assert.False(client.CompleteSipMessageReceived("\r\n\r\n"));
            Assert.False(client.CompleteSipMessageReceived("SIP/2.0 200 OK\r\nCall-ID: abc\r\n"));
        }

        /// <summary>
        /// Each row names a probe and one bad setting: no destination, a sip destination without a
        /// port, an ftp scheme, or an interval that is not an integer.
        /// </summary>
        public static TheoryData<string, string, string> InvalidConfigurations => new()
        {
            {nameof(ResponseTimeProbe), null, "5"},
            {nameof(ResponseTimeProbe), "sip://127.0.0.1", "5"},
            {nameof(ResponseTimeProbe), "ftp://127.0.0.1:21/", "5"},
            {nameof(ResponseTimeProbe), "http://127.0.0.1:8080/", "often"},
            {nameof(NetworkProbe), null, "5"},
            {nameof(NetworkProbe), "sip://127.0.0.1", "5"},
            {nameof(NetworkProbe), "ftp://127.0.0.1:21/", "5"},
            {nameof(NetworkProbe), "http://127.0.0.1:8080/", "often"}
        };

        [Theory]
        [MemberData(nameof(InvalidConfigurations))]
        public void InitialiseFailsOnAnInvalidConfiguration(string probeClass, string destination, string probingIntervalSeconds)
        {
            IProbe probe = probeClass == nameof(NetworkProbe) ? new NetworkProbe() : new ResponseTimeProbe();
            var settings = new List<(string, object)> {("probingIntervalSeconds", probingIntervalSeconds)};
            // The key is left out rather than set to null, so the case tests a missing
            // destination.
            if (destination != null)
            {
                settings.Add(("destination", destination));
            }

            Assert.True(probe.Initialise(Definition(settings.ToArray())).IsFailed);
        }

        /// <summary>
        /// Values are typed object, so strings and already typed values can both be passed;
        /// ToDictionary throws on a repeated key.
        /// </summary>
        private static ProbeDefinition Definition(params (string Key, object Value)[] settings) =>
            new() {Name = "probe", Configuration = settings.ToDictionary(setting => setting.Key, setting => setting.Value)};
    }
}
