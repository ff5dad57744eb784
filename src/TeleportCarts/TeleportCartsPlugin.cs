/*
 * Loads the cart transport rules and keeps them current. The server host reads its YAML policy
 * from disk and publishes it to clients through a ServerSync value, while clients take it from
 * that value. Every machine also reads its own player YAML, and the two are merged into `Policy`,
 * which is rebuilt whenever either side changes. File watchers reload YAML and the BepInEx config
 * when they change. A lazily built configuration service serves UI requests and commits edits with
 * rollback. A shared lock, plus the commit and fault flags, keeps watcher reloads out of the way
 * while a commit runs or after a rollback has failed.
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
using LocalizationManager;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;
using Branomex.Shared.Configuration;
using Branomex.Shared.ConfigurationUi;
using Branomex.Shared.YamlEditor;

namespace TeleportCarts
{
    /// <summary>
    /// The soft dependencies make BepInEx load these plugins first when they are present, without
    /// requiring them.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("elg.QuickTeleport", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blaxxun.TargetPortal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rolopogo.Basement", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("branomex.TeleportCreatures", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TeleportCartsPlugin : BaseUnityPlugin
    {
        internal const string Author = "branomex";
        /// <summary>
        /// A constant interpolated string; it names the Harmony instance, the ConfigSync channel
        /// and the YAML and cfg file names.
        /// </summary>
        internal const string ModGuid = $"{Author}.{ModName}";
        internal const string ModName = "TeleportCarts";
        internal const string ModVersion = "0.3.0";
        /// <summary>
        /// Must equal the file name that `Config` writes, because the config watcher filters on it.
        /// </summary>
        private const string ConfigFileName = ModGuid + ".cfg";
        /// <summary>
        /// Serializes configuration-service calls against the guarded reload methods. Monitor locks
        /// are reentrant, so a reload started from inside a service call does not deadlock.
        /// </summary>
        private static readonly object UiGate = new();
        /// <summary>
        /// True only while `CommitUi` runs, so watcher events caused by the commit's own writes are
        /// ignored.
        /// </summary>
        private static bool _uiCommitting;
        /// <summary>
        /// Set only by a failed rollback and never cleared. Once set, it blocks UI saves, editor
        /// saves and every guarded reload until restart.
        /// </summary>
        private static bool _uiFaulted;
        private NativeConfigTransport _uiTransport;
        private ModuleConfigurationService _uiService;
        /// <summary>
        /// The last file texts seen by `ObserveUiFiles`. A later read that differs from these
        /// counts as an edit made outside the UI.
        /// </summary>
        private string _uiObservedServer = "";
        private string _uiObservedPlayer = "";
        private string _uiObservedCfg = "";

        private static ConfigEntry<Toggle> _forceServerConfig;
        private static ConfigEntry<bool> _enableMod;
        private static ConfigEntry<bool> _enableDiagnostics;
        private static ConfigEntry<KeyboardShortcut> _teleportCartHotkey;

        /// <summary>
        /// Builds the service on first use, then hands the raw request string to the transport and
        /// returns its reply.
        /// </summary>
        public string HandleUiConfigRequestV1(string request)
        {
            EnsureUi();
            return _uiTransport.Exchange(request);
        }
        private void EnsureUi()
        {
            // The null check makes repeated calls cheap, so `Update` can call this every frame.
            if (_uiService is not null) return;
            // Seeds the observed texts without reloading. Errors are swallowed so that an
            // unreadable file cannot stop the UI from being built.
            try { ObserveUiFiles(false, "Server"); ObserveUiFiles(false, "Player"); } catch { }
            _uiService = new ModuleConfigurationService(ModGuid,
                ReadUi, UiDefaults, ValidateUi, CommitUi, ReadUiCandidate);
            // Every request runs under `UiGate` and gets the current UTC time. Starting a new
            // session takes the same lock.
            _uiTransport = new NativeConfigTransport(ModGuid, (r, caller, admin) => { lock (UiGate) { return _uiService.Handle(r, caller, admin, DateTime.UtcNow); } }, () => { lock (UiGate) { _uiService.NewSession(); } });
        }
        private void Update() { EnsureUi(); _uiTransport.Tick(); }
        /// <summary>
        /// Maps "Section/Key" (for example "General/Enable Mod") to the entry for a scope. The
        /// synced entries belong to "Server", and any other scope string gets the local ones. Null
        /// entries, which exist before binding, are skipped.
        /// </summary>
        private Dictionary<string, ConfigEntryBase> UiEntries(string scope)
        {
            var entries = new Dictionary<string, ConfigEntryBase>();
            void add(ConfigEntryBase entry) { if (entry is not null) entries[entry.Definition.Section + "/" + entry.Definition.Key] = entry; }
            if (scope == "Server") { add(_forceServerConfig); add(_enableMod); }
            else { add(_enableDiagnostics); add(_teleportCartHotkey); }
            return entries;
        }
        private object UiPolicy(string scope) => scope == "Server" ? ServerPolicy : PlayerPreferences;
        private object UiDefaultPolicy(string scope) => scope == "Server" ? (object)new CartServerPolicy() : PlayerCartPreferences.CreateDefault();
        /// <summary>
        /// The default candidate pairs the YAML of a fresh default model with each entry's default
        /// value converted to its TOML string.
        /// </summary>
        private ModuleConfigurationCandidate UiDefaults(string scope) => new() { Yaml = ModuleConfigProtocolV1.SerializePayload(UiDefaultPolicy(scope)), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => TomlTypeConverter.ConvertToString(x.Value.DefaultValue, x.Value.SettingType)) };
        /// <summary>
        /// Reads both the scope's YAML and the cfg file; a missing file reads as empty. When
        /// `reload` is true and a text differs from the last one observed, it reloads through the
        /// guarded methods. The cfg reload is triggered by a synthetic watcher event. The observed
        /// cfg text is updated whether or not a reload ran.
        /// </summary>
        private void ObserveUiFiles(bool reload, string scope)
        {
            var yamlPath = scope == "Server" ? _serverYamlPath : _playerYamlPath;
            string yaml = File.Exists(yamlPath) ? File.ReadAllText(yamlPath) : string.Empty;
            string cfg = File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty;
            string oldYaml = scope == "Server" ? _uiObservedServer : _uiObservedPlayer;
            if (scope == "Server") _uiObservedServer = yaml; else _uiObservedPlayer = yaml;
            if (reload && yaml != oldYaml) { if (scope == "Server") ReloadServerYaml(); else ReloadPlayerYaml(); }
            if (reload && cfg != _uiObservedCfg) ReloadBepInExConfig(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath)));
            _uiObservedCfg = cfg;
        }
        private ModuleConfigurationCandidate ReadUiCandidate(string scope)
        {
            // Picks up edits made outside the UI before building the candidate, so the draft
            // starts from what is on disk.
            ObserveUiFiles(true, scope);
            return new ModuleConfigurationCandidate { Yaml = ModuleConfigProtocolV1.SerializePayload(UiPolicy(scope)), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) };
        }
        private ModuleConfigurationView ReadUi(string scope)
        {
            var model = UiPolicy(scope);
            // Field descriptors come from the in-memory model compared against a default model.
            // One descriptor per cfg entry is appended below.
            var view = new ModuleConfigurationView { Version = ModVersion, Candidate = new ModuleConfigurationCandidate { Yaml = ModuleConfigProtocolV1.SerializePayload(model), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) }, Descriptors = ConfigurationFields.Describe(model, UiDefaultPolicy(scope), scope) };
            // The stable id is "cfg:" plus the entry key. The kind follows the setting type: bool
            // is Toggle, KeyboardShortcut stays KeyboardShortcut, enums become Enum with their
            // member names, and anything else is Text. A string list of acceptable values turns
            // the entry into Enum with those values.
            foreach (var item in UiEntries(scope)) { var entry = item.Value; var d = new ConfigurationDescriptor { StableId = "cfg:" + item.Key, Scope = scope, Group = entry.Definition.Section, Label = entry.Definition.Key, Help = entry.Description.Description, ValueYaml = entry.GetSerializedValue(), DefaultYaml = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType), Kind = entry.SettingType == typeof(bool) ? "Toggle" : entry.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut" : entry.SettingType.IsEnum ? "Enum" : "Text" }; if (entry.SettingType.IsEnum) d.AllowedValues = Enum.GetNames(entry.SettingType).ToList(); if (entry.Description.AcceptableValues is AcceptableValueList<string> acceptable) { d.Kind = "Enum"; d.AllowedValues = acceptable.AcceptableValues.ToList(); } view.Descriptors.Add(d); }
            // Only available inside a loaded world. It lists the distinct names of prefabs that
            // carry a Character component, sorted, capped at 2048.
            if (ZNetScene.instance != null) view.Prefabs = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Character>() != null).Select(p => p.name).Distinct().OrderBy(x => x).Take(2048).ToList();
            // Uses the same GUIDs as `FindIncompatibleMods`, so the UI shows the same conflicts
            // the log warns about.
            foreach (var id in new[] { "com.kpro.TeleportEverything", "zenox.teleporteverything" }) if (Chainloader.PluginInfos.TryGetValue(id, out var plugin)) view.CompatibilityWarnings.Add(new CompatibilityWarning { ModName = plugin.Metadata.Name, DetectedVersion = plugin.Metadata.Version.ToString(), Reason = "Overlapping transport rules.", SuggestedAction = "Remove it or disable overlapping features, then restart." });
            // `BasementsInstalled` is only set in `Start`, so it reads false before then.
            if (!BasementsInstalled) view.Warnings.Add("Basements is not installed. Basement preferences are retained for future use.");
            // Each Number field is bounded from 0 to 100, except the one with id
            // "Placement.ForwardOffset", which gets 20 as its maximum; the bounds are also
            // appended to its help text. For example, that field's help ends with "Enter a number
            // greater than zero; maximum 20."
            foreach (var d in view.Descriptors.Where(r => r.Kind == "Number")) { d.Minimum = 0; d.Maximum = d.StableId == "Placement.ForwardOffset" ? 20 : 100; var suffix = "Enter a number greater than zero; maximum " + d.Maximum + "."; d.Help = string.IsNullOrWhiteSpace(d.Help) ? suffix : d.Help + " " + suffix; }
            // Player descriptors are adjusted against the master switch and the current server
            // policy.
            if (scope == "Player") PlayerDescriptorAvailability.Apply(view, IsEnabled, ServerPolicy);
            return view;
        }
        /// <summary>
        /// Returns the parsed model for the scope and throws when validation fails or any number is
        /// NaN or infinite. `ValidateUi` and `CommitUi` both rely on it.
        /// </summary>
        private object ParseUi(string scope, string yaml)
        {
            if (scope == "Server") { var p = ModuleConfigProtocolV1.DeserializePayload<CartServerPolicy>(yaml); CartServerPolicyValidator.Validate(p); if (ConfigurationFields.HasNonFinite(p)) throw new ArgumentException("Numbers must be finite."); return p; }
            var preferences = ModuleConfigProtocolV1.DeserializePayload<PlayerCartPreferences>(yaml); PlayerCartPreferencesValidator.Validate(preferences); if (ConfigurationFields.HasNonFinite(preferences)) throw new ArgumentException("Numbers must be finite."); return preferences;
        }
        /// <summary>
        /// Returns null when the candidate is acceptable, otherwise a message for the user.
        /// Exceptions from parsing or conversion are turned into messages instead of escaping.
        /// </summary>
        private string ValidateUi(string scope, ModuleConfigurationCandidate candidate)
        {
            try
            {
                if (_uiFaulted) return "Saving is blocked after a rollback failure. Restart after checking the module log and configuration files.";
                ParseUi(scope, candidate.Yaml); var entries = UiEntries(scope);
                // Dictionary keys are unique, so an equal count with no unknown keys means exactly
                // this scope's keys. A Player draft carrying only the hotkey has 1 key against 2
                // and is rejected.
                if (candidate.Cfg == null || candidate.Cfg.Count != entries.Count || candidate.Cfg.Keys.Any(k => !entries.ContainsKey(k))) return "The complete configuration must include only this scope's supported settings.";
                // Each value is converted to its setting type, then checked against the entry's
                // acceptable values and, for enums, against the declared members.
                foreach (var item in candidate.Cfg) { var entry = entries[item.Key]; var value = TomlTypeConverter.ConvertToValue(item.Value, entry.SettingType); if (entry.Description.AcceptableValues is not null && !entry.Description.AcceptableValues.IsValid(value)) return "Invalid value for " + entry.Definition.Key + "."; if (entry.SettingType.IsEnum && !Enum.IsDefined(entry.SettingType, value)) return "Unsupported option."; }
                return null;
            }
            catch (ArgumentException ex) { return ex.Message; }
            catch (InvalidDataException ex) { return ex.Message; }
            catch { return "The draft contains malformed or unsupported configuration values."; }
        }
        /// <summary>
        /// A missing or unreadable file yields null, so the merge below falls back to the template.
        /// </summary>
        private static string ReadIfExists(string path) { try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }
        /// <summary>
        /// Parses again so an invalid draft throws before any state changes. It keeps the old
        /// policies, snapshot and cfg strings for rollback.
        /// </summary>
        private void CommitUi(string scope, ModuleConfigurationCandidate candidate)
        {
            var path = scope == "Server" ? _serverYamlPath : _playerYamlPath; var parsed = ParseUi(scope, candidate.Yaml);
            var oldServer = ServerPolicy; var oldPlayer = PlayerPreferences; var oldSnapshot = Snapshot.Value;
            var entries = UiEntries(scope);
            var oldCfg = entries.ToDictionary(x => x.Key, x => x.Value.GetSerializedValue());
            bool oldAutoSave = Config.SaveOnConfigSet;
            // Turning off auto-save stops each `SetSerializedValue` from writing the cfg file;
            // `write` saves it once. The flag makes watcher reloads ignore the commit's own
            // writes.
            _uiCommitting = true; Config.SaveOnConfigSet = false;
            try
            {
                // New values are merged with the comments from the existing file, or from the
                // default template when there is none.
                var mergedYaml = YamlCommentPreserver.Merge(ModuleConfigProtocolV1.SerializePayload(parsed), new[] { ReadIfExists(path), scope == "Server" ? DefaultServerYamlTemplate() : DefaultPlayerYamlTemplate() });
                var cfgPath = Config.ConfigFilePath;
                // Sets the cfg entries, swaps in the parsed model for its scope, and rebuilds the
                // merged policy.
                Action applyMemory = () => { foreach (var pair in candidate.Cfg) entries[pair.Key].SetSerializedValue(pair.Value); if (scope == "Server") ServerPolicy = (CartServerPolicy)parsed; else PlayerPreferences = (PlayerCartPreferences)parsed; RebuildEffectivePolicy(); };
                // Only a Server commit republishes the policy to clients.
                Action write = () => Config.Save(); Action publish = () => { if (scope == "Server") Snapshot.AssignLocalValue(ModuleConfigProtocolV1.SerializePayload(ServerPolicy)); };
                // Restore steps run in order: each old cfg value, then both old policies with a
                // rebuild, then the old snapshot for Server.
                Action restore = () => AtomicModuleCommit.RestoreAll(oldCfg.Select(pair => (Action)(() => entries[pair.Key].SetSerializedValue(pair.Value))).Concat(new Action[] { () => { ServerPolicy = oldServer; PlayerPreferences = oldPlayer; RebuildEffectivePolicy(); }, () => { if (scope == "Server") Snapshot.AssignLocalValue(oldSnapshot); } }).ToArray());
                // Once rollback itself has failed, the sticky fault flag blocks all further saves
                // and reloads.
                Action<Exception> markFaulted = (error) => { _uiFaulted = true; Log.LogError("UI configuration rollback failed: " + error.Message); };
                AtomicModuleCommit.Execute(path, mergedYaml, cfgPath, applyMemory, write, publish, restore, markFaulted, scope == "Server" ? _uiObservedServer : _uiObservedPlayer, _uiObservedCfg);
                // Re-observes the files just written, so the next candidate read does not treat
                // them as outside edits.
                try { ObserveUiFiles(false, scope); } catch { }
                Log.LogInfo("UI configuration saved: scope=" + scope + ".");
            }
            finally { Config.SaveOnConfigSet = oldAutoSave; _uiCommitting = false; }
        }
        /// <summary>
        /// False until the entry is bound.
        /// </summary>
        internal static bool IsEnabled => _enableMod?.Value ?? false;
        internal static bool DiagnosticsEnabled => _enableDiagnostics?.Value ?? false;
        /// <summary>
        /// Falls back to Shift+C before binding. Any swapped legacy form is corrected each time it
        /// is read.
        /// </summary>
        internal static KeyboardShortcut TeleportCartHotkey => NormalizeLegacyHotkey(_teleportCartHotkey?.Value ?? new KeyboardShortcut(KeyCode.C, KeyCode.LeftShift));
        /// <summary>
        /// True before binding. False only when the main key is set to None.
        /// </summary>
        internal static bool IsHotkeyConfigured => _teleportCartHotkey is null || _teleportCartHotkey.Value.MainKey != KeyCode.None;
        internal static bool BasementsInstalled { get; private set; }
        internal static bool IsBlocked { get; private set; }
        internal static CartServerPolicy ServerPolicy { get; private set; } = new();
        internal static PlayerCartPreferences PlayerPreferences { get; private set; } = PlayerCartPreferences.CreateDefault();
        /// <summary>
        /// Starts from the default models. `RebuildEffectivePolicy` replaces it whenever either
        /// side changes.
        /// </summary>
        internal static EffectiveCartPolicy Policy { get; private set; } = EffectiveCartPolicy.Create(ServerPolicy, PlayerPreferences);
        public static readonly ManualLogSource TeleportCartsLogger = BepInEx.Logging.Logger.CreateLogSource("TeleportCarts");
        internal static ManualLogSource Log { get; private set; } = TeleportCartsLogger;

        /// <summary>
        /// Passes the key codes as ints, with LeftShift and C as the references. When
        /// `LegacyShortcutOrder` reports a match, the result is C with LeftShift as its modifier;
        /// otherwise the shortcut is returned unchanged.
        /// </summary>
        private static KeyboardShortcut NormalizeLegacyHotkey(KeyboardShortcut shortcut)
        {
            return LegacyShortcutOrder.IsSwappedDefault((int)shortcut.MainKey, shortcut.Modifiers.Select(m => (int)m).ToArray(), (int)KeyCode.LeftShift, (int)KeyCode.C)
                ? new(KeyCode.C, KeyCode.LeftShift)
                : shortcut;
        }

        /// <summary>
        /// The minimum version equals the current one, so clients must run exactly the server's
        /// version.
        /// </summary>
        private static readonly ConfigSync Sync = new(ModGuid) { DisplayName = "TeleportCarts", CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        /// <summary>
        /// Carries the server policy as YAML. The empty default is ignored by `ReadSnapshot`.
        /// </summary>
        private static readonly CustomSyncedValue<string> Snapshot = new(Sync, "YamlPolicy", string.Empty);

        private readonly Harmony _harmony = new(ModGuid);
        private readonly ISerializer _serializer = new SerializerBuilder().Build();

        private FileSystemWatcher _serverYamlWatcher;
        private RemoteYamlChannel _serverYamlRemote;
        private FileSystemWatcher _playerYamlWatcher;
        private FileSystemWatcher _configWatcher;
        private string _serverYamlPath;
        private string _playerYamlPath;
        private GameObject _yamlEditorHost;

        /// <summary>
        /// Entries are bound before anything reads them. The snapshot handler is subscribed before
        /// the server YAML loads. Only the host reads and watches the server file; clients receive
        /// it through the snapshot. Patches are applied last, after both policies are loaded.
        /// </summary>
        private void Awake()
        {
            Log = TeleportCartsLogger;
            FindIncompatibleMods();
            BindConfiguration();

            _serverYamlPath = Path.Combine(Paths.ConfigPath, ModGuid + ".server.yml");
            _playerYamlPath = Path.Combine(Paths.ConfigPath, ModGuid + ".yml");
            Snapshot.ValueChanged += ReadSnapshot;

            if (Sync.IsSourceOfTruth)
            {
                ReloadServerYaml();
                SetupServerYamlWatcher();
            }

            ReloadPlayerYaml();
            SetupPlayerYamlWatcher();
            SetupConfigWatcher();
            // A failure here is logged and does not stop the plugin from loading.
            try { RegisterYamlEditor(); }
            catch (Exception error) { Logger.LogWarning("YAML editor unavailable; cart transport will continue. " + error); }

            LocalizationManager.Localizer.Load();
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void Start()
        {
            EnsureUi();
            // `IsBlocked` returns early here, before Basements is detected.
            if (IsBlocked) return;
            BasementsInstalled = Chainloader.PluginInfos.ContainsKey("com.rolopogo.Basement");
            Logger.LogInfo($"{ModName} loaded. enabled={IsEnabled}, yamlSource={Sync.IsSourceOfTruth}.");
        }

        /// <summary>
        /// The transport is disposed first, even when blocked. Cancelling pending transports before
        /// unpatching leaves no cart mid-transfer.
        /// </summary>
        private void OnDestroy()
        {
            _uiTransport?.Dispose();
            if (IsBlocked) return;
            _serverYamlWatcher?.Dispose();
            _serverYamlRemote?.Dispose();
            _playerYamlWatcher?.Dispose();
            _configWatcher?.Dispose();
            if (_yamlEditorHost != null) Destroy(_yamlEditorHost);
            Snapshot.ValueChanged -= ReadSnapshot;
            CartTransport.CancelPending();
            _harmony.UnpatchAll(ModGuid);
            if (!_uiFaulted) Config.Save();
        }
        private void BindConfiguration()
        {
            // Auto-save is off during binding so the file is not rewritten once per bind. The
            // previous setting is restored in `finally`.
            bool oldAutoSave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                _forceServerConfig = BindSynced("General", "Force Server Config", Toggle.On, "When On (default), the server's synchronized TeleportCarts settings are enforced for connected clients.");
                // ServerSync uses this entry to decide whether the server's synced values are
                // enforced.
                Sync.AddLockingConfigEntry(_forceServerConfig);
                _enableMod = BindSynced("General", "Enable Mod", true, "Master switch for TeleportCarts cart transport.");
                _teleportCartHotkey = BindLocal("Controls", "Teleport Nearest Cart Hotkey", new KeyboardShortcut(KeyCode.C, KeyCode.LeftShift), "Hotkey to teleport the nearest unattached cart when hovering over a portal or dungeon entrance.");
                KeyboardShortcut normalizedHotkey = NormalizeLegacyHotkey(_teleportCartHotkey.Value);
                // Rewrites the stored value only when it was the swapped legacy form, so the next
                // save writes the corrected order.
                if (_teleportCartHotkey.Value.MainKey == KeyCode.LeftShift && normalizedHotkey.MainKey == KeyCode.C)
                {
                    _teleportCartHotkey.Value = normalizedHotkey;
                }
                YamlEditorButton.Bind(Config, "Advanced Configuration", "Teleport Rules");
                // Bound directly as a local advanced setting, so it is not synced and has no scope
                // suffix.
                _enableDiagnostics = Config.Bind("Diagnostics", "Enable Cart Teleport Diagnostics", false, new ConfigDescription("Writes shortcut key presses and rejection reasons, transition capture, landing position, and reattach details to this machine's log.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            }
            finally { Config.SaveOnConfigSet = oldAutoSave; ConfigFileSaveGuard.SaveIfIncomplete(Config); }
        }

        /// <summary>
        /// Appends "[Server synchronized]" to the description and registers the entry with
        /// ServerSync as synchronized.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(group, key, defaultValue, Describe(description, "Server synchronized"));
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Appends "[Local only]" and never registers the entry with ServerSync.
        /// </summary>
        private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description) => Config.Bind(group, key, defaultValue, Describe(description, "Local only"));
        private static ConfigDescription Describe(string description, string scope) => new(description + " [" + scope + "]");

        private void SetupServerYamlWatcher()
        {
            // `SynchronizingObject` routes events through BepInEx's threading helper instead of
            // the watcher's worker thread. Only this one file name is watched.
            _serverYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_serverYamlPath))
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            // Changed, created and renamed events all trigger a full reload; deletion is not
            // handled.
            _serverYamlWatcher.Changed += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Created += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Renamed += (_, _) => ReloadServerYaml();
        }

        private void SetupPlayerYamlWatcher()
        {
            // Uses the same watcher settings as the server file, but for the local player YAML.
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
            // Watches only the plugin's own cfg file.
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

        private void RegisterYamlEditor()
        {
            YamlEditorRegistry.Initialize(ModGuid, ModName);
            // The server document is editable only on the host and only while no fault is set. An
            // empty document deserializes to null and is reported as an error.
            var serverDocument = new YamlDocument("server", "Server policy (" + Path.GetFileName(_serverYamlPath) + ")", _serverYamlPath, YamlValidation.FromExceptional(text => CartServerPolicyValidator.Validate(new DeserializerBuilder().Build().Deserialize<CartServerPolicy>(text) ?? throw new InvalidDataException("The document is empty."))), () => Sync.IsSourceOfTruth && !_uiFaulted, () => "only the server host can edit the server policy");
            // Remote text is checked with the same validator and only its first failure is
            // returned. Accepted text triggers a server reload.
            _serverYamlRemote = new RemoteYamlChannel(ModGuid, "server", _serverYamlPath, text => { var failures = serverDocument.Validate(text); return failures is { Count: > 0 } ? failures[0] : null; }, ReloadServerYaml);
            serverDocument.Remote = _serverYamlRemote;
            YamlEditorRegistry.Register(serverDocument);
            // Player text is checked by trying to replace the current preferences; nothing is
            // applied at this point.
            YamlEditorRegistry.Register(new YamlDocument("player", "Player preferences (" + Path.GetFileName(_playerYamlPath) + ")", _playerYamlPath, YamlValidation.FromTryPattern(text => PlayerCartPreferenceSnapshot.TryReplace(PlayerPreferences, text, out _, out var error) ? null : error), () => !_uiFaulted, null));
            _yamlEditorHost = new GameObject("TeleportCartsYamlEditor");
            // Keeps the editor host alive across scene changes until `OnDestroy` removes it.
            DontDestroyOnLoad(_yamlEditorHost);
            _yamlEditorHost.AddComponent<YamlEditorBehaviour>();
        }

        private void ReloadBepInExConfig(object sender, FileSystemEventArgs eventArgs)
        {
            // Skipped during a commit or after a fault, the same as the YAML reloads.
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadBepInExConfigCore(sender, eventArgs); }
        }

        private void ReloadBepInExConfigCore(object sender, FileSystemEventArgs eventArgs)
        {
            if (!File.Exists(Config.ConfigFilePath)) return;
            // A bad cfg file is logged and the values already in memory are kept.
            try { Config.Reload(); } catch (Exception error) { Logger.LogError("Could not reload " + ConfigFileName + ". Check its entries and format. " + error.Message); }
        }

        private void ReloadServerYaml()
        {
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadServerYamlCore(); }
        }

        private void ReloadServerYamlCore()
        {
            // Clients never read the server file; they take the policy from the snapshot.
            if (!Sync.IsSourceOfTruth) return;
            // A missing file is recreated from the template, then read like any other.
            if (!File.Exists(_serverYamlPath)) File.WriteAllText(_serverYamlPath, DefaultServerYamlTemplate());
            try
            {
                var parsed = new DeserializerBuilder().Build().Deserialize<CartServerPolicy>(File.ReadAllText(_serverYamlPath));
                CartServerPolicyValidator.Validate(parsed);
                // Nothing changes until validation passes. Assigning the snapshot publishes the
                // new policy to clients.
                ServerPolicy = parsed; RebuildEffectivePolicy(); Snapshot.AssignLocalValue(_serializer.Serialize(parsed));
                LogDiagnostic($"Accepted server YAML: enabled={parsed.Carts.Enabled}, searchRadius={parsed.Carts.SearchRadius:0.##}, forwardOffset={parsed.Placement.ForwardOffset:0.##}.");
            }
            catch (Exception error) { Logger.LogError("TeleportCarts retained the previous valid server YAML: " + error.Message); }
        }

        private void ReloadPlayerYaml()
        {
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadPlayerYamlCore(); }
        }

        private void ReloadPlayerYamlCore()
        {
            // A missing file is recreated from the template, so a deleted file returns to the
            // defaults.
            if (!File.Exists(_playerYamlPath)) File.WriteAllText(_playerYamlPath, DefaultPlayerYamlTemplate());
            string yaml;
            // A file still locked by its editor is logged and the current preferences stay.
            try { yaml = File.ReadAllText(_playerYamlPath); }
            catch (Exception readError) { Logger.LogError("TeleportCarts retained the previous valid local player YAML: " + readError.Message); return; }
            // `TryReplace` reports failure through `error` instead of throwing; on failure the
            // current preferences stay.
            if (PlayerCartPreferenceSnapshot.TryReplace(PlayerPreferences, yaml, out var parsed, out var error))
            {
                PlayerPreferences = parsed; RebuildEffectivePolicy();
                LogDiagnostic($"Accepted local player YAML: enabled={parsed.Carts.Enabled}.");
            }
            else Logger.LogError("TeleportCarts retained the previous valid local player YAML: " + error);
        }

        private static void ReadSnapshot()
        {
            // The host ignores its own published value. An empty value, as at startup, is skipped.
            if (Sync.IsSourceOfTruth || string.IsNullOrWhiteSpace(Snapshot.Value)) return;
            try
            {
                var parsed = new DeserializerBuilder().Build().Deserialize<CartServerPolicy>(Snapshot.Value);
                CartServerPolicyValidator.Validate(parsed);
                ServerPolicy = parsed; RebuildEffectivePolicy();
                LogDiagnostic($"Accepted server YAML snapshot: enabled={parsed.Carts.Enabled}, searchRadius={parsed.Carts.SearchRadius:0.##}.");
            }
            catch (Exception error) { Log.LogError("Rejected TeleportCarts server snapshot: " + error.Message); }
        }

        /// <summary>
        /// Both inputs are static, so every change to either must call this to keep `Policy`
        /// current.
        /// </summary>
        private static void RebuildEffectivePolicy() => Policy = EffectiveCartPolicy.Create(ServerPolicy, PlayerPreferences);

        private void FindIncompatibleMods()
        {
            // Matches the list checked in `ReadUi`. It only logs a warning and never blocks
            // loading.
            string[] incompatibleGuids = {"com.kpro.TeleportEverything", "zenox.teleporteverything"};
            foreach (string guid in incompatibleGuids)
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo plugin))
                {
                    Logger.LogWarning($"Incompatible mod detected: {plugin.Metadata.Name} ({plugin.Metadata.Version}), GUID: {guid}.\n" +
                                      "This mod can conflict with TeleportCarts.\n" +
                                      "To avoid issues, please either:\n" +
                                      "- Uninstall the detected mod, or\n" +
                                      "- Disable the conflicting features in one of the mods.");
                }
            }
        }

        /// <summary>
        /// Writes only when the local diagnostics switch is on.
        /// </summary>
        internal static void LogDiagnostic(string message) { if (DiagnosticsEnabled) Log.LogInfo("TeleportCarts: " + message); }

        /// <summary>
        /// Written when the server file is missing, and used as the comment source when a commit
        /// merges new values.
        /// </summary>
        private static string DefaultServerYamlTemplate() => """
            # Server policy. This file is synchronized to clients.
            # The server owns transport availability and placement numbers. A player file can only narrow them.
            # Native ore teleport rules always apply to cart cargo; they are never overridden.
            SchemaVersion: 1

            Carts:
              # Disable cart transport for every player.
              Enabled: true
              # Attached-cart detection radius around the teleporting player.
              SearchRadius: 10

              # Carts hitched to creatures that TeleportCreatures transports. The creature must travel for its cart to travel.
              PulledByCreatures:
                # A cart pulled by the mount you ride comes along and is hitched again.
                Mounts: true
                # A cart pulled by an ally that travels with you comes along and is hitched again.
                Allies: true

              Teleport:
                Portals:
                  # Disable cart transport through normal and stone portals.
                  Enabled: true
                Dungeons:
                  # Covers both dungeon entrances and exits.
                  Enabled: true
                Basements:
                  # Requires the Basements mod on the server.
                  Enabled: true

            Placement:
              # Drop the cart this far ahead of the player's arrival point.
              ForwardOffset: 0.8
              # Reattach only when the cart is within this distance of the arrived player.
              ReattachRadius: 15

            """;

        /// <summary>
        /// Has no placement section, so player values can only narrow the server's switches.
        /// </summary>
        private static string DefaultPlayerYamlTemplate() => """
            # Your own choices. This file stays on your computer and can only turn off what the server allows.
            # true = bring carts with you when the server allows it. false = leave them behind.
            # Valheim's ore rules still apply to what the cart carries.
            SchemaVersion: 1

            Carts:
              # Main switch: bring carts when you teleport. false turns off everything below.
              Enabled: true

              PulledByCreatures:
                # Bring the cart your mount pulls.
                Mounts: true
                # Bring carts your allies pull.
                Allies: true

              Teleport:
                Portals:
                  # Bring carts through portals.
                  Enabled: true
                Dungeons:
                  # Bring carts when you enter or leave dungeons.
                  Enabled: true
                Basements:
                  # Bring carts into and out of basements.
                  Enabled: true

            """;

        /// <summary>
        /// The explicit values keep On as 1 and Off as 0 regardless of declaration order.
        /// </summary>
        private enum Toggle
        {
            On = 1,
            Off = 0
        }
    }
}
