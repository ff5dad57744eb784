/*
 * Builds validators that turn a document's text into a list of error messages, where an empty list
 * means valid; both kinds return a single empty-document error for blank or whitespace-only text
 * before calling the supplied check. FromExceptional turns any thrown exception into a message,
 * while FromTryPattern treats a non-null returned string as the error.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Core;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlValidation
    {
        /// <summary>
        /// One shared array, returned for every blank document.
        /// </summary>
        private static readonly string[] EmptyDocumentError = { "The document is empty." };

        public static Func<string, IReadOnlyList<string>> FromExceptional(Action<string> parseAndValidate)
        {
            return text =>
            {
                if (string.IsNullOrWhiteSpace(text)) return EmptyDocumentError;

                try
                {
                    parseAndValidate(text);
                    return Array.Empty<string>();
                }
                catch (YamlException exception)
                {
                    // A YAML parse failure reports its message, followed by the inner exception's
                    // message after a colon when there is one.
                    var inner = exception.InnerException != null ? ": " + exception.InnerException.Message : string.Empty;
                    return new[] { "YAML parsing failed: " + exception.Message + inner };
                }
                catch (Exception exception)
                {
                    // Any other exception contributes only its own message.
                    return new[] { exception.Message };
                }
            };
        }

        public static Func<string, IReadOnlyList<string>> FromTryPattern(Func<string, string> tryValidate)
        {
            return text =>
            {
                if (string.IsNullOrWhiteSpace(text)) return EmptyDocumentError;
                var error = tryValidate(text);
                return error == null ? Array.Empty<string>() : new[] { error };
            };
        }

    }
}
