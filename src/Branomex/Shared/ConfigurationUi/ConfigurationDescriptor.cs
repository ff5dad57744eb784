using System.Collections.Generic;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class ConfigurationDescriptor
    {
        public string StableId { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Help { get; set; } = string.Empty;
        public string Scope { get; set; } = "Player";
        public string ValueYaml { get; set; } = string.Empty;
        public string DefaultYaml { get; set; } = string.Empty;
        public string EffectiveYaml { get; set; } = string.Empty;
        public List<string> AllowedValues { get; set; } = new List<string>();
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public bool Enabled { get; set; } = true;
        public string DisabledReason { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public string ApplyTiming { get; set; } = string.Empty;
    }
}
