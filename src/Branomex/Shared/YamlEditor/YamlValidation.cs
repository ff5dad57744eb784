/*
 * Turns two kinds of validator into one function from document text to a list of error messages,
 * where an empty list means the text is valid. One kind throws on failure and the other returns an
 * error string or null. Text that is blank or only whitespace is rejected before either validator
 * runs.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Core;

namespace Branomex.Shared.YamlEditor;

internal static class YamlValidation
{
    private static readonly string[] EmptyDocumentError = { "The document is empty." };

    public static Func<string, IReadOnlyList<string>> FromExceptional(Action<string> parseAndValidate)
    {
        return text =>
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return EmptyDocumentError;
            }
            try
            {
                parseAndValidate(text);
                return System.Array.Empty<string>();
            }
            catch (YamlException ex)
            {
                // The inner exception's message is appended because it often says more than the
                // YamlException message.
                var inner = ex.InnerException != null ? ": " + ex.InnerException.Message : string.Empty;
                return new[] { "YAML parsing failed: " + ex.Message + inner };
            }
            catch (Exception ex)
            {
                // Any other exception becomes a single error made of its message alone.
                return new[] { ex.Message };
            }
        };
    }

    public static Func<string, IReadOnlyList<string>> FromTryPattern(Func<string, string?> tryValidate)
    {
        return text =>
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return EmptyDocumentError;
            }
            var error = tryValidate(text);
            return error != null ? new[] { error } : System.Array.Empty<string>();
        };
    }
}
