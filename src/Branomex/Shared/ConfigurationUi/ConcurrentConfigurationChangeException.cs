using System;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class ConcurrentConfigurationChangeException : Exception
    {
        public ConcurrentConfigurationChangeException() : base("Configuration files changed before the save. Reload before applying.") { }
    }
}
