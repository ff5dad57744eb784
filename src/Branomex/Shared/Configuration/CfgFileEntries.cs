/*
 * Reads config lines as INI-style text and collects each (section, key) pair that has an
 * assignment. It then checks that every requested pair was seen, and a missing file reports false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Branomex.Shared.Configuration
{
    /// <summary>
    /// Detects whether each required (section, key) entry currently exists in a
    /// config file.
    /// </summary>
    internal static class CfgFileEntries
    {
        public static bool ContainsAll(
            string path,
            IEnumerable<(string Section, string Key)> entries)
        {
            return File.Exists(path) && ContainsAll(File.ReadAllLines(path), entries);
        }

        public static bool ContainsAll(
            IEnumerable<string> lines,
            IEnumerable<(string Section, string Key)> entries)
        {
            var present = new HashSet<(string Section, string Key)>();
            var currentSection = string.Empty;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    // Section names are taken verbatim between the brackets, so "[ General ]"
                    // yields " General ". Keys that appear before any header belong to the empty
                    // section.
                    currentSection = trimmed.Substring(1, trimmed.Length - 2);
                    continue;
                }

                // Only the first "=" splits the line, so "Key = a=b" records "Key". Lines without
                // "=" are ignored.
                var split = trimmed.Split(new[] { '=' }, 2);
                if (split.Length == 2)
                {
                    present.Add((currentSection, split[0].Trim()));
                }
            }

            foreach (var entry in entries)
            {
                // Matching is ordinal and case-sensitive, and an empty entries list returns true.
                if (!present.Contains(entry))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
