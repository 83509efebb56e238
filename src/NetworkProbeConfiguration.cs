using System;
using Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes;

namespace Velvodex.Core.HealthMonitor.Probes
{
    /// <summary>
    /// Encapsulates the NetworkProbe-specific configurations that the respective probe tasks need.
    /// </summary>
    internal class NetworkProbeConfiguration
    {
        /// <summary>Gets or sets the destination URL.</summary>
        public Uri DestinationUrl { get; set; }

        /// <summary>Gets or sets the interval in seconds the probe sleeps before evaluating again</summary>
        public int ProbingIntervalSeconds { get; set; }

        /// <summary>Gets or sets the time in milliseconds after which a response timeout is reported</summary>
        public int ResponseTimeoutMilliseconds { get; set; }

        /// <summary>Gets or sets a value indicating whether to probe continuously</summary>
        public bool Continuous { get; set; }

        /// <summary>Gets or sets a value indicating whether the TLS check should be skipped</summary>
        public bool SkipTlsCheck { get; set; }

        /// <summary>
        /// Gets or sets the SIP transport option. Will be ignored for any other probe type.
        /// </summary>
        public SipTransportMode SipTransport { get; set; }
    }
}
