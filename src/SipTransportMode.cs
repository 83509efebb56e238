/*
 * Names the SIP transports, with explicit numbers that fix each value.
 */
namespace Velvodex.Core.HealthMonitor.Probes
{
    internal enum SipTransportMode
    {
        Udp = 0,
        Tcp = 1,
        Tls = 2
    }
}
