/*
 * Holds a health report's data in settable properties with no logic or validation. It covers
 * schema versions, elapsed seconds, server details, licensing and per-service load confirmations;
 * the collection stays null unless a caller sets it.
 */
using System.Collections.Generic;

namespace Velvodex.Core.HealthMonitor.Probes.Model
{
    public class ConfigDataStoreSystemHealth
    {
        public string ExpectedSchemaVersion { get; set; }

        public string ActualSchemaVersion { get; set; }

        public int SecondsSinceLastServerPing { get; set; }

        public int SecondsSinceLastCall { get; set; }

        public string ServerType { get; set; }

        public bool Licensed { get; set; }

        public ICollection<ServiceConfigurationLoadedConfirmation> ServiceConfigurationLoadedConfirmations { get; set; }
    }
}
