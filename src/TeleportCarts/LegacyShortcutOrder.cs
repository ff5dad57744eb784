/*
 * True only when mainKey is shiftKey and letterKey is the sole modifier.
 */
namespace TeleportCarts;

internal static class LegacyShortcutOrder
{
    public static bool IsSwappedDefault(int mainKey, int[] modifiers, int shiftKey, int letterKey)
    {
        return mainKey == shiftKey && modifiers.Length == 1 && modifiers[0] == letterKey;
    }
}
