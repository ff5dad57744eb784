/*
 * The editor's session, shared by the configuration manager button, the window and the hotkey
 * check. The plug-in initializes it with its id and name and registers its documents. Open starts
 * a session with each document's current text: a file this machine may write is read from disk,
 * and a host-owned document on a client is fetched through its remote channel, staying read-only
 * when the host refuses. SaveAndClose writes the editable local documents, sends the remote ones to
 * the host and closes once every write and answer has succeeded; Close drops the session unsaved.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.YamlEditor
{
    internal static class YamlEditorRegistry
    {
        private static readonly List<YamlDocument> RegisteredDocuments = new List<YamlDocument>();

        /// <summary>
        /// Null while the editor is closed; a new object for every session.
        /// </summary>
        public static YamlEditorState State { get; private set; }

        /// <summary>
        /// Read by name through reflection by the cart hotkey, which does nothing while it is true.
        /// </summary>
        public static bool IsOpen => State != null;

        public static IReadOnlyList<YamlDocument> Documents => RegisteredDocuments;

        /// <summary>
        /// IMGUI window id, derived from the mod id so that two mods sharing this library do not
        /// collide.
        /// </summary>
        public static int WindowId { get; private set; }

        public static string ModName { get; private set; } = string.Empty;

        /// <summary>
        /// Starts over: any open session is closed and every registered document is dropped.
        /// </summary>
        public static void Initialize(string modGuid, string modName)
        {
            Close();
            RegisteredDocuments.Clear();
            ModName = modName;
            WindowId = StableHash(modGuid + ".YamlEditor");
        }

        /// <summary>
        /// A document registered again under the same id replaces the earlier one in its place.
        /// </summary>
        public static void Register(YamlDocument document)
        {
            int index = RegisteredDocuments.FindIndex(registered => registered.Id == document.Id);
            if (index >= 0)
            {
                RegisteredDocuments[index] = document;
            }
            else
            {
                RegisteredDocuments.Add(document);
            }
        }

        /// <summary>
        /// Called by the configuration manager button. Does nothing while a session is open.
        /// </summary>
        public static void Open()
        {
            if (State != null)
            {
                return;
            }

            var state = new YamlEditorState();
            State = state;
            foreach (YamlDocument document in RegisteredDocuments)
            {
                state.Buffers[document.Id] = ReadLocal(document);
                state.Collapsed[document.Id] = false;
                state.ScrollPositions[document.Id] = default;

                // Only a document this machine cannot write, with a host to ask, is fetched.
                if (document.CanEdit() || document.Remote == null || !document.Remote.CanReachHost)
                {
                    continue;
                }

                state.SetLoading(document.Id, true);
                YamlDocument fetched = document;
                document.Remote.Fetch((text, error) =>
                {
                    // An answer for a session that has already ended is dropped.
                    if (!ReferenceEquals(State, state))
                    {
                        return;
                    }

                    state.SetLoading(fetched.Id, false);
                    if (error == null)
                    {
                        state.Buffers[fetched.Id] = text.Replace("\r\n", "\n");
                        state.MarkRemoteEditable(fetched.Id);
                    }
                });
            }
        }

        /// <summary>
        /// Writes nothing while any editable document fails validation or a save is under way.
        /// Local documents are written first; the session closes at once when there is nothing to
        /// send, or when the last host answer arrives and no save failed.
        /// </summary>
        public static void SaveAndClose()
        {
            YamlEditorState state = State;
            if (state == null || state.IsSaving)
            {
                return;
            }

            var local = new List<YamlDocument>();
            var remote = new List<YamlDocument>();
            foreach (YamlDocument document in RegisteredDocuments)
            {
                if (!state.IsEditable(document))
                {
                    continue;
                }

                if (document.Validate(state.Buffers[document.Id]).Count > 0)
                {
                    return;
                }

                if (document.CanEdit())
                {
                    local.Add(document);
                }
                else
                {
                    remote.Add(document);
                }
            }

            state.SaveErrors.Clear();
            foreach (YamlDocument document in local)
            {
                try
                {
                    YamlFileIO.WriteAtomic(document.Path, state.Buffers[document.Id]);
                }
                catch (Exception error)
                {
                    state.SaveErrors.Add("Could not save " + document.DisplayName + ": " + error.Message);
                }
            }

            if (remote.Count == 0)
            {
                if (state.SaveErrors.Count == 0)
                {
                    Close();
                }

                return;
            }

            state.IsSaving = true;
            int waiting = remote.Count;
            foreach (YamlDocument document in remote)
            {
                YamlDocument sent = document;
                document.Remote.Save(state.Buffers[document.Id], error =>
                {
                    if (!ReferenceEquals(State, state))
                    {
                        return;
                    }

                    if (error != null)
                    {
                        state.SaveErrors.Add("The server did not save " + sent.DisplayName + ": " + error);
                    }

                    waiting--;
                    if (waiting > 0)
                    {
                        return;
                    }

                    state.IsSaving = false;
                    if (state.SaveErrors.Count == 0)
                    {
                        Close();
                    }
                });
            }
        }

        /// <summary>
        /// Ends the session; edited buffers are thrown away and late host answers are ignored.
        /// </summary>
        public static void Close()
        {
            State = null;
        }

        private static string ReadLocal(YamlDocument document)
        {
            // An unreadable file opens as empty text, which validation then reports.
            try
            {
                return YamlFileIO.ReadAllText(document.Path).Replace("\r\n", "\n");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // string.GetHashCode differs between runs; this one does not.
        private static int StableHash(string text)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in text)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return hash;
            }
        }
    }
}
