using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModMenu;
using RockyCompanion;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

/// <summary>
/// The host's part, shared by the example and the tests: BepInEx loads the plug-in, the network starts,
/// the moon opens, and each command line is what the player (or the host) does.
/// </summary>
public static class Host
{
    // The plug-ins --with can install, by the GUIDs src/Plugin.cs looks for.
    static readonly Dictionary<string, string> Guids = new()
    {
        ["inpututils"] = "com.rune580.LethalCompanyInputUtils",
        ["modmenu"] = "zenlebex.lethalcompany.modmenu",
        ["dawnlib"] = "com.github.teamxiaolan.dawnlib",
    };

    public static Plugin Plugin { get; private set; }
    static bool _realTime;

    /// <summary>Loads the plug-in with the given plug-ins installed, starts the network (alone, or hosting or
    /// joining on a loopback port when one is given) and opens the moon.</summary>
    public static void Start(string[] with, int hostPort = 0, int clientPort = 0)
    {
        // LethalLib is the plug-in's hard dependency, so it is always installed.
        Chainloader.PluginInfos["evaisa.lethallib"] = new PluginInfo("evaisa.lethallib");
        foreach (string w in with)
        {
            if (!Guids.TryGetValue(w, out string guid)) throw new ArgumentException($"--with: no plug-in '{w}' (known: {string.Join(", ", Guids.Keys)})");
            Chainloader.PluginInfos[guid] = new PluginInfo(guid);
            // DawnLib is found by name at run time, so it is loaded only when installed.
            if (w == "dawnlib") Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DawnLib.dll"));
        }
        var bepInEx = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(bepInEx);
        Plugin = bepInEx.AddComponent<Plugin>();

        var net = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(net);
        var nm = net.AddComponent<NetworkManager>();
        bool ok = clientPort > 0 ? nm.StartClient(clientPort) : hostPort > 0 ? nm.StartHost(hostPort) : nm.StartHost();
        if (!ok) throw new InvalidOperationException("the network didn't start");
        _realTime = hostPort > 0 || clientPort > 0;

        Moon.Open();
        StandIn.Frame();
    }

    /// <summary>Frames of 1/60 s pass; in real time when another process shares the session.</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            StandIn.Frame();
            if (_realTime) Thread.Sleep(16);
        }
    }

    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    /// <summary>Runs one command line (`#` starts a comment); prints what happens. A bad command throws.</summary>
    public static void Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        line = line.Trim();
        if (line.Length == 0) return;
        Console.WriteLine("> " + line);
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1])); break;
            case "land": Moon.Land(); Fly(); break;
            case "leave": Moon.Leave(); Fly(); break;
            case "type": Console.WriteLine(UnityEngine.Object.FindObjectOfType<Terminal>().Submit(rest).TrimEnd()); break;
            case "walk": Me.WalkTo(V(w, 1)); break;
            case "at": Me.Teleport(V(w, 1)); break;
            case "look":
                Me.LookAt(w[1] == "rocky" ? RockyPoint() : V(w, 1));
                // The hover ray runs in the player's next frame.
                Frames(1);
                Console.WriteLine($"hover: {Tip()}");
                break;
            case "crouch": Me.Crouch(true); break;
            case "stand": Me.Crouch(false); break;
            case "press": InputSystem.Press(w[1] == "e" ? "<Keyboard>/e" : w[1]); break;
            case "item": GrabbableObject.Place(w[1], V(w, 2), w.Length > 5 && w[5] == "two-handed"); break;
            case "enemy": Enemy(w); break;
            case "mine": Landmine.Place(V(w, 1)); break;
            case "player": Player(w); break;
            case "die": Me.Die(); break;
            case "set": Set(rest); break;
            case "menu": Menu(rest); break;
            case "save": Save(); break;
            case "status": Status(); break;
            default: throw new ArgumentException("unknown command: " + w[0]);
        }
    }

    static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static string P(Vector3 v) => FormattableString.Invariant($"({v.x:F1}, {v.y:F1}, {v.z:F1})");
    static string Tip() => Me.cursorTip != null ? Me.cursorTip.text : "";

    // Landing and leaving take a few seconds of frames.
    static void Fly()
    {
        for (int i = 0; i < 600 && Moon.Busy; i++) Frames(1);
    }

    // The middle of his click target, where a player looks to click him.
    static Vector3 RockyPoint()
    {
        Rocky r = Rocky.Instance ?? throw new ArgumentException("no Rocky");
        Collider c = r.GetComponentsInChildren<Collider>().FirstOrDefault(x => x.isTrigger);
        return c != null ? c.bounds.center : r.transform.position + Vector3.up * 0.5f;
    }

    static void Enemy(string[] w)
    {
        if (int.TryParse(w[1], out int n))
        {
            EnemyAI ai = Enemies.Get(n) ?? throw new ArgumentException($"no enemy {n}");
            if (w[2] == "state") ai.SwitchToBehaviourState(int.Parse(w[3]));
            else if (w[2] == "at") Enemies.MoveTo(ai, V(w, 3));
            else if (w[2] == "target") Enemies.Target(ai, ulong.Parse(w[3]));
            else throw new ArgumentException("enemy N state S | at X Y Z | target ID");
            return;
        }
        int state = 0;
        ulong? target = null;
        for (int i = 5; i + 1 < w.Length; i += 2)
        {
            if (w[i] == "state") state = int.Parse(w[i + 1]);
            else if (w[i] == "target") target = ulong.Parse(w[i + 1]);
        }
        Enemies.Spawn(w[1], V(w, 2), state, target);
    }

    static void Player(string[] w)
    {
        ulong id = ulong.Parse(w[1]);
        PlayerControllerB p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == id);
        if (w[2] == "at") (p ?? throw new ArgumentException($"no player {id}")).Teleport(V(w, 3));
        else if (w[2] == "die") (p ?? throw new ArgumentException($"no player {id}")).Die();
        else Moon.AddPlayer(PlayerControllerB.CreateOther(id, w[2], V(w, 3)));
    }

    // A config editor's change: the entry of that key, in whichever section, gets the value.
    static void Set(string rest)
    {
        int eq = rest.IndexOf('=');
        if (eq < 0) throw new ArgumentException("set KEY = VALUE");
        string key = rest.Substring(0, eq).Trim();
        var entry = Plugin.Config.FirstOrDefault(kv => string.Equals(kv.Key.Key, key, StringComparison.OrdinalIgnoreCase)).Value
            ?? throw new ArgumentException("no setting " + key);
        entry.SetSerializedValue(rest.Substring(eq + 1).Trim());
        Console.WriteLine($"set: {entry.Definition} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
    }

    // `menu LABEL [VALUE]`: the whole text names the control when one has that label; else the last word is the value.
    static void Menu(string rest)
    {
        if (!Chainloader.PluginInfos.ContainsKey(Guids["modmenu"])) { Console.WriteLine("menu: the mod menu isn't installed"); return; }
        int space = rest.LastIndexOf(' ');
        bool whole = MenuApi.Controls.Any(c => string.Equals(c.Label, rest, StringComparison.OrdinalIgnoreCase)) || space < 0;
        Console.WriteLine("menu: " + (whole ? MenuApi.Click(rest) : MenuApi.Click(rest.Substring(0, space), rest.Substring(space + 1))));
    }

    static void Save()
    {
        MethodInfo save = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Dawn.Internal.UnlockableSaveDataHandler"))
            .FirstOrDefault(t => t != null)?.GetMethod("SaveAllUnlockables");
        if (save == null || !Chainloader.PluginInfos.ContainsKey(Guids["dawnlib"])) { Console.WriteLine("save: DawnLib isn't installed"); return; }
        try { save.Invoke(null, null); }
        catch (TargetInvocationException e) { Console.WriteLine("save: failed: " + e.InnerException?.Message); }
    }

    static void Status()
    {
        Rocky r = Rocky.Instance;
        if (r == null) Console.WriteLine($"rocky: none (unlocked {Store.Unlocked})");
        else
        {
            var ids = new List<ulong>();
            if (Net.IsHost) Carry.HostIds(ids);
            var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            string items = ids.Count == 0 ? (Net.IsHost ? "nothing" : Carry.Count + " items")
                : string.Join(", ", ids.Select(id => spawned.TryGetValue(id, out var o) && o != null ? o.name : "#" + id));
            Console.WriteLine($"rocky: {r.Mode}, target {r.Target}, at {P(r.transform.position)}{(r.InShip ? " in the ship" : "")}, HP {Tactics.Hp:F0}, carries {items}");
        }
        Console.WriteLine(FormattableString.Invariant($"you: at {P(Me.transform.position)}, insanity {Me.insanityLevel:F2}, hover \"{Tip()}\""));
        foreach (string l in Enemies.Status()) Console.WriteLine(l);
    }
}
