// Stand-in for the mod menu's API (a mod menu plug-in, not available here): it keeps each control, and the host clicks them.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu;

public static class MenuApi
{
    /// <summary>One control on a tab: what a click does with the value given, and when it is refused.</summary>
    public sealed class Control
    {
        public string Label;
        public bool HostOnly;
        public Func<string> Unavailable;
        public Func<string, string> Click;
    }

    public static readonly List<Control> Controls = new();

    public static void Button(string tab, string label, Func<string> action, bool hostOnly, bool cheat,
        Func<string> unavailable, string hint) =>
        Add(label, hostOnly, unavailable, _ => action());

    public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly, bool cheat,
        Func<string> unavailable, string hint) =>
        // A click without a value flips the switch.
        Add(label, hostOnly, unavailable, v => set(v == null ? !get() : v == "on" || v == "true"));

    public static void Choice(string tab, string label, string[] options, Func<int, string> pick, bool hostOnly, bool cheat,
        Func<string> unavailable, string hint) =>
        Add(label, hostOnly, unavailable, v =>
        {
            int i = Array.FindIndex(options, o => string.Equals(o, v, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? "choose one of " + string.Join(", ", options) : pick(i);
        });

    /// <summary>The tuning page is built as it opens; here it opens at once.</summary>
    public static void Tuning(Action build) => build();

    public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly, string note, string hint) =>
        Add(label, hostOnly, null, v =>
        {
            if (v != null) entry.SetSerializedValue(v);
            return label + " = " + entry.BoxedValue;
        });

    private static void Add(string label, bool hostOnly, Func<string> unavailable, Func<string, string> click) =>
        Controls.Add(new Control { Label = label, HostOnly = hostOnly, Unavailable = unavailable, Click = click });

    /// <summary>A click on the control of that label: the reason it is refused, or what it did.</summary>
    public static string Click(string label, string value = null)
    {
        var c = Controls.Find(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
        if (c == null) return "no control " + label;
        if (c.HostOnly && (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)) return "host only";
        return c.Unavailable?.Invoke() ?? c.Click(value);
    }
}
