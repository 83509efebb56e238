/*
 * Sends an HTTP GET to a configured address and turns the outcome into a Result. Initialise copies
 * the address, timeout and certificate setting, and must run before Probe reads them. Probe picks
 * one of two shared static clients and blocks up to the timeout. A success status returns the
 * body; a timeout, another status or an exception returns a failed Result.
 */
using System;
using System.Net.Http;
using FluentResults;
using Serilog;
using Velvodex.Core.HealthMonitor.Probes.Model;
using Velvodex.FluentResultsExtensions;

namespace Velvodex.Core.HealthMonitor.Probes.HTTP
{
    internal sealed class HttpProbeClient : INetworkProbeClient
    {
        private readonly ILogger    logger = Log.ForContext<HttpProbeClient>();
        private          Uri        destinationUrl;
        private          int        responseTimeoutMilliseconds;
        private          bool       skipTlsCheck;
        /// <summary>
        /// Both clients are static, so every instance shares their connections; the per-instance
        /// settings only choose between them.
        /// </summary>
        private static readonly HttpClient Client              = new HttpClient();
        private static readonly HttpClient ClientIgnoringTls = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });

        /// <summary>
        /// Releases nothing, because the clients are shared statics that outlive each probe.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Always returns Ok because it only copies values, so a missing or bad address surfaces
        /// only when Probe runs.
        /// </summary>
        public Result Initialise(NetworkProbeConfiguration configuration)
        {
            responseTimeoutMilliseconds = configuration.ResponseTimeoutMilliseconds;
            destinationUrl              = configuration.DestinationUrl;
            skipTlsCheck                = configuration.SkipTlsCheck;
            logger.Information("Probe {Destination}", destinationUrl);
            return Result.Ok();
        }

        public Result<NetworkProbeResponseData> Probe()
        {
            logger.Debug($"{nameof(Probe)}() started");

            var httpClient = skipTlsCheck ? ClientIgnoringTls : Client;

            try
            {
                var requestTask = httpClient.GetAsync(destinationUrl, HttpCompletionOption.ResponseContentRead);

                // Wait returns false if the timeout ends first; the request keeps running and only
                // the probe stops waiting. A value of -1 waits without limit.
                if (!requestTask.Wait(responseTimeoutMilliseconds))
                {
                    return Result.Fail<NetworkProbeResponseData>("probe timeout");
                }

                var contentTask = requestTask.Result.Content.ReadAsStringAsync();

                if (!requestTask.Wait(responseTimeoutMilliseconds))
                {
                    return Result.Fail<NetworkProbeResponseData>("probe timeout");
                }

                // Any status outside 200–299 fails with the status name, so a 404 gives "Probe
                // failed with status NotFound".
                return requestTask.Result.IsSuccessStatusCode
                    ? Result.Ok(new NetworkProbeResponseData {IsSuccessful = true, ResponseBody = contentTask.Result})
                    : Result.Fail<NetworkProbeResponseData>($"Probe failed with status {requestTask.Result.StatusCode}");
            }
            catch (Exception e)
            {
                // Errors thrown through Wait or Result arrive wrapped in an AggregateException and
                // are kept as the Error's cause before LogInformation gets this class's logger.
                return Result.Fail<NetworkProbeResponseData>(new Error("Probing failed").CausedBy(e))
                              .LogInformation(logger);
            }
        }
    }
}
