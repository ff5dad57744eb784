/*
 * Stand-in for the mod loader's KeyboardShortcut: a main key plus modifier keys, written in the
 * config file main key first, e.g. `C + LeftShift` (Empty is written `None`). The main key None
 * makes the shortcut empty. IsDown/IsPressed/IsUp test the main key's edge or hold through
 * UnityEngine.Input while every modifier is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = mainKey == KeyCode.None
            ? new KeyCode[0]
            : (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

    public string Serialize() =>
        MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    /// <summary>Reads `Main + Modifier + ...`; an empty text or `None` gives Empty. A name that is
    /// no KeyCode throws FormatException.</summary>
    public static KeyboardShortcut Deserialize(string str)
    {
        string[] parts = (str ?? string.Empty).Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return Empty;
        KeyCode[] keys = parts.Select(p => Enum.TryParse(p, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key)
            ? key
            : throw new FormatException($"\"{p}\" is not a key name.")).ToArray();
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

    public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

    public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

    private bool ModifiersHeld() => Modifiers.All(key => Input.GetKey(key));

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);

    public override string ToString() => Serialize();
}
