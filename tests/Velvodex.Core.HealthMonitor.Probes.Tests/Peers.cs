/*
 * Starts peers on loopback ports the OS picks and returns the destination URL a probe should use.
 * The HTTP peer answers one request with a fixed body, the UDP SIP peer answers one OPTIONS, and
 * the TCP SIP peer answers every request on every connection, optionally delaying the first
 * answer. ProbeOnce plays the host: it builds a configuration, subscribes to NewMetric before
 * Initialise and Start, and waits for a number of metrics before stopping and disposing the probe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Metrics;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;
using Velvodex.Core.HealthMonitor.Contracts.Interfaces;
using Xunit;

namespace Velvodex.Core.HealthMonitor.Probes.Tests
{
    /// <summary>Peers on 127.0.0.1 that answer probings (the UDP one a single probing), and the host's part of a single probing.</summary>
    internal static class Peers
    {
        public static string StartHttp(string body)
        {
            // Port 0 makes the OS choose a free port; this listener only learns the number and is
            // stopped so HttpListener can take the URL, whose trailing slash HttpListener
            // requires.
            var freePortListener = new TcpListener(IPAddress.Loopback, 0);
            freePortListener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint) freePortListener.LocalEndpoint).Port}/";
            freePortListener.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Only one GetContext is served; disposing the response sends the body with the
            // default 200 status.
            Task.Run(() =>
            {
                using var response = listener.GetContext().Response;
                response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            });
            return url;
        }

        public static string StartSipUdp()
        {
            var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Task.Run(() =>
            {
                // Disposing the client after the first datagram is answered means a second probing
                // gets no reply.
                using (udpClient)
                {
                    IPEndPoint sender = null;
                    var answer = AnswerOptions(Encoding.ASCII.GetString(udpClient.Receive(ref sender)).Split("\r\n"));
                    udpClient.Send(answer, answer.Length, sender);
                }
            });
            return $"sip://127.0.0.1:{((IPEndPoint) udpClient.Client.LocalEndPoint!).Port}";
        }

        public static string StartSipTcp(int firstAnswerDelayMilliseconds = 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // One delay variable is shared by all connection tasks; Interlocked.Exchange gives it
            // to the first request and leaves 0. With 1000, the first answer waits a second and
            // every later one, on any connection, is sent at once.
            var delay = firstAnswerDelayMilliseconds;
            Task.Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        using (client)
                        {
                            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                            // Requests on one connection are answered in turn until ReadRequest
                            // returns an empty list, at end of stream or on a blank line where a
                            // request should begin.
                            for (var request = ReadRequest(reader); request.Count > 0; request = ReadRequest(reader))
                            {
                                Thread.Sleep(Interlocked.Exchange(ref delay, 0));
                                client.GetStream().Write(AnswerOptions(request));
                            }
                        }
                    });
                }
            });
            return $"sip://127.0.0.1:{((IPEndPoint) listener.LocalEndpoint).Port}";
        }

        private static List<string> ReadRequest(StreamReader reader)
        {
            var request = new List<string>();
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
            {
                request.Add(line);
            }
            return request;
        }

        private static byte[] AnswerOptions(IEnumerable<string> request)
        {
            // Single throws unless exactly one line begins with "Call-ID:" in that case, and the
            // throw ends the peer task without an answer.
            var callIdLine = request.Single(line => line.StartsWith("Call-ID:"));
            // The answer copies the request's Call-ID line and ends in a blank line, which the
            // prober checks along with the 200 status.
            return Encoding.ASCII.GetBytes($"SIP/2.0 200 OK\r\n{callIdLine}\r\nContent-Length: 0\r\n\r\n");
        }

        /// <summary>Initialises and starts the probe for one probing of the destination and collects the metrics it raises.</summary>
        public static List<Metric> ProbeOnce(IProbe probe, string name, int metricCount, string destination, params (string Key, string Value)[] settings)
        {
            var configuration = new Dictionary<string, object>
            {
                ["destination"]                 = destination,
                ["probingIntervalSeconds"]      = "1",
                ["responseTimeoutMilliseconds"] = "5000",
                ["continuousProbing"]           = "false"
            };
            foreach (var (key, value) in settings)
            {
                configuration[key] = value;
            }

            var metrics = new BlockingCollection<Metric>();
            probe.NewMetric += (_, metric) => metrics.Add(metric);
            Assert.True(probe.Initialise(new ProbeDefinition {Name = name, Configuration = configuration}).IsSuccess);
            Assert.True(probe.Start().IsSuccess);

            var received = new List<Metric>();
            // Stops at metricCount metrics or after 10 seconds with nothing new. Asked for 3 when
            // only 2 arrive, it returns those 2 after the wait, and the caller's asserts fail.
            while (received.Count < metricCount && metrics.TryTake(out var metric, TimeSpan.FromSeconds(10)))
            {
                received.Add(metric);
            }

            probe.Stop();
            probe.Dispose();
            return received;
        }
    }
}
