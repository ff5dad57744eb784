/*
 * Reads text files, treating a missing file as empty, and writes by filling a ".tmp" sibling
 * first, then replacing the existing file or moving the temporary file into place when none exists
 * yet.
 */
using System.IO;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlFileIO
    {
        public static string ReadAllText(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static void WriteAtomic(string path, string text)
        {
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, text);
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
    }
}
