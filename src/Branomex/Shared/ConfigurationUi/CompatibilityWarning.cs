namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class CompatibilityWarning
    {
        public string Severity { get; set; } = "Warning";
        public string ModName { get; set; } = "";
        public string DetectedVersion { get; set; } = "";
        public string Reason { get; set; } = "";
        public string SuggestedAction { get; set; } = "";
        public override string ToString() => Severity + ": " + ModName + " " + DetectedVersion + " — " + Reason + " " + SuggestedAction;
    }
}
