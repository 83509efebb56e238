/*
 * Each probe is configured once through Initialise and then checked repeatedly with Probe.
 */
using System;
using FluentResults;
using Velvodex.Core.HealthMonitor.Probes.Model;

namespace Velvodex.Core.HealthMonitor.Probes
{
    internal interface INetworkProbeClient : IDisposable
    {
        Result Initialise(NetworkProbeConfiguration configuration);

        Result<NetworkProbeResponseData> Probe();
    }
}
