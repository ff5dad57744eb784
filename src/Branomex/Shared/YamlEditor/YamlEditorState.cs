/*
 * Everything one editing session holds: the text buffer of each document, which sections are
 * collapsed, scroll positions, the highlighter's cache, the error panel's scroll, the live
 * validation result, and the progress of a save sent to the host. YamlEditorRegistry creates a new
 * state each time the editor opens and drops it on close, so nothing leaks into the next session.
 * A document fetched from the host is loading until its answer arrives, and editable afterwards
 * only when the host accepted this client as an admin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    internal sealed class YamlEditorState
    {
        /// <summary>
        /// Ids of the documents still waiting for the host's text.
        /// </summary>
        private readonly HashSet<string> _loading = new HashSet<string>();
        /// <summary>
        /// Ids of the documents the host sent to this client for editing.
        /// </summary>
        private readonly HashSet<string> _remoteEditable = new HashSet<string>();

        /// <summary>
        /// Every registered document has an entry in each of these three from the start.
        /// </summary>
        public Dictionary<string, string> Buffers { get; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Collapsed { get; } = new Dictionary<string, bool>();
        public Dictionary<string, Vector2> ScrollPositions { get; } = new Dictionary<string, Vector2>();

        /// <summary>
        /// The highlighter's output per document and the buffer it was made from.
        /// </summary>
        public Dictionary<string, string> HighlightedText { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> HighlightedSource { get; } = new Dictionary<string, string>();

        public Vector2 ErrorsScroll { get; set; }

        /// <summary>
        /// Written by the window from live validation; Save stays disabled while it is true.
        /// </summary>
        public bool HasErrors { get; set; }

        /// <summary>
        /// True from sending a document to the host until every answer has come back.
        /// </summary>
        public bool IsSaving { get; set; }

        /// <summary>
        /// Failures of the last Save: local write errors and the host's answers.
        /// </summary>
        public List<string> SaveErrors { get; } = new List<string>();

        public bool IsLoading(string id)
        {
            return _loading.Contains(id);
        }

        public bool IsEditable(YamlDocument document)
        {
            return !IsLoading(document.Id) && (document.CanEdit() || IsRemoteEditable(document));
        }

        public string ReadOnlyReason(YamlDocument document)
        {
            if (IsLoading(document.Id))
            {
                return "loading from the server";
            }

            return document.ReadOnlyReason() ?? "editing is not available";
        }

        internal bool IsRemoteEditable(YamlDocument document)
        {
            return document.Remote != null && _remoteEditable.Contains(document.Id);
        }

        internal void SetLoading(string id, bool loading)
        {
            if (loading)
            {
                _loading.Add(id);
            }
            else
            {
                _loading.Remove(id);
            }
        }

        internal void MarkRemoteEditable(string id)
        {
            _remoteEditable.Add(id);
        }
    }
}
