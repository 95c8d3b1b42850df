// Stand-in for BepInEx's KeyboardShortcut (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key plus modifier keys, stored in the file as "Main + Modifier + ..." ("None" when unset).
    /// Modifiers are kept distinct and sorted, so equal chords compare equal however they were written.
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
            : this(new[] { mainKey }.Concat(modifiers).ToArray())
        {
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            allKeys = keys.Length == 0 || keys[0] == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Where(key => key != keys[0]).Distinct().OrderBy(key => (int)key)).ToArray();
        }

        public KeyCode MainKey => allKeys != null ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string text) =>
            new KeyboardShortcut(text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part)).ToArray());

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() =>
            new[] { MainKey }.Concat(Modifiers).Aggregate(17, (hash, key) => unchecked(hash * 31 + (int)key));
    }
}
