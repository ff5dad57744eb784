/*
 * Turns YAML text into Unity rich text by wrapping pieces in <color> tags, line by line, emitting
 * every input character in order apart from HTML-style escaping and CRLF folding, so the result
 * lines up with the source. Each line is split into code and a trailing comment, and the code into
 * indentation, an optional list dash, a key with its colon, and a scalar value. Values containing
 * quotes or brackets are tokenised by AppendFlowAware; other values are colored whole.
 * ClassifyScalar picks string, boolean, number or default color.
 */
using System;
using System.Globalization;
using System.Text;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlSyntaxHighlighter
    {
        private const string CommentColor = "#6A9955";
        private const string KeyColor = "#9CDCFE";
        private const string SeparatorColor = "#D4D4D4";
        private const string ListMarkerColor = "#808080";
        private const string StringColor = "#CE9178";
        private const string BoolColor = "#569CD6";
        private const string NumberColor = "#B5CEA8";
        private const string DefaultColor = "#D4D4D4";
        /// <summary>
        /// Any of these characters in a value sends it down the token-by-token path; a comma alone
        /// does not.
        /// </summary>
        private static readonly char[] FlowChars = new char[] { '[', ']', '"', '\'' };

        public static string Highlight(string yaml)
        {
            if (string.IsNullOrEmpty(yaml)) return string.Empty;
            var lines = yaml.Replace("\r\n", "\n").Split('\n');
            // Capacity guess of twice the input length to cover the added color tags.
            var highlighted = new StringBuilder(yaml.Length * 2);
            for (var i = 0; i < lines.Length; i++)
            {
                // A newline is put back between lines so the output has the same line count as the
                // input.
                if (i > 0) highlighted.Append('\n');
                AppendLine(highlighted, lines[i]);
            }

            return highlighted.ToString();
        }

        private static void AppendLine(StringBuilder builder, string line)
        {
            var commentStart = FindCommentStart(line);
            var code = commentStart >= 0 ? line.Substring(0, commentStart) : line;
            var comment = commentStart >= 0 ? line.Substring(commentStart) : string.Empty;

            // Blank or comment-only lines: the whitespace is kept uncolored and only the comment
            // is colored.
            if (string.IsNullOrWhiteSpace(code))
            {
                builder.Append(code);
                if (comment.Length > 0) AppendColored(builder, comment, CommentColor);
                return;
            }

            // Only spaces count as indentation; a leading tab stays part of the body.
            var indentLength = 0;
            while (indentLength < code.Length && code[indentLength] == ' ') indentLength++;
            builder.Append(code, 0, indentLength);
            var body = code.Substring(indentLength);

            // For a "- " item the dash is colored and the rest is parsed again, so "- name: x"
            // still colors "name" as a key.
            if (body.StartsWith("- ", StringComparison.Ordinal))
            {
                AppendColored(builder, "-", ListMarkerColor);
                builder.Append(' ');
                AppendValueOrMapping(builder, body.Substring(2));
            }
            else if (body == "-")
            {
                AppendColored(builder, "-", ListMarkerColor);
            }
            else
            {
                AppendValueOrMapping(builder, body);
            }

            if (comment.Length > 0) AppendColored(builder, comment, CommentColor);
        }

        private static void AppendValueOrMapping(StringBuilder builder, string text)
        {
            // Trailing spaces are split off and appended uncolored at the end, so they are neither
            // colored nor included in the value that ClassifyScalar checks.
            var end = text.Length;
            while (end > 0 && text[end - 1] == ' ') end--;
            var content = text.Substring(0, end);
            var trailing = text.Substring(end);
            // For "port: 8080" the colon is at index 4: "port" gets the key color, then ":", the
            // single space, and "8080" in number color.
            var separator = FindMappingColon(content);
            if (separator >= 0)
            {
                AppendColored(builder, content.Substring(0, separator), KeyColor);
                AppendColored(builder, ":", SeparatorColor);
                var afterColon = content.Substring(separator + 1);
                var spaceLength = 0;
                while (spaceLength < afterColon.Length && afterColon[spaceLength] == ' ') spaceLength++;
                builder.Append(afterColon, 0, spaceLength);
                AppendScalar(builder, afterColon.Substring(spaceLength));
            }
            else
            {
                AppendScalar(builder, content);
            }

            builder.Append(trailing);
        }

        private static void AppendScalar(StringBuilder builder, string value)
        {
            // Empty values, such as "key:" with nothing after it, add nothing.
            if (value.Length == 0) return;
            if (value.IndexOfAny(FlowChars) < 0)
            {
                AppendColored(builder, value, ClassifyScalar(value));
                return;
            }

            AppendFlowAware(builder, value);
        }

        /// <summary>
        /// Quoted runs extend to the matching quote or to the end of the value, brackets and commas
        /// get the marker color, spaces pass through, and other runs are classified alone. For [a,
        /// "b"] this gives "[", "a", ",", " ", "\"b\"" and "]".
        /// </summary>
        private static void AppendFlowAware(StringBuilder builder, string value)
        {
            var index = 0;
            while (index < value.Length)
            {
                var current = value[index];
                if (current == '"' || current == '\'')
                {
                    var end = index + 1;
                    while (end < value.Length && value[end] != current) end++;
                    // Includes the closing quote when one was found; an unterminated quote is
                    // colored to the end of the value.
                    if (end < value.Length) end++;
                    AppendColored(builder, value.Substring(index, end - index), StringColor);
                    index = end;
                }
                else if (current == '[' || current == ']' || current == ',')
                {
                    AppendColored(builder, current.ToString(), ListMarkerColor);
                    index++;
                }
                else if (current == ' ')
                {
                    builder.Append(' ');
                    index++;
                }
                else
                {
                    var end = index;
                    while (end < value.Length && value[end] != '[' && value[end] != ']' && value[end] != ',' && value[end] != ' ' && value[end] != '"' && value[end] != '\'') end++;
                    AppendColored(builder, value.Substring(index, end - index), ClassifyScalar(value.Substring(index, end - index)));
                    index = end;
                }
            }
        }

        /// <summary>
        /// A leading quote means string; "true" or "false" in any case means boolean; anything
        /// double.TryParse accepts with invariant culture, such as "1e3" or "-0.5", means number;
        /// the rest gets the default color.
        /// </summary>
        private static string ClassifyScalar(string value)
        {
            if (value.StartsWith("\"", StringComparison.Ordinal) || value.StartsWith("'", StringComparison.Ordinal)) return StringColor;
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return BoolColor;
            double number;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return NumberColor;
            return DefaultColor;
        }

        /// <summary>
        /// A '#' starts a comment only outside quotes and at the line start or after a space or
        /// tab, so "a#b" and "'x # y'" keep their '#'. A single quote opens only at the start or
        /// after a space, tab, '[', '{', ',' or another quote, so an apostrophe inside a word does
        /// not open a quote; an open single quote is closed by the next one.
        /// </summary>
        private static int FindCommentStart(string line)
        {
            var singleQuoted = false;
            var doubleQuoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var current = line[i];
                if (current == '\'' && !doubleQuoted && (singleQuoted || i == 0 || " \t[{,'".IndexOf(line[i - 1]) >= 0))
                {
                    singleQuoted = !singleQuoted;
                    continue;
                }
                if (current == '"' && !singleQuoted)
                {
                    doubleQuoted = !doubleQuoted;
                    continue;
                }
                if (current == '#' && !singleQuoted && !doubleQuoted && (i == 0 || line[i - 1] == ' ' || line[i - 1] == '\t')) return i;
            }

            return -1;
        }

        private static int FindMappingColon(string text)
        {
            var singleQuoted = false;
            var doubleQuoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var current = text[i];
                if (current == '\'' && !doubleQuoted)
                {
                    singleQuoted = !singleQuoted;
                    continue;
                }
                if (current == '"' && !singleQuoted)
                {
                    doubleQuoted = !doubleQuoted;
                    continue;
                }
                if (current == ':' && !singleQuoted && !doubleQuoted && (i + 1 == text.Length || text[i + 1] == ' ')) return i;
            }

            return -1;
        }

        private static void AppendColored(StringBuilder builder, string text, string color)
        {
            // Empty text adds no empty tag pair.
            if (text.Length == 0) return;
            builder.Append("<color=").Append(color).Append('>');
            AppendEscaped(builder, text);
            builder.Append("</color>");
        }

        /// <summary>
        /// Escapes '&amp;', '&lt;' and '&gt;' so user text cannot be read as color tags.
        /// </summary>
        private static void AppendEscaped(StringBuilder builder, string text)
        {
            foreach (var character in text)
            {
                switch (character)
                {
                    case '&': builder.Append("&amp;"); break;
                    case '<': builder.Append("&lt;"); break;
                    case '>': builder.Append("&gt;"); break;
                    default: builder.Append(character); break;
                }
            }
        }
    }
}
