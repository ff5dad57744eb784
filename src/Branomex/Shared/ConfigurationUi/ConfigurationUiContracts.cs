/*
 * Plain data types that carry configuration entries, per-module apply outcomes and compatibility
 * warnings; they hold only defaults and one formatted string.
 */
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
        /// <summary>
        /// Values, defaults and effective values are carried as YAML text rather than typed values.
        /// </summary>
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

    internal sealed class ModuleApplyResult
    {
        public string ModuleGuid { get; set; } = string.Empty;
        public string Status { get; set; } = "NotAttempted";
        public string Revision { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    internal sealed class BatchResult
    {
        public string State { get; set; } = "Idle";
        /// <summary>
        /// The list is created once and has no setter, so results are added to it in place.
        /// </summary>
        public List<ModuleApplyResult> Modules { get; } = new List<ModuleApplyResult>();
    }

    internal sealed class CompatibilityWarning
    {
        public string Severity { get; set; } = "Warning";
        public string ModName { get; set; } = "";
        public string DetectedVersion { get; set; } = "";
        public string Reason { get; set; } = "";
        public string SuggestedAction { get; set; } = "";
        /// <summary>
        /// Fields are joined with single spaces and a dash separator; empty fields leave extra
        /// spaces instead of being skipped, as in "Warning:  " for empty names.
        /// </summary>
        public override string ToString() =>
            Severity + ": " + ModName + " " + DetectedVersion + " — " + Reason + " " + SuggestedAction;
    }
}
