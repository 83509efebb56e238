/*
 * Runs a network probe client on a background task, timing each probe and passing the result to a
 * callback, either once or repeatedly with a fixed pause between probes. Start launches the loop,
 * Cancel sets a shared cancellation flag that the loop reads before each probe, and Dispose
 * releases the token source and the client.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Serilog;
using Velvodex.Core.HealthMonitor.Probes.Model;
using Velvodex.FluentResultsExtensions;

namespace Velvodex.Core.HealthMonitor.Probes
{
    internal class NetworkProbeTask : IDisposable
    {
        private readonly ILogger log = Log.ForContext<NetworkProbeTask>();

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private readonly bool continuousProbing;
        private readonly int probingIntervalSeconds;
        private INetworkProbeClient probeClient;

        public NetworkProbeTask(int probingIntervalSeconds, bool continuous, INetworkProbeClient probeClient)
        {
            this.probeClient = probeClient;
            this.probingIntervalSeconds = probingIntervalSeconds;
            continuousProbing = continuous;
        }

        public void Dispose()
        {
            cancellationTokenSource?.Dispose();
            probeClient?.Dispose();
            probeClient = null;
        }

        public void Start(Action<Result<NetworkProbeResponseData>> onProbeResult)
        {
            // The task returned by StartNew is not kept, so an exception rethrown from Run stays
            // on that task and never reaches the caller of Start.
            Task.Factory.StartNew(() => { Run(onProbeResult); });
        }

        public void Cancel()
        {
            cancellationTokenSource.Cancel();

            probeClient = null;
        }

        private void Run(Action<Result<NetworkProbeResponseData>> onProbeResult)
        {
            try
            {
                while (true)
                {
                    // The flag is checked only here, so a Cancel during a probe or a sleep takes
                    // effect after that step finishes.
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        log.Information("Probing being cancelled");
                        break;
                    }

                    var sw = Stopwatch.StartNew();
                    var probeResult = probeClient.Probe();
                    sw.Stop();
                    var responseTime = sw.Elapsed.TotalMilliseconds;
                    log.Debug("responseTime {ResponseTimeMilliseconds}", responseTime);

                    // Failed results pass to the callback without a response time.
                    if (probeResult.IsSuccess)
                    {
                        probeResult.Value.ResponseTimeMilliseconds = responseTime;
                    }

                    onProbeResult?.Invoke(probeResult);

                    if (!continuousProbing)
                    {
                        break;
                    }

                    // The pause follows the probe, so with 30 seconds and a 200 ms probe, probes
                    // start about 30.2 seconds apart.
                    Thread.Sleep(probingIntervalSeconds * 1000);
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Starting SIP probe failed");
                throw;
            }
        }
    }
}
