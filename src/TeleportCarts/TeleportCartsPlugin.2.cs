/*
 * Runs the cart-teleport plugin's configuration lifecycle: Awake binds the BepInEx settings, loads
 * the server and player YAML policies, starts watchers on those files and the .cfg, and applies
 * the Harmony patches. Whenever the server policy or the player preferences change,
 * RebuildEffectivePolicy combines them into Policy. On the host, each accepted server policy is
 * serialized into a synced value, and clients rebuild from it in ReadSnapshot. A configuration UI
 * reaches the plugin through HandleUiConfigRequestV1, which lazily builds a service whose read,
 * validate and commit callbacks are defined here. UiGate keeps UI requests and file reloads from
 * running at the same time, and two flags mute reloads during a commit and after a failed
 * rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Branomex.Shared.ConfigurationUi;
using Branomex.Shared.YamlEditor;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;

namespace TeleportCarts;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency("elg.QuickTeleport", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("blaxxun.TargetPortal", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.rolopogo.Basement", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class TeleportCartsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared lock taken by the transport's request and session callbacks and by the three reload
    /// entry points. Monitor locks are reentrant, so ReadUiCandidate can trigger reloads while the
    /// same thread already holds it.
    /// </summary>
    private static readonly object UiGate = new();
    /// <summary>
    /// True only while CommitUi runs; the reload handlers return early while it is set, so watcher
    /// events raised by the commit's own writes are ignored.
    /// </summary>
    private static bool _uiCommitting;
    /// <summary>
    /// Set by the rollback failure callback and not cleared in this class; it blocks validation,
    /// every reload, editing of both YAML editor documents, and the final Config.Save in OnDestroy.
    /// </summary>
    private static bool _uiFaulted;
    /// <summary>
    /// Last text read from the server YAML, player YAML and .cfg files. ObserveUiFiles compares
    /// against these to detect outside edits, and CommitUi passes them to the commit as the
    /// expected file contents.
    /// </summary>
    private string _uiObservedServer = "";
    private string _uiObservedPlayer = "";
    private string _uiObservedCfg = "";
    /// <summary>
    /// Both are created together by EnsureUi and stay null until the first UI request, Update or
    /// Start.
    /// </summary>
    private NativeConfigTransport _uiTransport;
    private ModuleConfigurationService _uiService;

    internal const string Author = "branomex";
    internal const string ModGuid = "branomex.TeleportCarts";
    internal const string ModName = "TeleportCarts";
    internal const string ModVersion = "0.2.3";
    private const string ConfigFileName = "branomex.TeleportCarts.cfg";

    /// <summary>
    /// Sync channel keyed by the plugin GUID; the minimum required version equals the current
    /// version.
    /// </summary>
    private static readonly ConfigSync Sync = new(ModGuid)
    {
        DisplayName = ModName,
        CurrentVersion = ModVersion,
        MinimumRequiredVersion = ModVersion
    };

    /// <summary>
    /// Carries the host's server policy as YAML text to clients. The host assigns it after each
    /// accepted load or server-scope commit. It starts empty, and ReadSnapshot ignores an empty
    /// value.
    /// </summary>
    private static readonly CustomSyncedValue<string> Snapshot = new(Sync, "YamlPolicy", "");

    /// <summary>
    /// Policy is derived from the two properties above and must be rebuilt through
    /// RebuildEffectivePolicy after either one changes. Static initializers run in textual order,
    /// so Policy is built from the default values.
    /// </summary>
    internal static CartServerPolicy ServerPolicy { get; private set; } = new();
    internal static PlayerCartPreferences PlayerPreferences { get; private set; } = PlayerCartPreferences.CreateDefault();
    internal static EffectiveCartPolicy Policy { get; private set; } = EffectiveCartPolicy.Create(ServerPolicy, PlayerPreferences);

    public static readonly ManualLogSource TeleportCartsLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
    /// <summary>
    /// Declared after TeleportCartsLogger, so it is non-null from the start; Awake assigns it
    /// again.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = TeleportCartsLogger;

    /// <summary>
    /// Bound in BindConfiguration. The properties below read these with null fallbacks, so they can
    /// be used before binding.
    /// </summary>
    private static ConfigEntry<Toggle> _forceServerConfig;
    private static ConfigEntry<bool> _enableMod;
    private static ConfigEntry<bool> _enableDiagnostics;
    private static ConfigEntry<KeyboardShortcut> _teleportCartHotkey;

    internal static bool IsEnabled => _enableMod?.Value ?? false;
    internal static bool DiagnosticsEnabled => _enableDiagnostics?.Value ?? false;
    /// <summary>
    /// Falls back to Left Shift + C, the same default the entry is bound with.
    /// </summary>
    internal static KeyboardShortcut TeleportCartHotkey => _teleportCartHotkey?.Value ?? new KeyboardShortcut(KeyCode.LeftShift, KeyCode.C);
    /// <summary>
    /// An unbound entry counts as configured; only a bound shortcut whose main key is None counts
    /// as disabled.
    /// </summary>
    internal static bool IsHotkeyConfigured => _teleportCartHotkey == null || _teleportCartHotkey.Value.MainKey != KeyCode.None;
    /// <summary>
    /// Set in Start from the loaded plugin list, so it stays false when IsBlocked makes Start
    /// return early.
    /// </summary>
    internal static bool BasementsInstalled { get; private set; }
    /// <summary>
    /// When true, Start and OnDestroy skip most of their work.
    /// </summary>
    internal static bool IsBlocked { get; private set; }

    /// <summary>
    /// Created in Awake and disposed in OnDestroy; the server YAML watcher exists only on the host.
    /// </summary>
    private FileSystemWatcher _serverYamlWatcher;
    private FileSystemWatcher _playerYamlWatcher;
    private FileSystemWatcher _configWatcher;
    /// <summary>
    /// Both paths are in the BepInEx config folder and are set in Awake before any reload or
    /// watcher uses them.
    /// </summary>
    private string _serverYamlPath;
    private string _playerYamlPath;
    private GameObject _yamlEditorHost;
    /// <summary>
    /// Entry point for a configuration UI: makes sure the service exists, then hands the raw
    /// request string to the transport and returns its reply.
    /// </summary>
    public string HandleUiConfigRequestV1(string request)
    {
        EnsureUi();
        return _uiTransport.Exchange(request);
    }

    /// <summary>
    /// Idempotent. The first call records the current YAML and .cfg text without reloading, so
    /// later ReadUiCandidate calls react only to edits made after this point. Read errors are
    /// ignored so the service is still created.
    /// </summary>
    private void EnsureUi()
    {
        if (_uiService != null) return;
        try { ObserveUiFiles(false, "Server"); ObserveUiFiles(false, "Player"); } catch { }
        _uiService = new ModuleConfigurationService(ModGuid, ReadUi, UiDefaults, ValidateUi, CommitUi, ReadUiCandidate);
        // Each request and each new session runs under UiGate, and each request is stamped with
        // the current UTC time.
        _uiTransport = new NativeConfigTransport(ModGuid,
            (r, caller, admin) => { lock (UiGate) return _uiService.Handle(r, caller, admin, DateTime.UtcNow); },
            () => { lock (UiGate) _uiService.NewSession(); });
    }

    /// <summary>
    /// Called every frame, so the transport gets its per-frame tick on Unity's main thread.
    /// </summary>
    private void Update()
    {
        EnsureUi();
        _uiTransport.Tick();
    }

    /// <summary>
    /// Maps "Section/Key" to the .cfg entries that a scope owns, for example "General/Enable Mod".
    /// "Server" gets the force toggle and master switch; any other scope gets the diagnostics flag
    /// and hotkey. Null entries are skipped, so before binding the map is empty.
    /// </summary>
    private Dictionary<string, ConfigEntryBase> UiEntries(string scope)
    {
        Dictionary<string, ConfigEntryBase> entries = new();
        static void add(ConfigEntryBase entry, ref Dictionary<string, ConfigEntryBase> target)
        { if (entry != null) target[entry.Definition.Section + "/" + entry.Definition.Key] = entry; }
        if (scope == "Server") { add(_forceServerConfig, ref entries); add(_enableMod, ref entries); }
        else { add(_enableDiagnostics, ref entries); add(_teleportCartHotkey, ref entries); }
        return entries;
    }
    /// <summary>
    /// Every scope other than "Server" is treated as the player scope here and in the UI helpers
    /// below.
    /// </summary>
    private object UiPolicy(string scope) => scope == "Server" ? ServerPolicy : PlayerPreferences;
    private object UiDefaultPolicy(string scope) => scope == "Server" ? new CartServerPolicy() : PlayerCartPreferences.CreateDefault();
    /// <summary>
    /// Builds the reset candidate from a fresh default policy and each entry's default value
    /// converted to TOML text; a bool default of true becomes "true".
    /// </summary>
    private ModuleConfigurationCandidate UiDefaults(string scope) => new()
    {
        Yaml = ModuleConfigProtocolV1.SerializePayload(UiDefaultPolicy(scope)),
        Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => TomlTypeConverter.ConvertToString(x.Value.DefaultValue, x.Value.SettingType))
    };
    /// <summary>
    /// Reads the scope's YAML and the .cfg, treating a missing file as empty, and stores the new
    /// text. When reload is set, it reloads only the files whose text differs from the last
    /// observation. Example: if the player YAML was edited since the last call, only
    /// ReloadPlayerYaml runs.
    /// </summary>
    private void ObserveUiFiles(bool reload, string scope)
    {
        string yamlPath = scope == "Server" ? _serverYamlPath : _playerYamlPath;
        string yaml = File.Exists(yamlPath) ? File.ReadAllText(yamlPath) : string.Empty;
        string cfg = File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty;
        string before = scope == "Server" ? _uiObservedServer : _uiObservedPlayer;
        if (scope == "Server") _uiObservedServer = yaml; else _uiObservedPlayer = yaml;
        if (reload && yaml != before) { if (scope == "Server") ReloadServerYaml(); else ReloadPlayerYaml(); }
        // The built event args only satisfy the handler's signature; the core reload ignores them.
        if (reload && cfg != _uiObservedCfg) ReloadBepInExConfig(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath)));
        // Updated even when reload is false, so EnsureUi and the post-commit call set a new
        // baseline without reloading.
        _uiObservedCfg = cfg;
    }
    /// <summary>
    /// Refreshes from disk first, then serializes the in-memory state. If a changed file failed
    /// validation, the previous valid policy is what gets returned.
    /// </summary>
    private ModuleConfigurationCandidate ReadUiCandidate(string scope)
    {
        ObserveUiFiles(true, scope);
        return new() { Yaml = ModuleConfigProtocolV1.SerializePayload(UiPolicy(scope)), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) };
    }
    /// <summary>
    /// Builds the UI view: the current candidate, descriptors generated from the policy plus one
    /// per .cfg entry, a prefab list, compatibility and basement warnings, and numeric bounds.
    /// </summary>
    private ModuleConfigurationView ReadUi(string scope)
    {
        object policy = UiPolicy(scope);
        ModuleConfigurationView view = new()
        {
            Version = ModVersion,
            Candidate = new() { Yaml = ModuleConfigProtocolV1.SerializePayload(policy), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) },
            Descriptors = ConfigurationFields.Describe(policy, UiDefaultPolicy(scope), scope)
        };
        foreach (KeyValuePair<string, ConfigEntryBase> pair in UiEntries(scope))
        {
            ConfigEntryBase entry = pair.Value;
            ConfigurationDescriptor descriptor = new()
            {
                StableId = "cfg:" + pair.Key,
                Scope = scope,
                Group = entry.Definition.Section,
                Label = entry.Definition.Key,
                Help = entry.Description.Description,
                ValueYaml = entry.GetSerializedValue(),
                DefaultYaml = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType),
                Kind = entry.SettingType == typeof(bool) ? "Toggle" : entry.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut" : entry.SettingType.IsEnum ? "Enum" : "Text"
            };
            if (entry.SettingType.IsEnum) descriptor.AllowedValues = Enum.GetNames(entry.SettingType).ToList();
            // A string whitelist changes the kind to Enum and replaces any enum names set just
            // above with the whitelist.
            if (entry.Description.AcceptableValues is AcceptableValueList<string> choices) { descriptor.Kind = "Enum"; descriptor.AllowedValues = choices.AcceptableValues.ToList(); }
            view.Descriptors.Add(descriptor);
        }
        // Filled only once the game scene exists: distinct, sorted names of prefabs that carry a
        // Character component, capped at 2048.
        if (ZNetScene.instance != null) view.Prefabs = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Character>() != null).Select(p => p.name).Distinct().OrderBy(x => x).Take(2048).ToList();
        // Same GUID list that FindIncompatibleMods logs at startup.
        foreach (string guid in new[] { "com.kpro.TeleportEverything", "zenox.teleporteverything" })
            if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)) view.CompatibilityWarnings.Add(new() { ModName = info.Metadata.Name, DetectedVersion = info.Metadata.Version.ToString(), Reason = "Overlapping transport rules.", SuggestedAction = "Remove it or disable overlapping features, then restart." });
        if (!BasementsInstalled) view.Warnings.Add("Basements is not installed. Basement preferences are retained for future use.");
        // Number descriptors get 0 to 100, except Placement.ForwardOffset, which gets 0 to 20. A
        // sentence stating the maximum is appended to their help text.
        foreach (ConfigurationDescriptor descriptor in view.Descriptors.Where(r => r.Kind == "Number")) { descriptor.Minimum = 0; descriptor.Maximum = descriptor.StableId == "Placement.ForwardOffset" ? 20 : 100; string suffix = "Enter a number greater than zero; maximum " + descriptor.Maximum + "."; descriptor.Help = string.IsNullOrWhiteSpace(descriptor.Help) ? suffix : descriptor.Help + " " + suffix; }
        // Player descriptors are then adjusted against the master switch and the current server
        // policy.
        if (scope == "Player") PlayerDescriptorAvailability.Apply(view, IsEnabled, ServerPolicy);
        return view;
    }
    /// <summary>
    /// Deserializes the YAML, validates it, and rejects non-finite numbers for the scope's type.
    /// Any failure throws: ValidateUi turns the exception into a message, and CommitUi stops before
    /// touching any state.
    /// </summary>
    private object ParseUi(string scope, string yaml)
    {
        if (scope == "Server") { CartServerPolicy p = ModuleConfigProtocolV1.DeserializePayload<CartServerPolicy>(yaml); CartServerPolicyValidator.Validate(p); if (ConfigurationFields.HasNonFinite(p)) throw new ArgumentException("Numbers must be finite."); return p; }
        PlayerCartPreferences preferences = ModuleConfigProtocolV1.DeserializePayload<PlayerCartPreferences>(yaml); PlayerCartPreferencesValidator.Validate(preferences); if (ConfigurationFields.HasNonFinite(preferences)) throw new ArgumentException("Numbers must be finite."); return preferences;
    }
    /// <summary>
    /// Returns null when the candidate is acceptable, otherwise a message for the user.
    /// </summary>
    private string ValidateUi(string scope, ModuleConfigurationCandidate candidate)
    {
        if (_uiFaulted) return "Saving is blocked after a rollback failure. Restart after checking the module log and configuration files.";
        try
        {
            ParseUi(scope, candidate.Yaml);
            Dictionary<string, ConfigEntryBase> entries = UiEntries(scope);
            // The cfg part must have exactly this scope's keys: the same count and no unknown key.
            // Because dictionary keys are distinct, every entry is then present. For Server, a map
            // holding only "General/Enable Mod" fails the count check.
            if (candidate.Cfg == null || candidate.Cfg.Count != entries.Count || candidate.Cfg.Keys.Any(k => !entries.ContainsKey(k))) return "The complete configuration must include only this scope's supported settings.";
            foreach (KeyValuePair<string, string> p in candidate.Cfg)
            {
                ConfigEntryBase entry = entries[p.Key];
                // A conversion failure falls through to the last catch and produces the generic
                // malformed-values message.
                object value = TomlTypeConverter.ConvertToValue(p.Value, entry.SettingType);
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value)) return "Invalid value for " + entry.Definition.Key + ".";
                // Catches numeric enum text that converts to a value with no named member.
                if (entry.SettingType.IsEnum && !Enum.IsDefined(entry.SettingType, value)) return "Unsupported option.";
            }
            return null;
        }
        catch (ArgumentException exception) { return exception.Message; }
        catch (InvalidDataException exception) { return exception.Message; }
        catch { return "The draft contains malformed or unsupported configuration values."; }
    }
    /// <summary>
    /// Applies a validated candidate through AtomicModuleCommit, with callbacks to apply, save,
    /// publish, roll back and report a rollback failure.
    /// </summary>
    private void CommitUi(string scope, ModuleConfigurationCandidate candidate)
    {
        // Parsing comes first, so bad YAML throws before anything changes. The old policies, the
        // old snapshot and the old cfg text are captured for rollback.
        object parsed = ParseUi(scope, candidate.Yaml); CartServerPolicy oldServer = ServerPolicy; PlayerCartPreferences oldPlayer = PlayerPreferences; string oldSnapshot = Snapshot.Value; Dictionary<string, ConfigEntryBase> entries = UiEntries(scope); Dictionary<string, string> oldCfg = entries.ToDictionary(x => x.Key, x => x.Value.GetSerializedValue());
        // Auto-save is turned off so setting entries does not write the file during the apply
        // step; Config.Save runs as its own step. The finally block restores both settings even
        // when Execute throws.
        bool saveOnSet = Config.SaveOnConfigSet; _uiCommitting = true; Config.SaveOnConfigSet = false;
        // The apply step sets the cfg entries, swaps in the parsed policy and rebuilds Policy. The
        // snapshot is published only for the server scope. Rollback restores each cfg value, then
        // the old policies, then the old snapshot. Afterwards the files are observed without
        // reloading, so the commit's own writes become the baseline.
        try { string yamlPath = scope == "Server" ? _serverYamlPath : _playerYamlPath; string serializedYaml = ModuleConfigProtocolV1.SerializePayload(parsed); string cfgPath = Config.ConfigFilePath; AtomicModuleCommit.Execute(yamlPath, serializedYaml, cfgPath, () => { foreach (KeyValuePair<string, string> pair in candidate.Cfg) entries[pair.Key].SetSerializedValue(pair.Value); if (scope == "Server") ServerPolicy = (CartServerPolicy)parsed; else PlayerPreferences = (PlayerCartPreferences)parsed; RebuildEffectivePolicy(); }, () => Config.Save(), () => { if (scope == "Server") Snapshot.AssignLocalValue(ModuleConfigProtocolV1.SerializePayload(ServerPolicy)); }, () => { AtomicModuleCommit.RestoreAll(oldCfg.Select<KeyValuePair<string,string>, Action>(pair => () => entries[pair.Key].SetSerializedValue(pair.Value)).Concat(new Action[] { () => { ServerPolicy = oldServer; PlayerPreferences = oldPlayer; RebuildEffectivePolicy(); }, () => { if (scope == "Server") Snapshot.AssignLocalValue(oldSnapshot); } })); }, error => { _uiFaulted = true; Log.LogError("UI configuration rollback failed: " + error.Message); }, scope == "Server" ? _uiObservedServer : _uiObservedPlayer, _uiObservedCfg); try { ObserveUiFiles(false, scope); } catch { } Log.LogInfo("UI configuration saved: scope=" + scope + "."); }
        finally { Config.SaveOnConfigSet = saveOnSet; _uiCommitting = false; }
    }

    /// <summary>
    /// Config is bound before the YAML loads so diagnostic logging during those loads reads the
    /// bound flag. A failure to register the editor is logged and tolerated, and the Harmony
    /// patches are applied last.
    /// </summary>
    private void Awake()
    {
        Log = TeleportCartsLogger;
        FindIncompatibleMods();
        BindConfiguration();
        _serverYamlPath = Path.Combine(Paths.ConfigPath, "branomex.TeleportCarts.server.yml");
        _playerYamlPath = Path.Combine(Paths.ConfigPath, "branomex.TeleportCarts.yml");
        // Attached before the host's first load, which assigns the snapshot.
        Snapshot.ValueChanged += ReadSnapshot;
        // Only the side that owns the sync source reads the server YAML and watches it; clients
        // get the policy through ReadSnapshot.
        if (Sync.IsSourceOfTruth)
        {
            ReloadServerYaml();
            SetupServerYamlWatcher();
        }
        ReloadPlayerYaml();
        SetupPlayerYamlWatcher();
        SetupConfigWatcher();
        try
        {
            RegisterYamlEditor();
        }
        catch (Exception exception)
        {
            base.Logger.LogWarning("YAML editor unavailable; cart transport will continue. " + exception);
        }
        LocalizationManager.Localizer.Load();
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Creates the UI service even when blocked, then records whether the basement plugin is
    /// loaded.
    /// </summary>
    private void Start()
    {
        EnsureUi();
        if (IsBlocked) return;
        BasementsInstalled = Chainloader.PluginInfos.ContainsKey("com.rolopogo.Basement");
        base.Logger.LogInfo($"{ModName} loaded. enabled={IsEnabled}, yamlSource={Sync.IsSourceOfTruth}.");
    }

    /// <summary>
    /// The transport is disposed even when blocked; the rest undoes Awake's setup. Config is saved
    /// only if no rollback has failed, so after a failure the files keep their on-disk contents.
    /// </summary>
    private void OnDestroy()
    {
        _uiTransport?.Dispose();
        if (IsBlocked) return;
        _serverYamlWatcher?.Dispose();
        _playerYamlWatcher?.Dispose();
        _configWatcher?.Dispose();
        if (_yamlEditorHost != null) Destroy(_yamlEditorHost);
        Snapshot.ValueChanged -= ReadSnapshot;
        CartTransport.CancelPending();
        _harmony.UnpatchSelf();
        if (!_uiFaulted) Config.Save();
    }

    /// <summary>
    /// Auto-save is suspended so all entries are written by one Config.Save in the finally block,
    /// after the previous setting is restored.
    /// </summary>
    private void BindConfiguration()
    {
        bool saveOnSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            _forceServerConfig = BindSynced("General", "Force Server Config", Toggle.On,
                "When On (default), the server's synchronized TeleportCarts settings are enforced for connected clients.");
            // Registered as the sync channel's locking entry.
            Sync.AddLockingConfigEntry(_forceServerConfig);

            _enableMod = BindSynced("General", "Enable Mod", true,
                "Master switch for TeleportCarts cart transport.");
            _teleportCartHotkey = BindLocal("Controls", "Teleport Nearest Cart Hotkey", new KeyboardShortcut(KeyCode.LeftShift, KeyCode.C),
                "Hotkey to teleport the nearest unattached cart when hovering over a portal or dungeon entrance.");
            YamlEditorButton.Bind(Config, "Advanced Configuration", "Teleport Rules");
            // Bound directly rather than through BindLocal, so its description has no scope tag;
            // it is marked advanced for configuration managers.
            _enableDiagnostics = Config.Bind("Diagnostics", "Enable Cart Teleport Diagnostics", false,
                new ConfigDescription(
                    "Writes transition capture, landing position, and reattach details to this machine's log.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
        }
        finally
        {
            Config.SaveOnConfigSet = saveOnSet;
            Config.Save();
        }
    }

    /// <summary>
    /// Tags the description "[Server synchronized]" and registers the entry with the sync channel
    /// as synchronized.
    /// </summary>
    private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description)
    {
        ConfigEntry<T> entry = Config.Bind(group, key, defaultValue, Describe(description, "Server synchronized"));
        Sync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }

    private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description)
    {
        return Config.Bind(group, key, defaultValue, Describe(description, "Local only"));
    }

    /// <summary>
    /// Example: "Master switch." with "Local only" becomes "Master switch. [Local only]".
    /// </summary>
    private static ConfigDescription Describe(string description, string scope)
    {
        return new ConfigDescription($"{description} [{scope}]");
    }

    /// <summary>
    /// Changed, Created and Renamed all trigger a full reload. Events go through BepInEx's
    /// synchronizing object so the handlers run on the main thread.
    /// </summary>
    private void SetupServerYamlWatcher()
    {
        _serverYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_serverYamlPath))
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            SynchronizingObject = ThreadingHelper.SynchronizingObject,
            EnableRaisingEvents = true
        };
        _serverYamlWatcher.Changed += (_, _) => ReloadServerYaml();
        _serverYamlWatcher.Created += (_, _) => ReloadServerYaml();
        _serverYamlWatcher.Renamed += (_, _) => ReloadServerYaml();
    }

    private void SetupPlayerYamlWatcher()
    {
        _playerYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_playerYamlPath))
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            SynchronizingObject = ThreadingHelper.SynchronizingObject,
            EnableRaisingEvents = true
        };
        _playerYamlWatcher.Changed += (_, _) => ReloadPlayerYaml();
        _playerYamlWatcher.Created += (_, _) => ReloadPlayerYaml();
        _playerYamlWatcher.Renamed += (_, _) => ReloadPlayerYaml();
    }

    private void SetupConfigWatcher()
    {
        // Watches the file by its fixed name rather than by Config.ConfigFilePath.
        _configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            SynchronizingObject = ThreadingHelper.SynchronizingObject,
            EnableRaisingEvents = true
        };
        _configWatcher.Changed += ReloadBepInExConfig;
        _configWatcher.Created += ReloadBepInExConfig;
        _configWatcher.Renamed += ReloadBepInExConfig;
    }

    /// <summary>
    /// The server document is checked by deserializing it and running the policy validator, and an
    /// empty document is rejected. It can be edited only on the host while no rollback has failed.
    /// The player document is checked by trying a replacement against the current preferences.
    /// </summary>
    private void RegisterYamlEditor()
    {
        YamlEditorRegistry.Initialize(ModGuid, ModName);
        YamlEditorRegistry.Register(new YamlDocument("server", $"Server policy ({Path.GetFileName(_serverYamlPath)})", _serverYamlPath,
            YamlValidation.FromExceptional(text => CartServerPolicyValidator.Validate(new DeserializerBuilder()
                .Build().Deserialize<CartServerPolicy>(text) ?? throw new InvalidDataException("The document is empty."))),
            () => Sync.IsSourceOfTruth && !_uiFaulted,
            () => "only the server host can edit the server policy"));
        YamlEditorRegistry.Register(new YamlDocument("player", $"Player preferences ({Path.GetFileName(_playerYamlPath)})", _playerYamlPath,
            YamlValidation.FromTryPattern(text => PlayerCartPreferenceSnapshot.TryReplace(PlayerPreferences, text, out _, out string error) ? null : error),
            () => !_uiFaulted, null));
        // This host object survives scene loads and is destroyed in OnDestroy.
        _yamlEditorHost = new GameObject("TeleportCartsYamlEditor");
        DontDestroyOnLoad(_yamlEditorHost);
        _yamlEditorHost.AddComponent<YamlEditorBehaviour>();
    }

    /// <summary>
    /// Shared by the watcher and ObserveUiFiles; it does nothing during a UI commit or after a
    /// failed rollback.
    /// </summary>
    private void ReloadBepInExConfig(object sender, FileSystemEventArgs eventArgs)
    {
        lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadBepInExConfigCore(sender, eventArgs); }
    }

    private void ReloadBepInExConfigCore(object sender, FileSystemEventArgs eventArgs)
    {
        // A missing file is skipped, and reload errors are logged instead of thrown.
        if (!File.Exists(Config.ConfigFilePath)) return;
        try
        {
            Config.Reload();
        }
        catch (Exception exception)
        {
            base.Logger.LogError($"Could not reload branomex.TeleportCarts.cfg. Check its entries and format. {exception.Message}");
        }
    }

    private void ReloadServerYaml()
    {
        lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadServerYamlCore(); }
    }

    /// <summary>
    /// Runs on the host only. It writes the default file when none exists, then parses and
    /// validates it. Only a policy that passes replaces ServerPolicy, rebuilds Policy and is
    /// published to clients; any failure keeps the previous policy.
    /// </summary>
    private void ReloadServerYamlCore()
    {
        if (!Sync.IsSourceOfTruth) return;
        if (!File.Exists(_serverYamlPath)) File.WriteAllText(_serverYamlPath, DefaultServerYamlTemplate());
        try
        {
            string yaml = File.ReadAllText(_serverYamlPath);
            CartServerPolicy policy = new DeserializerBuilder()
                .Build()
                .Deserialize<CartServerPolicy>(yaml);
            CartServerPolicyValidator.Validate(policy);
            ServerPolicy = policy;
            RebuildEffectivePolicy();
            // The snapshot holds the re-serialized policy, so the file's comments are not sent.
            Snapshot.AssignLocalValue(_serializer.Serialize(policy));
            LogDiagnostic($"Accepted server YAML: enabled={policy.Carts.Enabled}, searchRadius={policy.Carts.SearchRadius:0.##}, forwardOffset={policy.Placement.ForwardOffset:0.##}.");
        }
        catch (Exception exception)
        {
            base.Logger.LogError($"{ModName} retained the previous valid server YAML: {exception.Message}");
        }
    }

    private void ReloadPlayerYaml()
    {
        lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadPlayerYamlCore(); }
    }

    /// <summary>
    /// Writes the default file when none exists. A read error or rejected text keeps the previous
    /// preferences, and TryReplace receives the current preferences along with the text.
    /// </summary>
    private void ReloadPlayerYamlCore()
    {
        if (!File.Exists(_playerYamlPath)) File.WriteAllText(_playerYamlPath, DefaultPlayerYamlTemplate());
        string yaml;
        try { yaml = File.ReadAllText(_playerYamlPath); }
        catch (Exception exception) { base.Logger.LogError($"{ModName} retained the previous valid local player YAML: {exception.Message}"); return; }
        if (PlayerCartPreferenceSnapshot.TryReplace(PlayerPreferences, yaml, out PlayerCartPreferences preferences, out string error))
        {
            PlayerPreferences = preferences;
            RebuildEffectivePolicy();
            LogDiagnostic($"Accepted local player YAML: enabled={preferences.Carts.Enabled}.");
        }
        else
        {
            base.Logger.LogError($"{ModName} retained the previous valid local player YAML: {error}");
        }
    }

    /// <summary>
    /// Client side only: the host ignores its own snapshot, and the initial empty value is skipped.
    /// A rejected snapshot keeps the previous server policy.
    /// </summary>
    private static void ReadSnapshot()
    {
        if (Sync.IsSourceOfTruth || string.IsNullOrWhiteSpace(Snapshot.Value)) return;
        try
        {
            CartServerPolicy policy = new DeserializerBuilder()
                .Build()
                .Deserialize<CartServerPolicy>(Snapshot.Value);
            CartServerPolicyValidator.Validate(policy);
            ServerPolicy = policy;
            RebuildEffectivePolicy();
            LogDiagnostic($"Accepted server YAML snapshot: enabled={policy.Carts.Enabled}, searchRadius={policy.Carts.SearchRadius:0.##}.");
        }
        catch (Exception exception)
        {
            Log.LogError($"Rejected {ModName} server snapshot: {exception.Message}");
        }
    }

    /// <summary>
    /// Each path in this class that changes ServerPolicy or PlayerPreferences calls this
    /// afterwards.
    /// </summary>
    private static void RebuildEffectivePolicy()
    {
        Policy = EffectiveCartPolicy.Create(ServerPolicy, PlayerPreferences);
    }

    /// <summary>
    /// Only logs a warning for each detected GUID; loading continues.
    /// </summary>
    private void FindIncompatibleMods()
    {
        foreach (string guid in new[] { "com.kpro.TeleportEverything", "zenox.teleporteverything" })
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo pluginInfo)) continue;
            base.Logger.LogWarning($"Incompatible mod detected: {pluginInfo.Metadata.Name} ({pluginInfo.Metadata.Version}), GUID: {guid}.\n" +
                                   "This mod can conflict with TeleportCarts.\n" +
                                   "To avoid issues, please either:\n" +
                                   "- Uninstall the detected mod, or\n" +
                                   "- Disable the conflicting features in one of the mods.");
        }
    }

    /// <summary>
    /// Silent unless the diagnostics entry is bound and on.
    /// </summary>
    internal static void LogDiagnostic(string message)
    {
        if (DiagnosticsEnabled) Log.LogInfo($"{ModName}: {message}");
    }

    /// <summary>
    /// Written only when the file is missing, so an existing file is never overwritten.
    /// </summary>
    private static string DefaultServerYamlTemplate()
    {
        return "# Server policy. This file is synchronized to clients.\n" +
               "# The server owns transport availability and placement numbers. A player file can only narrow them.\n" +
               "# Native ore teleport rules always apply to cart cargo; they are never overridden.\n" +
               "SchemaVersion: 1\n\n" +
               "Carts:\n" +
               "  # Disable cart transport for every player.\n" +
               "  Enabled: true\n" +
               "  # Attached-cart detection radius around the teleporting player.\n" +
               "  SearchRadius: 10\n\n" +
               "  Teleport:\n" +
               "    Portals:\n" +
               "      # Disable cart transport through normal and stone portals.\n" +
               "      Enabled: true\n" +
               "    Dungeons:\n" +
               "      # Covers both dungeon entrances and exits.\n" +
               "      Enabled: true\n" +
               "    Basements:\n" +
               "      # Requires the Basements mod on the server.\n" +
               "      Enabled: true\n\n" +
               "Placement:\n" +
               "  # Drop the cart this far ahead of the player's arrival point.\n" +
               "  ForwardOffset: 0.8\n" +
               "  # Reattach only when the cart is within this distance of the arrived player.\n" +
               "  ReattachRadius: 15\n";
    }

    private static string DefaultPlayerYamlTemplate()
    {
        return "# Local player preference. This file is never synchronized and can only restrict the server policy.\n" +
               "# Native ore teleport rules always apply to cart cargo; they are never overridden.\n" +
               "SchemaVersion: 1\n\n" +
               "Carts:\n" +
               "  # Disable cart transport only for this player.\n" +
               "  Enabled: true\n\n" +
               "  Teleport:\n" +
               "    Portals:\n" +
               "      # Disable cart transport through portals only for this player.\n" +
               "      Enabled: true\n" +
               "    Dungeons:\n" +
               "      # Disable dungeon entrance and exit cart transport only for this player.\n" +
               "      Enabled: true\n" +
               "    Basements:\n" +
               "      # Disable Basements cart transport only for this player.\n" +
               "      Enabled: true\n";
    }

    /// <summary>
    /// Patches are applied in Awake and removed in OnDestroy through this GUID-named instance.
    /// </summary>
    private readonly Harmony _harmony = new(ModGuid);
    /// <summary>
    /// Used only to build the host's snapshot text.
    /// </summary>
    private readonly ISerializer _serializer = new SerializerBuilder()
        .Build();

    /// <summary>
    /// Value type of the force-server-config entry, which defaults to On.
    /// </summary>
    private enum Toggle
    {
        On = 1,
        Off = 0
    }
}
