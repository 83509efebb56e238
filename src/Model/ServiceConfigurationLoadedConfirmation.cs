/*
 * Records whether one named service loaded its configuration without errors.
 */
namespace Velvodex.Core.HealthMonitor.Probes.Model
{
    public class ServiceConfigurationLoadedConfirmation
    {
        public string ServiceName { get; set; }

        public bool WithoutErrors { get; set; }
    }
}
