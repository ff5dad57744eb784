/*
 * Turns YAML text into rich text by wrapping each token in a color tag, one line at a time, with
 * no state carried between lines. Highlight splits the input into lines. AppendLine cuts off any
 * trailing comment, keeps the indent and colours a list marker. AppendValueOrMapping splits a key
 * from its value at the mapping colon. AppendScalar and AppendFlowAware colour the values. Every
 * coloured piece goes through AppendColored, which escapes it, so the visible characters match the
 * input exactly.
 */
using System.Globalization;
using System.Text;

namespace Branomex.Shared.YamlEditor;

internal static class YamlSyntaxHighlighter
{
    /// <summary>
    /// If a value contains any of these, it is split into tokens; a comma alone does not trigger
    /// this, so "1,2" is classified as one token.
    /// </summary>
    private static readonly char[] FlowChars = { '[', ']', '"', '\'' };

    public static string Highlight(string yaml)
    {
        return Highlight(yaml, YamlSyntaxColors.Default);
    }

    public static string Highlight(string yaml, YamlSyntaxColors colors)
    {
        if (string.IsNullOrEmpty(yaml))
        {
            return string.Empty;
        }

        // CRLF pairs become plain LF, so the output only ever uses '\n'; a lone '\r' is kept as
        // text.
        var lines = yaml.Replace("\r\n", "\n").Split('\n');
        // The colour tags add text around every token, so the builder starts with twice the input
        // length.
        var builder = new StringBuilder(yaml.Length * 2);
        for (var i = 0; i < lines.Length; i++)
        {
            // Separators go only between lines, so a trailing newline in the input becomes an
            // empty last line and is reproduced exactly.
            if (i > 0)
            {
                builder.Append('\n');
            }
            AppendLine(builder, lines[i], colors);
        }
        return builder.ToString();
    }

    private static void AppendLine(StringBuilder builder, string line, YamlSyntaxColors colors)
    {
        // The comment is split off first so that a '#' comment is never coloured as a key or
        // value.
        var commentStart = FindCommentStart(line);
        var content = commentStart >= 0 ? line.Substring(0, commentStart) : line;
        var comment = commentStart >= 0 ? line.Substring(commentStart) : string.Empty;

        // Blank or whitespace-only content, including tabs, is copied unchanged.
        if (string.IsNullOrWhiteSpace(content))
        {
            builder.Append(content);
            if (comment.Length > 0)
            {
                AppendColored(builder, comment, colors.Comment);
            }
            return;
        }

        var indentEnd = 0;
        // Only spaces count as indent; a leading tab stays in the rest of the line and is treated
        // as content.
        while (indentEnd < content.Length && content[indentEnd] == ' ')
        {
            indentEnd++;
        }
        builder.Append(content, 0, indentEnd);

        var rest = content.Substring(indentEnd);
        // For a list item the text after "- " is treated as a value or mapping, so in "- name: x"
        // the word "name" is still coloured as a key.
        if (rest.StartsWith("- ", System.StringComparison.Ordinal))
        {
            AppendColored(builder, "-", colors.ListMarker);
            builder.Append(' ');
            AppendValueOrMapping(builder, rest.Substring(2), colors);
        }
        else if (rest == "-")
        {
            // A bare "-" is an item whose content is on later lines, so only the marker is
            // coloured.
            AppendColored(builder, "-", colors.ListMarker);
        }
        else
        {
            AppendValueOrMapping(builder, rest, colors);
        }

        if (comment.Length > 0)
        {
            AppendColored(builder, comment, colors.Comment);
        }
    }

    private static void AppendValueOrMapping(StringBuilder builder, string text, YamlSyntaxColors colors)
    {
        var trimmedRight = text.Length;
        // Trailing spaces are removed before looking for the colon, so "key:  " still counts as a
        // colon at the end; the spaces are added back afterwards.
        while (trimmedRight > 0 && text[trimmedRight - 1] == ' ')
        {
            trimmedRight--;
        }
        var core = text.Substring(0, trimmedRight);
        var trailingWhitespace = text.Substring(trimmedRight);

        // Example: for "port: 8080" the colon is at index 4, so "port" is the key, one space is
        // copied unchanged and "8080" is coloured as a number.
        var colon = FindMappingColon(core);
        if (colon >= 0)
        {
            AppendColored(builder, core.Substring(0, colon), colors.Key);
            AppendColored(builder, ":", colors.Separator);
            var afterColon = core.Substring(colon + 1);
            var spaces = 0;
            while (spaces < afterColon.Length && afterColon[spaces] == ' ')
            {
                spaces++;
            }
            builder.Append(afterColon, 0, spaces);
            AppendScalar(builder, afterColon.Substring(spaces), colors);
        }
        else
        {
            AppendScalar(builder, core, colors);
        }

        builder.Append(trailingWhitespace);
    }

    private static void AppendScalar(StringBuilder builder, string value, YamlSyntaxColors colors)
    {
        if (value.Length == 0)
        {
            return;
        }

        // A value with no brackets or quotes is coloured as one token in a single class.
        var simple = value.IndexOfAny(FlowChars) < 0;
        if (simple)
        {
            AppendColored(builder, value, ClassifyScalar(value, colors));
            return;
        }

        AppendFlowAware(builder, value, colors);
    }

    private static void AppendFlowAware(StringBuilder builder, string value, YamlSyntaxColors colors)
    {
        // Reads the value left to right: a quoted run, one bracket or comma, one space, or a plain
        // word. For example, [1, "a"] gives "[" as a marker, "1" as a number, "," as a marker, a
        // space, "\"a\"" as a string and "]" as a marker.
        var index = 0;
        while (index < value.Length)
        {
            var ch = value[index];
            if (ch == '"' || ch == '\'')
            {
                var end = index + 1;
                while (end < value.Length && value[end] != ch)
                {
                    end++;
                }
                // The closing quote is included when it is found; an unclosed quote makes the
                // string run to the end of the value.
                if (end < value.Length)
                {
                    end++;
                }
                AppendColored(builder, value.Substring(index, end - index), colors.String);
                index = end;
                continue;
            }

            if (ch == '[' || ch == ']' || ch == ',')
            {
                AppendColored(builder, ch.ToString(), colors.ListMarker);
                index++;
                continue;
            }

            if (ch == ' ')
            {
                builder.Append(' ');
                index++;
                continue;
            }

            var wordEnd = index;
            // The word runs up to the next delimiter and is classified by itself, so the items
            // inside a flow list each get their own colour.
            while (wordEnd < value.Length && value[wordEnd] != '[' && value[wordEnd] != ']' && value[wordEnd] != ',' && value[wordEnd] != ' ' && value[wordEnd] != '"' && value[wordEnd] != '\'')
            {
                wordEnd++;
            }
            AppendColored(builder, value.Substring(index, wordEnd - index), ClassifyScalar(value.Substring(index, wordEnd - index), colors));
            index = wordEnd;
        }
    }

    private static string ClassifyScalar(string value, YamlSyntaxColors colors)
    {
        if (value.StartsWith("\"", System.StringComparison.Ordinal) || value.StartsWith("'", System.StringComparison.Ordinal))
        {
            return colors.String;
        }

        // The match ignores case, so "True" and "FALSE" count as booleans, while "yes" and "no"
        // stay plain.
        if (value.Equals("true", System.StringComparison.OrdinalIgnoreCase) || value.Equals("false", System.StringComparison.OrdinalIgnoreCase))
        {
            return colors.Bool;
        }

        double probe;
        // The invariant culture makes "1.5" and "1e3" numbers in any locale; NumberStyles.Float
        // does not allow thousands separators, so "1,000" is not a number.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out probe))
        {
            return colors.Number;
        }

        return colors.Plain;
    }

    private static int FindCommentStart(string line)
    {
        // A '#' starts a comment only outside quotes and at the start of the line or after a space
        // or tab, so "a#b" and "'#x'" are not comments.
        var inSingle = false;
        var inDouble = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // A single quote opens a string only where a scalar or an escaped quote can start, so
            // the apostrophe of "don't" opens none.
            if (ch == '\'' && !inDouble && (inSingle || i == 0 || " \t[{,'".IndexOf(line[i - 1]) >= 0))
            {
                inSingle = !inSingle;
            }
            else if (ch == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }
            else if (ch == '#' && !inSingle && !inDouble)
            {
                if (i == 0 || line[i - 1] == ' ' || line[i - 1] == '\t')
                {
                    return i;
                }
            }
        }
        return -1;
    }

    private static int FindMappingColon(string text)
    {
        var inSingle = false;
        var inDouble = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '\'' && !inDouble)
            {
                inSingle = !inSingle;
            }
            else if (ch == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }
            else if (ch == ':' && !inSingle && !inDouble)
            {
                if (i + 1 == text.Length || text[i + 1] == ' ')
                {
                    return i;
                }
            }
        }
        return -1;
    }

    private static void AppendColored(StringBuilder builder, string text, string color)
    {
        // Empty text produces no empty tag pair.
        if (text.Length == 0)
        {
            return;
        }
        // The colour string is inserted as it is, in a form such as <color=#91D5F6>.
        builder.Append("<color=").Append(color).Append('>');
        AppendEscaped(builder, text);
        builder.Append("</color>");
    }

    /// <summary>
    /// Replaces '&amp;', '&lt;' and '&gt;' with entity forms, so YAML text can never produce a tag
    /// of its own or end the surrounding color tag.
    /// </summary>
    private static void AppendEscaped(StringBuilder builder, string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            switch (ch)
            {
                case '&':
                    builder.Append("&amp;");
                    break;
                case '<':
                    builder.Append("&lt;");
                    break;
                case '>':
                    builder.Append("&gt;");
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }
    }
}

/// <summary>
/// A palette of colour strings, one per token class; the constructor is private, so Default and
/// Neon are the only instances.
/// </summary>
internal sealed class YamlSyntaxColors
{
    private YamlSyntaxColors(string comment, string key, string separator, string listMarker, string @string, string @bool, string number, string plain)
    {
        Comment = comment;
        Key = key;
        Separator = separator;
        ListMarker = listMarker;
        String = @string;
        Bool = @bool;
        Number = number;
        Plain = plain;
    }

    public static YamlSyntaxColors Default { get; } = new YamlSyntaxColors(
        comment: "#ACD897",
        key: "#91D5F6",
        separator: "#D4D4D4",
        listMarker: "#CCCCCC",
        @string: "#F5C1A2",
        @bool: "#D9C2F8",
        number: "#9AD9BA",
        plain: "#D4D4D4"
    );

    public static YamlSyntaxColors Neon { get; } = new YamlSyntaxColors(
        comment: "#00D015",
        key: "#00BFFF",
        separator: "#C4C4C4",
        listMarker: "#E1C300",
        @string: "#FF9A00",
        @bool: "#FFA8E9",
        number: "#A0D500",
        plain: "#CFCFCF"
    );

    public string Comment { get; }
    public string Key { get; }
    public string Separator { get; }
    public string ListMarker { get; }
    public string String { get; }
    public string Bool { get; }
    public string Number { get; }
    public string Plain { get; }

    /// <summary>
    /// Builds a new array on every call, in the same order as the constructor arguments.
    /// </summary>
    public string[] All => new[] { Comment, Key, Separator, ListMarker, String, Bool, Number, Plain };
}
