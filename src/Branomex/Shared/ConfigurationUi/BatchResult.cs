using System.Collections.Generic;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class BatchResult
    {
        public string State { get; set; } = "Idle";
        public List<ModuleApplyResult> Modules { get; } = new List<ModuleApplyResult>();
    }
}
