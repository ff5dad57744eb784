/*
 * Lets an admin client read and save a YAML file that lives on the host, over the game's own
 * connection. Like NativeConfigTransport, Tick registers the calls on the ZRpc of every connected
 * peer, named after the mod id and the document id, and drops them when a peer leaves or the
 * network object changes. Three calls carry one string each: Fetch ("token") and Save
 * ("token\ntext") from client to host, Reply ("token\nstatus\nbody") from host to client, where
 * status is ok, denied or invalid and body is the file text, a refusal or the first validation
 * failure. The host answers only a caller it lists as admin; it validates saved text with the
 * function it was given, writes it with YamlFileIO.WriteAtomic and calls onAccepted before
 * answering ok. A client accepts replies only from its server peer and only for the token it is
 * waiting on.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.YamlEditor
{
    internal sealed class RemoteYamlChannel : IDisposable
    {
        private const string StatusOk = "ok";
        private const string StatusDenied = "denied";
        private const string StatusInvalid = "invalid";

        private readonly string _fetchName;
        private readonly string _saveName;
        private readonly string _replyName;
        private readonly string _path;
        private readonly Func<string, string> _validate;
        private readonly Action _onAccepted;
        private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        private readonly List<ZRpc> _removed = new List<ZRpc>();
        private ZNet _net;

        /// <summary>
        /// The client's request still waiting for an answer, and whom to tell; a new request
        /// replaces an older one, whose late answer is then ignored.
        /// </summary>
        private string _pendingFetchToken;
        private Action<string, string> _pendingFetch;
        private string _pendingSaveToken;
        private Action<string> _pendingSave;

        /// <summary>
        /// validate returns the first failure, or null when the text is valid; onAccepted runs on
        /// the host after an accepted text has been written.
        /// </summary>
        public RemoteYamlChannel(
            string modGuid, string documentId, string path, Func<string, string> validate, Action onAccepted)
        {
            string prefix = modGuid + ".YamlEditor." + documentId;
            _fetchName = prefix + ".Fetch";
            _saveName = prefix + ".Save";
            _replyName = prefix + ".Reply";
            _path = path;
            _validate = validate;
            _onAccepted = onAccepted;
        }

        /// <summary>
        /// True on a client connected to a server, the only place where fetching makes sense.
        /// </summary>
        public bool CanReachHost
        {
            get
            {
                ZNet current = ZNet.instance;
                return current != null && !current.IsServer() && current.GetServerPeer()?.m_rpc != null;
            }
        }

        /// <summary>
        /// Run every frame; follows the network object and its peers.
        /// </summary>
        public void Tick()
        {
            ZNet current = ZNet.instance;
            if (current != _net)
            {
                Unregister();
                _net = current;
                FailPending("The connection to the server changed.");
            }

            if (current == null)
            {
                return;
            }

            List<ZNetPeer> peers = current.GetPeers();
            _removed.Clear();
            foreach (ZRpc old in _registered)
            {
                bool stillConnected = false;
                foreach (ZNetPeer peer in peers)
                {
                    if (peer.m_rpc == old)
                    {
                        stillConnected = true;
                        break;
                    }
                }

                if (!stillConnected)
                {
                    _removed.Add(old);
                }
            }

            foreach (ZRpc old in _removed)
            {
                old.Unregister(_fetchName);
                old.Unregister(_saveName);
                old.Unregister(_replyName);
                _registered.Remove(old);
            }

            foreach (ZNetPeer peer in peers)
            {
                if (peer.m_rpc != null && _registered.Add(peer.m_rpc))
                {
                    peer.m_rpc.Register<string>(_fetchName, ReceiveFetch);
                    peer.m_rpc.Register<string>(_saveName, ReceiveSave);
                    peer.m_rpc.Register<string>(_replyName, ReceiveReply);
                }
            }
        }

        /// <summary>
        /// Asks the host for the file; done receives (text, null) when the host sent it, or
        /// (null, reason) when it refused or no server is connected.
        /// </summary>
        public void Fetch(Action<string, string> done)
        {
            ZRpc server = ServerRpc();
            if (server == null)
            {
                done(null, "Not connected to a server.");
                return;
            }

            _pendingFetch?.Invoke(null, "Replaced by a newer request.");
            _pendingFetchToken = NewToken();
            _pendingFetch = done;
            server.Invoke(_fetchName, _pendingFetchToken);
        }

        /// <summary>
        /// Sends edited text to the host; done receives null once the host has written it, or the
        /// host's refusal or validation failure.
        /// </summary>
        public void Save(string text, Action<string> done)
        {
            ZRpc server = ServerRpc();
            if (server == null)
            {
                done("Not connected to a server.");
                return;
            }

            _pendingSave?.Invoke("Replaced by a newer request.");
            _pendingSaveToken = NewToken();
            _pendingSave = done;
            server.Invoke(_saveName, _pendingSaveToken + "\n" + text);
        }

        public void Dispose()
        {
            Unregister();
            _net = null;
            _pendingFetch = null;
            _pendingSave = null;
        }

        private ZRpc ServerRpc()
        {
            // Registers on the server peer first, so the reply has a handler to reach.
            Tick();
            return CanReachHost ? _net.GetServerPeer().m_rpc : null;
        }

        private void ReceiveFetch(ZRpc rpc, string token)
        {
            if (!IsAdminCaller(rpc, token))
            {
                return;
            }

            string text;
            try
            {
                text = YamlFileIO.ReadAllText(_path);
            }
            catch (Exception error)
            {
                rpc.Invoke(_replyName, token + "\n" + StatusInvalid + "\n" + error.Message);
                return;
            }

            rpc.Invoke(_replyName, token + "\n" + StatusOk + "\n" + text);
        }

        private void ReceiveSave(ZRpc rpc, string wire)
        {
            int split = wire.IndexOf('\n');
            string token = split < 0 ? wire : wire.Substring(0, split);
            string text = split < 0 ? string.Empty : wire.Substring(split + 1);
            if (!IsAdminCaller(rpc, token))
            {
                return;
            }

            string failure;
            try
            {
                failure = _validate(text);
                if (failure == null)
                {
                    YamlFileIO.WriteAtomic(_path, text);
                    _onAccepted();
                }
            }
            catch (Exception error)
            {
                failure = error.Message;
            }

            rpc.Invoke(_replyName, token + "\n" + (failure == null ? StatusOk : StatusInvalid) + "\n" + (failure ?? string.Empty));
        }

        /// <summary>
        /// Only the host answers, only a known peer, and a caller that is no admin gets a refusal.
        /// </summary>
        private bool IsAdminCaller(ZRpc rpc, string token)
        {
            if (_net == null || !_net.IsServer())
            {
                return false;
            }

            ZNetPeer peer = _net.GetPeer(rpc);
            if (peer == null || peer.m_uid == 0)
            {
                return false;
            }

            if (_net.IsAdmin(rpc.GetSocket().GetHostName()))
            {
                return true;
            }

            rpc.Invoke(_replyName, token + "\n" + StatusDenied + "\n" + "Only an admin of the server can edit this file.");
            return false;
        }

        private void ReceiveReply(ZRpc rpc, string wire)
        {
            if (_net == null || _net.IsServer() || rpc != _net.GetServerPeer()?.m_rpc)
            {
                return;
            }

            string[] parts = wire.Split(new[] { '\n' }, 3);
            if (parts.Length < 2)
            {
                return;
            }

            bool ok = parts[1] == StatusOk;
            string body = parts.Length > 2 ? parts[2] : string.Empty;
            if (parts[0] == _pendingFetchToken && _pendingFetch != null)
            {
                Action<string, string> done = _pendingFetch;
                _pendingFetch = null;
                _pendingFetchToken = null;
                done(ok ? body : null, ok ? null : body);
            }
            else if (parts[0] == _pendingSaveToken && _pendingSave != null)
            {
                Action<string> done = _pendingSave;
                _pendingSave = null;
                _pendingSaveToken = null;
                done(ok ? null : body);
            }
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private void FailPending(string reason)
        {
            Action<string, string> fetch = _pendingFetch;
            Action<string> save = _pendingSave;
            _pendingFetch = null;
            _pendingFetchToken = null;
            _pendingSave = null;
            _pendingSaveToken = null;
            fetch?.Invoke(null, reason);
            save?.Invoke(reason);
        }

        private void Unregister()
        {
            foreach (ZRpc rpc in _registered)
            {
                rpc.Unregister(_fetchName);
                rpc.Unregister(_saveName);
                rpc.Unregister(_replyName);
            }

            _registered.Clear();
            _removed.Clear();
        }
    }
}
