/*
 * Runs each probe end to end against the peers in Peers and checks what it raises. The probes time
 * HTTP and SIP OPTIONS over UDP and TCP, and a TCP probing recovers after an answer later than the
 * timeout. The config data store probe turns a system-health JSON body into metrics.
 */
using System.Linq;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Xunit;

namespace Velvodex.Core.HealthMonitor.Probes.Tests
{
    public class ProbeJobTests
    {
        /// <summary>
        /// Requires exactly one metric within the wait, named for response time, carrying the
        /// probe's name and a positive value.
        /// </summary>
        private static void AssertResponseTime(IProbe probe, string destination, params (string, string)[] settings)
        {
            var metric = Assert.Single(Peers.ProbeOnce(probe, "probe-under-test", 1, destination, settings));

            Assert.Equal("velvodex_response_time_milliseconds", metric.Definition.Name);
            Assert.Equal("probe-under-test", metric.SourceProbeName);
            Assert.True(metric.Value > 0);
        }

        [Fact]
        public void ResponseTimeProbeTimesHttpRequest() => AssertResponseTime(new ResponseTimeProbe(), Peers.StartHttp("up"));

        [Fact]
        public void ResponseTimeProbeTimesSipOptionsOverUdp() => AssertResponseTime(new ResponseTimeProbe(), Peers.StartSipUdp());

        /// <summary>
        /// Without sipTransportMode the probe uses UDP, as the UDP test shows, so TCP must be asked
        /// for.
        /// </summary>
        [Fact]
        public void ResponseTimeProbeTimesSipOptionsOverTcp() =>
            AssertResponseTime(new ResponseTimeProbe(), Peers.StartSipTcp(), ("sipTransportMode", "Tcp"));

        [Fact]
        public void ResponseTimeProbeOverTcpAnswersAgainAfterAResponseLaterThanTheTimeout()
        {
            // The first answer comes after 1000 ms, past the 300 ms timeout. As in ProbeRuleTests,
            // the timed-out probing raises a failure count of 1. The next answered probing raises
            // the count reset to 0, then a response time.
            var metrics = Peers.ProbeOnce(new ResponseTimeProbe(), "late", 3, Peers.StartSipTcp(1000),
                                          ("sipTransportMode", "Tcp"), ("continuousProbing", "true"), ("responseTimeoutMilliseconds", "300"));

            Assert.Equal(new[] {1d, 0d}, metrics.Take(2).Select(metric => metric.Value));
            Assert.Equal("velvodex_response_time_milliseconds", metrics[2].Definition.Name);
        }

        [Fact]
        public void NetworkProbeTimesHttpRequest() => AssertResponseTime(new NetworkProbe(), Peers.StartHttp("up"));

        [Fact]
        public void ConfigDataStoreProbeTurnsSystemHealthIntoMetrics()
        {
            const string systemHealth = @"{""ExpectedSchemaVersion"": ""7.2"", ""ActualSchemaVersion"": ""7.2"",
                ""SecondsSinceLastServerPing"": 12, ""SecondsSinceLastCall"": 340, ""ServerType"": ""Cloud"", ""Licensed"": true,
                ""ServiceConfigurationLoadedConfirmations"": [{""ServiceName"": ""CallRouter"", ""WithoutErrors"": true},
                                                             {""ServiceName"": ""MediaServer"", ""WithoutErrors"": false}]}";

            // Eight metrics are expected. There are five unlabelled ones, one per service
            // confirmation labelled with its lowercased name, and the response time.
            var metrics = Peers.ProbeOnce(new ConfigDataStoreProbe(), "cds", 8, Peers.StartHttp(systemHealth));

            Assert.All(metrics, metric => Assert.Equal("cds", metric.SourceProbeName));
            // Single fails the test on a missing or repeated name and label pair; unlabelled
            // metrics carry an empty label.
            double ValueOf(string name, string label = "") => metrics.Single(metric => metric.Definition.Name == name && metric.Label == label).Value;
            // The schema versions are equal ("7.2"), so the match is 1. Cloud must give a license
            // type of 2, and WithoutErrors true and false give 1 and 0.
            Assert.Equal(1, ValueOf("velvodex_database_schema_match"));
            Assert.Equal(12, ValueOf("velvodex_last_server_ping_seconds_ago"));
            Assert.Equal(340, ValueOf("velvodex_server_seconds_since_last_call"));
            Assert.Equal(2, ValueOf("velvodex_system_license_type"));
            Assert.Equal(1, ValueOf("velvodex_system_is_licensed"));
            Assert.Equal(1, ValueOf("velvodex_cds_client_initialised", "callrouter"));
            Assert.Equal(0, ValueOf("velvodex_cds_client_initialised", "mediaserver"));
            Assert.True(ValueOf("velvodex_response_time_milliseconds") > 0);
        }
    }
}
