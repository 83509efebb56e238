// Stand-in for the HealthMonitor host's probe definition (Velvodex.Core.HealthMonitor.Contracts), which is not served here.
using System.Collections.Generic;

namespace Velvodex.Core.HealthMonitor.Contracts.DataModel.Probes
{
    /// <summary>A probe's name and its configuration, as the host reads them.</summary>
    public class ProbeDefinition
    {
        public string Name { get; set; }

        public IReadOnlyDictionary<string, object> Configuration { get; set; }
    }
}
