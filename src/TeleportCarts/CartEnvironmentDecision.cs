/*
 * Tells whether an environment name is a basement by matching two names while ignoring case; a
 * null name gives false.
 */
using System;

namespace TeleportCarts
{
    internal static class CartEnvironmentDecision
    {
        public static bool IsBasement(string environmentName)
        {
            return string.Equals(environmentName, "Basement", StringComparison.OrdinalIgnoreCase)
                || string.Equals(environmentName, "Undercroft", StringComparison.OrdinalIgnoreCase);
        }
    }
}
