/*
 * ServerSync config wrappers: each keeps a live value (a BepInEx entry or a boxed value) plus a
 * LocalBaseValue slot for the player's own value. AssignLocalValue writes either to the live value
 * or to that slot, depending on the entry's current state.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    /// <summary>
    /// SyncedConfigEntry.AssignLocalValue treats null here as "write to the live entry".
    /// </summary>
    public object LocalBaseValue;

    public abstract ConfigEntryBase BaseConfig { get; }

    /// <summary>
    /// Whether the value will be synchronized with clients
    /// </summary>
    public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        SourceConfig = sourceConfig;
    }

    public override ConfigEntryBase BaseConfig => SourceConfig;

    /// <summary>
    /// The value of the underlying BepInEx config
    /// </summary>
    /// <remarks>Prefer assigning with <see cref="AssignLocalValue"/> instead</remarks>
    public T Value
    {
        get => SourceConfig.Value;
        set { SourceConfig.Value = value; }
    }

    /// <summary>
    /// Assigns a value to the underlying BepInEx config.
    /// If the config is synced from the server, the value is temporarily assigned to a backing field and restored when disconnecting.
    /// </summary>
    /// <param name="value">value assigned to the config, fallback for disconnect when synced from server</param>
    public void AssignLocalValue(T value)
    {
        // While LocalBaseValue is non-null, local writes only replace it and the live BepInEx
        // value stays as it is.
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        // The cast throws if BoxedValue holds another type; for a value-type T, a null BoxedValue
        // throws too.
        get => (T)BoxedValue;
        set => BoxedValue = value;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) 
        : base(configSync, identifier, typeof(T), priority)
    {
        Value = value;
    }

    /// <summary>
    /// Assigns a value to the synchronized value.
    /// If the value is synced from the server, the value is temporarily assigned to a backing field and restored when disconnecting.
    /// </summary>
    /// <param name="value">value assigned to the config, fallback for disconnect when synced from server</param>
    public void AssignLocalValue(T value)
    {
        // localIsOwner, from the base class, decides whether the write goes live or into
        // LocalBaseValue.
        if (localIsOwner)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

/// <summary>
///     Holds BepInEx config manager attributes
/// </summary>
internal class ConfigurationManagerAttributes
{
    /// <summary>
    /// Defaults to false, so the entry is editable in the configuration manager unless set
    /// otherwise.
    /// </summary>
    [UsedImplicitly] public bool? ReadOnly = false;

    [UsedImplicitly] public bool? IsAdvanced;

    /// <summary>
    /// Draws the entry in the configuration manager in place of its default editor.
    /// </summary>
    [UsedImplicitly] public System.Action<ConfigEntryBase> CustomDrawer;
}
