/*
 * Reads a settings file, returning an empty string when it does not exist, and writes text back
 * through LinkPreservingFile.
 */
using System.IO;
using Branomex.Shared.IO;

namespace Branomex.Shared.YamlEditor;

internal static class YamlFileIO
{
    public static string ReadAllText(string path)
    {
        if (!File.Exists(path))
        {
            return string.Empty;
        }
        return File.ReadAllText(path);
    }

    public static void WriteAtomic(string path, string text)
    {
        LinkPreservingFile.WriteAllText(path, text);
    }
}
