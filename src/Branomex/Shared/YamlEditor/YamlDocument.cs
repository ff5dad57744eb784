/*
 * One YAML file that the editor shows: its id, the title of its section, its path, the validator
 * that turns text into error messages, and two callbacks asked each time whether this machine may
 * write the file and, if not, why. A document that the host owns can carry a RemoteYamlChannel
 * through which an admin client reads and saves it instead.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.YamlEditor
{
    internal sealed class YamlDocument
    {
        private readonly Func<string, IReadOnlyList<string>> _validate;
        private readonly Func<bool> _canEdit;
        private readonly Func<string> _readOnlyReason;

        /// <summary>
        /// readOnlyReason may be null, for a document that has no reason to give.
        /// </summary>
        public YamlDocument(
            string id,
            string displayName,
            string path,
            Func<string, IReadOnlyList<string>> validate,
            Func<bool> canEdit,
            Func<string> readOnlyReason)
        {
            Id = id;
            DisplayName = displayName;
            Path = path;
            _validate = validate;
            _canEdit = canEdit;
            _readOnlyReason = readOnlyReason;
        }

        /// <summary>
        /// Keys the editor state's dictionaries and names the remote channel's calls.
        /// </summary>
        public string Id { get; }
        public string DisplayName { get; }
        public string Path { get; }

        /// <summary>
        /// Set by the plug-in on the host-owned document; null for a document that only this
        /// machine writes.
        /// </summary>
        public RemoteYamlChannel Remote { get; set; }

        /// <summary>
        /// An empty list means the text is valid.
        /// </summary>
        public IReadOnlyList<string> Validate(string text)
        {
            return _validate(text);
        }

        /// <summary>
        /// Whether this machine may write the file directly; asked again on every use.
        /// </summary>
        public bool CanEdit()
        {
            return _canEdit();
        }

        public string ReadOnlyReason()
        {
            return _readOnlyReason?.Invoke();
        }
    }
}
