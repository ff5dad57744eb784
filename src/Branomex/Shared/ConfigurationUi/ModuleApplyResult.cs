namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class ModuleApplyResult
    {
        public string ModuleGuid { get; set; } = string.Empty;
        public string Status { get; set; } = "NotAttempted";
        public string Revision { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
