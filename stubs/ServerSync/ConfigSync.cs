/*
 * Stand-in for the missing part of the ServerSync library (compiled into the plug-in, beside
 * src/ServerSync/ConfigSync.cs): ConfigSync, which shares a plug-in's synced config entries and
 * custom values from the server with its clients over the game's ZRpc, and CustomSyncedValueBase.
 *
 * A hidden MonoBehaviour (ConfigSyncDriver, created by the first AddConfigEntry and again after
 * EngineLoop.Reset destroyed it; a new one starts without a session) checks ZNet.instance every
 * frame. On the server it registers the handler on each peer's ZRpc; on a client it registers on
 * the server peer's ZRpc and sends `hello` once. When the server peer or ZNet goes away, the client
 * puts its own values back and is the source of truth again.
 *
 * Wire format: one RPC per ConfigSync, named `<name> ConfigSync` (the plug-in's is
 * `branomex.TeleportCarts ConfigSync`), with one string argument whose lines are separated by \n:
 *   client -> server:  hello \n <CurrentVersion> \n <MinimumRequiredVersion>
 *   server -> client:  values \n <CurrentVersion> \n <MinimumRequiredVersion> \n <1 if the
 *                      client is an admin (ZNet.IsAdmin of its host name) else 0>
 *                      then one line per value, fields separated by a tab:
 *                      entry \t <Section> \t <Key> \t <value>   (each entry with SynchronizedConfig)
 *                      custom \t <Identifier> \t <value>        (each custom value)
 * Values are written as in a cfg file (TomlTypeConverter.ConvertToString), so a string's newlines,
 * tabs and backslashes travel escaped as \n, \t and \\.
 * The server answers a hello with values, and sends values again to every client it answered
 * when a synced entry or custom value changes. A version that is below the other side's
 * MinimumRequiredVersion (either way) is refused with a `[Warning:ServerSync] Refused ...` line:
 * the server then sends nothing to that client, the client applies nothing.
 * Applying on a client: the custom values always take the server's (highest Priority first; the
 * local value is kept in LocalBaseValue), and IsSourceOfTruth turns false first. The entries take
 * the server's values (the local one kept in LocalBaseValue) only while the lock is on: the
 * locking entry's value (the server's, when sent) is not zero and the client is no admin, or no
 * locking entry was added. While locked, a local change of such an entry is turned back to the
 * server's value and kept as LocalBaseValue; when the lock is off, the local values come back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ServerSync;

internal sealed class ConfigSync
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ServerSync");
    private static readonly List<ConfigSync> Instances = new List<ConfigSync>();
    private static ConfigSyncDriver _driver;

    public readonly string Name;
    public string DisplayName;
    public string CurrentVersion;
    public string MinimumRequiredVersion;

    private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
    private readonly List<CustomSyncedValueBase> _customValues = new List<CustomSyncedValueBase>();
    private OwnConfigEntryBase _lockingEntry;
    private readonly Dictionary<OwnConfigEntryBase, object> _serverValues = new Dictionary<OwnConfigEntryBase, object>();
    private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
    private readonly HashSet<ZRpc> _answered = new HashSet<ZRpc>();
    private ZNet _net;
    private ZRpc _serverRpc;
    private bool _applying;

    public ConfigSync(string name)
    {
        Name = name;
        Instances.Add(this);
    }

    /// <summary>True until a server's values are applied on this client; true again after disconnecting.</summary>
    public bool IsSourceOfTruth { get; private set; } = true;

    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        EnsureDriver();
        if (_entries.FirstOrDefault(e => e.BaseConfig == configEntry) is SyncedConfigEntry<T> known) return known;
        _entries.RemoveAll(e => e.BaseConfig.Definition.Equals(configEntry.Definition));
        var synced = new SyncedConfigEntry<T>(configEntry);
        _entries.Add(synced);
        configEntry.SettingChanged += (_, _) => OnEntryChanged(synced);
        return synced;
    }

    /// <summary>Adds the entry as synced and makes it the lock: while its value is not zero, a client
    /// that is no admin takes the server's synced entries and may not change them.</summary>
    public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
    {
        SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
        _lockingEntry = synced;
        return synced;
    }

    internal void AddCustomValue(CustomSyncedValueBase customValue)
    {
        _customValues.RemoveAll(v => v.Identifier == customValue.Identifier);
        _customValues.Add(customValue);
        customValue.ValueChanged += () => { if (!_applying) SendToAnswered(); };
    }

    private static void EnsureDriver()
    {
        if (_driver != null) return;
        foreach (ConfigSync sync in Instances) sync.ForgetSession();
        var host = new GameObject("ServerSync_ConfigSync") { hideFlags = HideFlags.HideAndDontSave };
        _driver = host.AddComponent<ConfigSyncDriver>();
    }

    internal static void TickAll()
    {
        foreach (ConfigSync sync in Instances) sync.Tick();
    }

    private void Tick()
    {
        ZNet net = ZNet.instance;
        // By reference: a destroyed ZNet compares equal to null, and its going away must be seen.
        if (!ReferenceEquals(net, _net))
        {
            foreach (ZRpc rpc in _registered) rpc.Unregister(RpcName);
            _registered.Clear();
            _answered.Clear();
            if (_serverRpc != null) Disconnect();
            _serverRpc = null;
            _net = net;
        }
        if (net == null) return;
        if (net.IsServer())
        {
            if (_serverRpc != null)
            {
                _serverRpc.Unregister(RpcName);
                _registered.Remove(_serverRpc);
                _serverRpc = null;
                Disconnect();
            }
            List<ZNetPeer> peers = net.GetPeers();
            foreach (ZRpc gone in _registered.Where(rpc => peers.All(p => p.m_rpc != rpc)).ToList())
            {
                gone.Unregister(RpcName);
                _registered.Remove(gone);
                _answered.Remove(gone);
            }
            foreach (ZNetPeer peer in peers)
                if (_registered.Add(peer.m_rpc)) peer.m_rpc.Register<string>(RpcName, Receive);
            return;
        }
        ZRpc server = net.GetServerPeer()?.m_rpc;
        if (server == _serverRpc) return;
        if (_serverRpc != null)
        {
            _serverRpc.Unregister(RpcName);
            _registered.Remove(_serverRpc);
            Disconnect();
        }
        _serverRpc = server;
        if (server == null) return;
        _registered.Add(server);
        server.Register<string>(RpcName, Receive);
        server.Invoke(RpcName, "hello\n" + CurrentVersion + "\n" + MinimumRequiredVersion);
    }

    private void Receive(ZRpc rpc, string message)
    {
        try
        {
            string[] lines = message.Split('\n');
            ZNet net = ZNet.instance;
            if (net == null || lines.Length < 3) return;
            if (lines[0] == "hello" && net.IsServer())
            {
                string host = rpc.GetSocket().GetHostName();
                string problem = VersionProblem("the server", "client " + host, lines[1], lines[2]);
                if (problem != null)
                {
                    _answered.Remove(rpc);
                    Log.LogWarning($"Refused client {host} for {DisplayName}: {problem}.");
                    return;
                }
                _answered.Add(rpc);
                rpc.Invoke(RpcName, ValuesMessage(net.IsAdmin(host)));
            }
            else if (lines[0] == "values" && !net.IsServer() && rpc == _serverRpc)
            {
                string problem = VersionProblem("this client", "the server", lines[1], lines[2]);
                if (problem != null)
                {
                    Log.LogWarning($"Refused the {DisplayName} configuration from the server: {problem}.");
                    return;
                }
                Apply(lines);
            }
        }
        catch (Exception error)
        {
            Log.LogError($"Could not read a {DisplayName} sync message: {error.Message}");
        }
    }

    /// <summary>Null when both versions meet the other side's minimum, otherwise why not.</summary>
    private string VersionProblem(string local, string remote, string remoteVersion, string remoteMinimum)
    {
        if (IsBelow(remoteVersion, MinimumRequiredVersion))
            return $"{remote} has {DisplayName} {remoteVersion}, {local} needs at least {MinimumRequiredVersion}";
        if (IsBelow(CurrentVersion, remoteMinimum))
            return $"{local} has {DisplayName} {CurrentVersion}, {remote} needs at least {remoteMinimum}";
        return null;
    }

    private static bool IsBelow(string version, string minimum)
    {
        if (string.IsNullOrEmpty(minimum)) return false;
        if (Version.TryParse(version, out Version have) && Version.TryParse(minimum, out Version need)) return have < need;
        return version != minimum;
    }

    private string ValuesMessage(bool admin)
    {
        var lines = new List<string> { "values", CurrentVersion, MinimumRequiredVersion, admin ? "1" : "0" };
        foreach (OwnConfigEntryBase entry in _entries.Where(e => e.SynchronizedConfig))
            lines.Add("entry\t" + entry.BaseConfig.Definition.Section + "\t" + entry.BaseConfig.Definition.Key + "\t" + entry.BaseConfig.GetSerializedValue());
        foreach (CustomSyncedValueBase value in _customValues)
            lines.Add("custom\t" + value.Identifier + "\t" + TomlTypeConverter.ConvertToString(value.BoxedValue, value.Type));
        return string.Join("\n", lines);
    }

    private void SendToAnswered()
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer() || net != _net) return;
        foreach (ZRpc rpc in _answered) rpc.Invoke(RpcName, ValuesMessage(net.IsAdmin(rpc.GetSocket().GetHostName())));
    }

    private void Apply(string[] lines)
    {
        bool admin = lines.Length > 3 && lines[3] == "1";
        var entryValues = new List<(OwnConfigEntryBase Entry, object Value)>();
        var customValues = new List<(CustomSyncedValueBase Value, object Boxed)>();
        foreach (string line in lines.Skip(4))
        {
            string[] fields = line.Split('\t');
            if (fields[0] == "entry" && fields.Length == 4)
            {
                var definition = new ConfigDefinition(fields[1], fields[2]);
                OwnConfigEntryBase entry = _entries.FirstOrDefault(e => e.SynchronizedConfig && e.BaseConfig.Definition.Equals(definition));
                if (entry != null) entryValues.Add((entry, TomlTypeConverter.ConvertToValue(fields[3], entry.BaseConfig.SettingType)));
            }
            else if (fields[0] == "custom" && fields.Length == 3)
            {
                CustomSyncedValueBase value = _customValues.FirstOrDefault(v => v.Identifier == fields[1]);
                if (value != null) customValues.Add((value, TomlTypeConverter.ConvertToValue(fields[2], value.Type)));
            }
        }

        object lockValue = _lockingEntry == null ? null
            : entryValues.Where(v => v.Entry == _lockingEntry).Select(v => v.Value).DefaultIfEmpty(_lockingEntry.BaseConfig.BoxedValue).First();
        bool locked = !admin && (_lockingEntry == null || ((IConvertible)lockValue).ToInt32(CultureInfo.InvariantCulture) != 0);

        _applying = true;
        try
        {
            IsSourceOfTruth = false;
            if (locked)
            {
                _serverValues.Clear();
                foreach ((OwnConfigEntryBase entry, object value) in entryValues)
                {
                    if (entry.LocalBaseValue == null) entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                    _serverValues[entry] = value;
                    entry.BaseConfig.BoxedValue = value;
                }
            }
            else RestoreLocalEntries();
            foreach ((CustomSyncedValueBase value, object boxed) in customValues.OrderByDescending(v => v.Value.Priority))
            {
                if (value.localIsOwner)
                {
                    value.LocalBaseValue = value.BoxedValue;
                    value.localIsOwner = false;
                }
                value.BoxedValue = boxed;
            }
        }
        finally { _applying = false; }
    }

    /// <summary>While the server's values are in force, a local change is turned back (and kept as
    /// the local value); on the server, a change of a synced entry is sent to the clients.</summary>
    private void OnEntryChanged(OwnConfigEntryBase entry)
    {
        if (_applying) return;
        if (_serverValues.TryGetValue(entry, out object serverValue))
        {
            if (Equals(entry.BaseConfig.BoxedValue, serverValue)) return;
            _applying = true;
            try
            {
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                entry.BaseConfig.BoxedValue = serverValue;
            }
            finally { _applying = false; }
            return;
        }
        if (entry.SynchronizedConfig) SendToAnswered();
    }

    private void RestoreLocalEntries()
    {
        _serverValues.Clear();
        foreach (OwnConfigEntryBase entry in _entries.Where(e => e.LocalBaseValue != null))
        {
            object local = entry.LocalBaseValue;
            entry.LocalBaseValue = null;
            entry.BaseConfig.BoxedValue = local;
        }
    }

    /// <summary>The client left its server: its own values come back.</summary>
    private void Disconnect()
    {
        _applying = true;
        try
        {
            RestoreLocalEntries();
            IsSourceOfTruth = true;
            RestoreLocalCustomValues();
        }
        finally { _applying = false; }
    }

    /// <summary>The frame loop was reset: no session any more. Entries of the old config file are not
    /// written back; only the custom values return to their local values.</summary>
    private void ForgetSession()
    {
        _serverValues.Clear();
        foreach (OwnConfigEntryBase entry in _entries) entry.LocalBaseValue = null;
        _registered.Clear();
        _answered.Clear();
        _net = null;
        _serverRpc = null;
        _applying = true;
        try
        {
            IsSourceOfTruth = true;
            RestoreLocalCustomValues();
        }
        finally { _applying = false; }
    }

    private void RestoreLocalCustomValues()
    {
        foreach (CustomSyncedValueBase value in _customValues.Where(v => !v.localIsOwner))
        {
            value.localIsOwner = true;
            object local = value.LocalBaseValue;
            value.LocalBaseValue = null;
            value.BoxedValue = local;
        }
    }
}

/// <summary>A value of any type shared like a synced entry, identified by name.</summary>
internal abstract class CustomSyncedValueBase
{
    public readonly string Identifier;
    public readonly Type Type;
    public readonly int Priority;

    /// <summary>The local value kept aside while the server's is in force.</summary>
    public object LocalBaseValue;

    /// <summary>True while the live value is this machine's own (not one taken from a server).</summary>
    internal bool localIsOwner;

    private object _boxedValue;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        Identifier = identifier;
        Type = type;
        Priority = priority;
        localIsOwner = configSync.IsSourceOfTruth;
        configSync.AddCustomValue(this);
    }

    /// <summary>Setting it raises ValueChanged.</summary>
    public object BoxedValue
    {
        get => _boxedValue;
        set
        {
            _boxedValue = value;
            ValueChanged?.Invoke();
        }
    }

    public event Action ValueChanged;
}

/// <summary>Runs ConfigSync's per-frame check of the network.</summary>
internal sealed class ConfigSyncDriver : MonoBehaviour
{
    private void Update() => ConfigSync.TickAll();
}
