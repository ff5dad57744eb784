/*
 * Carries comments from older copies of a YAML document onto a freshly generated one. Merge splits
 * each text into lines. Parse classifies every line and gives mapping keys and sequence items a
 * slash path, built from a stack of indentation frames. Collect turns each older document into a
 * map from path to the comments found above and after that key. Merge then walks the new lines and
 * inserts the first matching comments, re-indented to the new key's column. The merged text is
 * parsed again and its data lines are compared with those of the new text; any difference,
 * unsupported construct or exception returns the new text as given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Branomex.Shared.Configuration
{
    /// <summary>
    /// Comment-preserving text merge for configuration saves.
    ///
    /// The configuration UI rewrites the whole YAML document. Before that, this class can
    /// carry comments from earlier documents onto the new one. Keys are matched by their
    /// dotted path, and the first source holding a comment for a key wins.
    ///
    /// If a document cannot be followed reliably, or the merged result would not hold the
    /// same data lines as the new YAML, the new YAML is returned unchanged.
    /// </summary>
    internal static class YamlCommentPreserver
    {
        /// <summary>
        /// Sources are searched in argument order for every key, so an earlier source wins.
        /// Example: new text "a: 1\n" with source "# note\na: 0\n" gives "# note\na: 1\n". Only the
        /// source's comment lines are copied, never its value.
        /// </summary>
        public static string Merge(string newYaml, params string[] commentSources)
        {
            // Any bug here must lose a comment, never data.
            try
            {
                // A null or empty new text is returned as is, and a null source array leaves
                // nothing to merge.
                if (string.IsNullOrEmpty(newYaml) || commentSources == null)
                {
                    return newYaml;
                }
                // Recorded before Split drops the final empty element, so the join below can put
                // the trailing newline back; a merged result always uses LF line endings, even for
                // CRLF input.
                bool trailingNewline = newYaml.Replace("\r\n", "\n")
                    .EndsWith("\n", StringComparison.Ordinal);
                List<Line> newLines = Parse(Split(newYaml));

                // Block scalar content, unparsed lines and quoted strings left open on
                // their line cannot be tracked reliably, so the new YAML is returned
                // unchanged.
                bool hasUntrackableLine = newLines.Exists(l =>
                    l.Kind == Kind.Content || l.Kind == Kind.Other || HasOpenQuote(l.Text));
                if (hasUntrackableLine)
                {
                    return newYaml;
                }

                List<Source> sources = new List<Source>();
                // Null, empty and whitespace-only sources are skipped, and each remaining source
                // is parsed on its own, so its paths do not depend on the other sources.
                foreach (string source in commentSources)
                {
                    if (!string.IsNullOrWhiteSpace(source))
                    {
                        sources.Add(Collect(Parse(Split(source))));
                    }
                }
                // With no usable source the merge could only reproduce the new text, so it is
                // returned directly.
                if (sources.Count == 0)
                {
                    return newYaml;
                }

                List<string> merged = new List<string>();
                // emitted holds the paths whose leading comments are already written; firstEmitted
                // is the path whose leading comments became the header.
                HashSet<string> emitted = new HashSet<string>();
                string firstEmitted = null;

                // Header before the first mapping line, taken from the first source
                // whose first key carries a leading comment.
                foreach (Source source in sources)
                {
                    // Only the first key's leading lines are taken, and only if they contain a
                    // real comment, since blank-only trivia does not count; if the first source's
                    // first key has none, the next source is tried. An earlier source's comment
                    // for that key wins, and then no header is taken.
                    if (source.FirstPath != null && source.Entries[source.FirstPath].TriviaHasComment)
                    {
                        if (sources.TakeWhile(earlier => earlier != source).Any(earlier =>
                            earlier.Entries.TryGetValue(source.FirstPath, out Entry entry) && entry.HasComment))
                        {
                            break;
                        }
                        merged.AddRange(source.Entries[source.FirstPath].Trivia);
                        firstEmitted = source.FirstPath;
                        emitted.Add(firstEmitted);
                        break;
                    }
                }

                foreach (Line line in newLines)
                {
                    string text = line.Text;
                    // Only key and item lines with a path can receive comments. Comment, blank and
                    // other lines of the new text are copied unchanged, so comments already
                    // present in the new text stay alongside the imported ones.
                    if (line.Kind == Kind.Key && line.Path != null)
                    {
                        Entry match = null;
                        // A key already emitted is excluded so its comments cannot
                        // appear twice.
                        if (!emitted.Contains(line.Path) || line.Path == firstEmitted)
                        {
                            // The first source whose entry has either a leading or an inline
                            // comment supplies the match, even when a later source has both.
                            foreach (Source source in sources)
                            {
                                Entry candidate;
                                if (source.Entries.TryGetValue(line.Path, out candidate) && candidate.HasComment)
                                {
                                    match = candidate;
                                    break;
                                }
                            }
                        }
                        if (match != null)
                        {
                            // Trivia lines are reproduced at the target indent; the header
                            // already written above is not repeated.
                            string indent = new string(' ', line.Indent);
                            // For the header path, the leading lines were already written at
                            // column zero, but its inline comment is still attached below.
                            if (!(line.Path == firstEmitted && emitted.Contains(line.Path)))
                            {
                                foreach (string t in match.Trivia)
                                {
                                    // Source comment lines were stored without indentation. A
                                    // comment "  # x" from a source therefore lands under a key at
                                    // column 6 as "      # x", and blank trivia lines stay empty.
                                    merged.Add(t.Length == 0 ? "" : indent + t);
                                }
                            }
                            // Marking the path stops a later line with the same path, such as a
                            // duplicate key, from receiving these leading comments again.
                            emitted.Add(line.Path);
                            // A line that already has its own inline comment keeps it and gets no
                            // second one. Example: "port: 80" with source inline "# http" becomes
                            // "port: 80 # http".
                            if (match.Inline != null && line.InlineIndex < 0)
                            {
                                // Trailing inline comment reattached after the value.
                                text = text.TrimEnd() + " " + match.Inline;
                            }
                        }
                    }
                    merged.Add(text);
                }

                // The saved document must hold the same data lines as the new YAML.
                // Otherwise the merge is discarded and the new YAML returned unchanged.
                if (!Strip(Parse(merged)).SequenceEqual(Strip(newLines)))
                {
                    return newYaml;
                }
                // Lines are rejoined with LF, and the trailing newline is added only if the new
                // text ended with one.
                string mergedText = string.Join("\n", merged);
                if (trailingNewline)
                {
                    mergedText += "\n";
                }
                return mergedText;
            }
            catch
            {
                // Any exception during parsing or merging falls back to the new text, so callers
                // never see a failure from this method.
                return newYaml;
            }
        }

        /// <summary>
        /// Whether the value opens a quoted scalar that is not closed on its line. The
        /// parser does not follow continuation lines of multiline quoted scalars.
        /// </summary>
        private static bool HasOpenQuote(string text)
        {
            string rest = text.TrimStart();
            // A sequence marker is skipped, so "- 'a" is checked like "'a".
            if (rest.StartsWith("- ", StringComparison.Ordinal))
            {
                rest = rest.Substring(2).TrimStart();
            }
            // For an unquoted key, only the value after ": " is checked, and a line ending in ":"
            // has no value that could open a quote. Example: for msg: "hi the remaining text is
            // "hi, which has no closing quote, so the result is true.
            int colon = rest.IndexOf(": ", StringComparison.Ordinal);
            if (colon >= 0 && rest[0] != '"' && rest[0] != '\'')
            {
                rest = rest.Substring(colon + 2).TrimStart();
            }
            else if (rest.EndsWith(":", StringComparison.Ordinal))
            {
                return false;
            }
            if (rest.Length == 0 || (rest[0] != '"' && rest[0] != '\''))
            {
                return false;
            }
            char quote = rest[0];
            for (int i = 1; i < rest.Length; i++)
            {
                // Inside double quotes a backslash skips the following character, so an escaped
                // quote does not close the string.
                if (quote == '"' && rest[i] == '\\')
                {
                    i++;
                }
                else if (rest[i] == quote)
                {
                    // In single quotes a doubled '' is an escaped quote, not the closing one;
                    // 'it''s' is closed only at its last character.
                    if (quote == '\'' && i + 1 < rest.Length && rest[i + 1] == '\'')
                    {
                        i++;
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Normalizes CRLF to LF, splits on LF and drops the one empty element that a final newline
        /// leaves, so "a\n\n" becomes ["a", ""] and a blank last line survives.
        /// </summary>
        private static List<string> Split(string text)
        {
            List<string> lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            return lines;
        }

        /// <summary>Data lines as seen by a YAML reader: every line that is neither blank
        /// nor a comment, with the trailing inline comment and trailing blanks
        /// removed.</summary>
        private static List<string> Strip(List<Line> lines)
        {
            List<string> stripped = new List<string>();
            foreach (Line l in lines)
            {
                if (l.Kind != Kind.Blank && l.Kind != Kind.Comment)
                {
                    // Block scalar content is kept whole because a # inside it is text, while
                    // other lines are cut at their inline comment. After trimming, "a: 1 # c" and
                    // "a: 1" compare equal.
                    string text = l.Kind == Kind.Content || l.InlineIndex < 0
                        ? l.Text
                        : l.Text.Substring(0, l.InlineIndex);
                    stripped.Add(text.TrimEnd());
                }
            }
            return stripped;
        }

        /// <summary>
        /// Walks the parsed lines once, gathering blank and comment lines into pending and
        /// attaching them to the next key line. Comment text is stored with its leading spaces
        /// removed so Merge can re-indent it. Only the first occurrence of a path is recorded; a
        /// later duplicate just resets pending, so its comments are dropped.
        /// </summary>
        private static Source Collect(List<Line> lines)
        {
            Source source = new Source();
            List<string> pending = new List<string>();
            bool pendingHasComment = false;
            foreach (Line line in lines)
            {
                switch (line.Kind)
                {
                    case Kind.Blank:
                        // Blanks are kept as empty strings so the spacing between comments and
                        // keys is reproduced.
                        pending.Add("");
                        break;
                    case Kind.Comment:
                        pending.Add(line.Text.TrimStart());
                        pendingHasComment = true;
                        break;
                    case Kind.Key:
                        if (line.Path != null && !source.Entries.ContainsKey(line.Path))
                        {
                            if (source.FirstPath == null)
                            {
                                source.FirstPath = line.Path;
                            }
                            // Inline holds the text from the # to the end of the line with
                            // trailing blanks trimmed, for example "# seconds".
                            source.Entries[line.Path] = new Entry
                            {
                                Trivia = pending,
                                TriviaHasComment = pendingHasComment,
                                Inline = line.InlineIndex >= 0
                                    ? line.Text.Substring(line.InlineIndex).TrimEnd()
                                    : null
                            };
                        }
                        // A fresh list is started rather than the old one cleared, because the old
                        // list now belongs to the entry.
                        pending = new List<string>();
                        pendingHasComment = false;
                        break;
                    default:
                        // Unparsed lines and block scalar content — not key locations.
                        pending = new List<string>();
                        pendingHasComment = false;
                        break;
                }
            }
            return source;
        }

        /// <summary>
        /// Classifies each line and assigns paths. The stack holds one frame per open key or
        /// sequence item, together with its column. A key appends "/key" to its parent's path, and
        /// an item appends "/[n]" using the parent's counter. Example: "a:\n  b: 1\n  list:\n    -
        /// x\n    - y" yields /a, /a/b, /a/list, /a/list/[0] and /a/list/[1].
        /// </summary>
        private static List<Line> Parse(List<string> texts)
        {
            List<Line> lines = new List<Line>();
            // Root frame sits below every real indentation.
            List<Frame> stack = new List<Frame> { new Frame { Indent = -2 } };
            // Column of the line that opened a block scalar, or -1 when none is open; lines
            // indented deeper than it are content.
            int blockScalarContentIndent = -1;
            for (int i = 0; i < texts.Count; i++)
            {
                string text = texts[i];
                Line line = new Line { Text = text };
                lines.Add(line);
                bool blank = text.Trim().Length == 0;
                int cindent = 0;
                while (cindent < text.Length && text[cindent] == ' ')
                {
                    cindent++;
                }
                line.Indent = cindent;
                if (blockScalarContentIndent >= 0)
                {
                    // Blank lines inside a block scalar are content too, as long as the next non-blank line is still inside it.
                    bool inside;
                    if (blank)
                    {
                        // Example: after "text: |" at column 0, a blank line followed by "  more"
                        // is content, but a blank line followed by "next: 1" ends the scalar and
                        // is an ordinary blank.
                        int j = i + 1;
                        while (j < texts.Count && texts[j].Trim().Length == 0)
                        {
                            j++;
                        }
                        inside = j < texts.Count && LeadingSpaces(texts[j]) > blockScalarContentIndent;
                    }
                    else
                    {
                        inside = cindent > blockScalarContentIndent;
                    }
                    if (inside)
                    {
                        line.Kind = Kind.Content;
                        continue;
                    }
                    // The scalar has ended, so this line is parsed normally below.
                    blockScalarContentIndent = -1;
                }
                if (blank)
                {
                    line.Kind = Kind.Blank;
                    continue;
                }
                // text[cindent] exists here because whitespace-only lines already returned as
                // blank.
                if (text[cindent] == '#')
                {
                    line.Kind = Kind.Comment;
                    continue;
                }
                // The inline comment column is found before the kind is settled, so Strip can also
                // cut it from Other lines.
                line.InlineIndex = FindComment(text);
                string rest = text.Substring(cindent);
                int restStart = cindent;
                string listPath = "";
                // A dash counts as an item marker only before a space or the end of the line, so
                // "-5" is not an item.
                bool isListItem = rest[0] == '-' && (rest.Length == 1 || rest[1] == ' ');
                if (isListItem)
                {
                    // Deeper frames and the previous sibling item at the same column are closed,
                    // leaving the key or item that owns this sequence on top. A sequence written
                    // at its key's own column, as in "a:\n- x", still belongs to that key.
                    while (stack.Count > 1 && (Top(stack).Indent > cindent || (Top(stack).Indent == cindent && Top(stack).IsItem)))
                    {
                        stack.RemoveAt(stack.Count - 1);
                    }
                    Frame parent = Top(stack);
                    listPath = parent.Path + "/[" + parent.Counter++ + "]";
                    stack.Add(new Frame { Indent = cindent, IsItem = true, Path = listPath });
                    int ws = 1;
                    while (ws < rest.Length && rest[ws] == ' ')
                    {
                        ws++;
                    }
                    // restStart is the column where the item's content begins, so a key on the
                    // dash line, as in "- name: x", nests under the item as /list/[0]/name.
                    restStart = cindent + ws;
                    rest = ws < rest.Length ? rest.Substring(ws) : "";
                    // A bare dash, or a dash followed only by a comment, still marks an item
                    // location that can carry comments.
                    if (rest.Length == 0 || rest[0] == '#')
                    {
                        line.Kind = Kind.Key;
                        line.Path = listPath;
                        continue;
                    }
                }
                int valueStart;
                string key = TryKey(rest, out valueStart);
                string value;
                if (key != null)
                {
                    // Frames at or right of the key's column are siblings or their children and
                    // are closed; the root frame at -2 is never removed.
                    while (stack.Count > 1 && Top(stack).Indent >= restStart)
                    {
                        stack.RemoveAt(stack.Count - 1);
                    }
                    string path = Top(stack).Path + "/" + key;
                    stack.Add(new Frame { Indent = restStart, Path = path });
                    line.Kind = Kind.Key;
                    line.Path = path;
                    value = Value(rest, valueStart, line.InlineIndex, restStart, text);
                }
                else if (isListItem)
                {
                    line.Kind = Kind.Key;
                    line.Path = listPath;
                    value = Value(rest, 0, line.InlineIndex, restStart, text);
                    // For a plain item value, a block scalar opened here ends at the dash column
                    // rather than at the value column.
                    restStart = cindent;
                }
                else
                {
                    // Lines that are neither keys nor items, such as continuation lines of plain
                    // or flow values, get no path, and Merge declines any new text that contains
                    // them.
                    line.Kind = Kind.Other;
                    continue;
                }
                // A value that is only a block scalar indicator, such as "|", ">-" or "|2+", opens
                // a block scalar, and the deeper lines that follow become content.
                if (IsBlockScalarHeader(value))
                {
                    blockScalarContentIndent = restStart;
                }
            }
            return lines;
        }

        private static Frame Top(List<Frame> stack)
        {
            return stack[stack.Count - 1];
        }

        private static int LeadingSpaces(string text)
        {
            int i = 0;
            while (i < text.Length && text[i] == ' ')
            {
                i++;
            }
            return i;
        }

        /// <summary>Value part of a key/sequence line: from start to the inline comment or
        /// end of line, trimmed.</summary>
        private static string Value(string rest, int start, int inlineIndex, int contentIndent, string fullText)
        {
            // inlineIndex is a column of the full line, so it is shifted by the offset where rest
            // begins. Example: "  key: |  # c" has rest at offset 2 and its comment at 10, giving
            // end 8 and the value "|". The clamps keep Substring in range.
            int restAt = fullText.Length - rest.Length;
            int end = inlineIndex >= 0 ? inlineIndex - restAt : rest.Length;
            if (end > rest.Length)
            {
                end = rest.Length;
            }
            if (end < start)
            {
                end = start;
            }
            return rest.Substring(start, end - start).Trim();
        }

        private static bool IsBlockScalarHeader(string value)
        {
            // Accepts "|" or ">" followed only by '+', '-' or digits in any order; a trailing
            // comment was already cut off by Value.
            if (value.Length == 0 || (value[0] != '|' && value[0] != '>'))
            {
                return false;
            }
            for (int i = 1; i < value.Length; i++)
            {
                if (value[i] != '+' && value[i] != '-' && !char.IsDigit(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Key part of a YAML mapping line. Unquoted keys must not start with
        /// [ { # | >, must not contain # directly preceded by a space, and must end with `:` followed by end
        /// of text or a space. valueStart is then the column right after the colon.</summary>
        private static string TryKey(string s, out int valueStart)
        {
            valueStart = 0;
            if (s.Length == 0)
            {
                return null;
            }
            char first = s[0];
            if (first == '"' || first == '\'')
            {
                // Quoted keys, allowing for escaping.
                int q = 1;
                while (q < s.Length)
                {
                    if (first == '"' && s[q] == '\\')
                    {
                        // In double-quoted keys a backslash skips the escaped character.
                        q += 2;
                        continue;
                    }
                    if (s[q] == first)
                    {
                        if (first == '\'' && q + 1 < s.Length && s[q + 1] == '\'')
                        {
                            q += 2;
                            continue;
                        }
                        break;
                    }
                    q++;
                }
                // A quote left unclosed on the line means the line has no key.
                if (q >= s.Length)
                {
                    return null;
                }
                int after = q + 1;
                while (after < s.Length && s[after] == ' ')
                {
                    after++;
                }
                // Spaces are allowed between the closing quote and the colon, so "a b" : 1 gives
                // key a b; escapes inside the key are returned undecoded.
                if (after < s.Length && s[after] == ':' && (after + 1 == s.Length || s[after + 1] == ' '))
                {
                    valueStart = after + 1;
                    return s.Substring(1, q - 1);
                }
                return null;
            }
            if (first == '[' || first == '{' || first == '#' || first == '|' || first == '>')
            {
                return null;
            }
            for (int i = 0; i < s.Length; i++)
            {
                // A space followed by # starts a comment before any colon, so the line has no key.
                if (s[i] == '#' && i > 0 && s[i - 1] == ' ')
                {
                    return null;
                }
                if (s[i] == ':' && (i + 1 == s.Length || s[i + 1] == ' '))
                {
                    string key = s.Substring(0, i).TrimEnd();
                    if (key.Length == 0)
                    {
                        return null;
                    }
                    valueStart = i + 1;
                    return key;
                }
            }
            return null;
        }

        /// <summary>Column of a `#` comment start, `-1` if there is none. `#` only counts
        /// outside quotes and only when preceded by a space, a tab or the start of the line; the contents of inline
        /// comments are not analyzed.</summary>
        private static int FindComment(string text)
        {
            bool inSingle = false;
            bool inDouble = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The start of the line acts like a space, so a # in column 0 is a comment.
                char prev = i == 0 ? ' ' : text[i - 1];
                if (inDouble)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inDouble = false;
                    }
                }
                else if (inSingle)
                {
                    if (c == '\'')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            i++;
                        }
                        else
                        {
                            inSingle = false;
                        }
                    }
                }
                else
                {
                    // A # directly after another character, as in "a#b", is part of the value.
                    if (c == '#')
                    {
                        if (prev == ' ' || prev == '\t')
                        {
                            return i;
                        }
                    }
                    else if (c == '"' && IsQuoteStart(prev))
                    {
                        inDouble = true;
                    }
                    else if (c == '\'' && IsQuoteStart(prev))
                    {
                        inSingle = true;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// A quote opens a quoted scalar only after whitespace or a flow indicator, so the
        /// apostrophe in "don't" does not hide a later # comment.
        /// </summary>
        private static bool IsQuoteStart(char prev)
        {
            return prev == ' ' || prev == '\t' || prev == '[' || prev == '{' || prev == ',';
        }

        /// <summary>
        /// Blank and Comment lines become trivia, Key lines carry a path, Other lines could not be
        /// followed, and Content lines lie inside a block scalar.
        /// </summary>
        private enum Kind
        {
            Blank,
            Comment,
            Key,
            Other,
            Content
        }

        /// <summary>
        /// Indent counts leading spaces only, InlineIndex is the column of the inline # or -1, and
        /// Path is set only on Key lines.
        /// </summary>
        private sealed class Line
        {
            public string Text = "";
            public Kind Kind;
            public int Indent;
            public int InlineIndex = -1;
            public string Path;
        }

        /// <summary>
        /// Counter is the next index for sequence items directly under this frame and increases as
        /// each item is seen; the root's empty Path makes top-level paths start with "/".
        /// </summary>
        private sealed class Frame
        {
            public int Indent;
            public bool IsItem;
            public int Counter;
            public string Path = "";
        }

        /// <summary>
        /// Trivia holds the blank and comment lines directly above a key, stored without
        /// indentation; Inline is the trailing comment including its #.
        /// </summary>
        private sealed class Entry
        {
            public List<string> Trivia = new List<string>();
            public bool TriviaHasComment;
            public string Inline;
            public bool HasComment { get { return TriviaHasComment || Inline != null; } }
        }

        /// <summary>
        /// FirstPath is the first key path in the source, and its leading comments may become the
        /// merged header.
        /// </summary>
        private sealed class Source
        {
            public string FirstPath;
            public Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        }
    }
}
