// Stand-in for the game's moon level and its ship's flight (the game's scenes, not available here).
//
// Coordinates (metres, world, y up). Every floor and wall is a BoxCollider; layer 8 (Room) unless noted.
//   Ship, landed: elevatorTransform at (0, 0, 0); in orbit 40 m higher (0, 40, 0). Landing takes 2 s;
//     leaving is 1 s of shipIsLeaving on the ground, then 2 s up. Ship-local (add the ship's y):
//     room x -5..5, z -3..3, floor top y 0, roof y 3; the door is a gap in the +x wall at z -1..1.
//     shipInnerRoomBounds (trigger, layer 2): x -5..5, y -0.5..3, z -3..3; shipBounds: x -6..6, y -1..4, z -4..4.
//     shipDoorNode (4.5, 0, 0); outsideShipSpawnPosition (7, 0, 0); playerSpawnPositions (-2..1, 0, -2).
//     Terminal at (-4.5, 0, 2): its InteractTrigger box x -5..-4, y 0..2, z 1.5..2.5 (layer 9); $1000.
//     A cupboard (layer 11): x -5..-3.8, y 0..2, z -3..-1.8.
//   Ground: top y 0, x -20..40, z -20..20. Its z = -20 edge is a ledge over a 10 m drop to a floor at
//     y -10 (x -20..85, z -40..-20); its z = 20 edge is a pit: a KillLocalPlayer trigger at y -30..-20
//     (x -20..85, z 20..30) with nothing above it.
//   Boxes to walk round (layer 11): a wall x 11.5..12.5, z -4..4, 2.5 high; a crate x 15..17, z -9..-7, 2 high.
//   A ledge he hops up: x 20..26, z 6..14, top 1.2. A wall he climbs: x 30..34, z 6..14, top 3.
//   A gap he jumps: x 40..44 (4 m; a ditch floored at y -2), then ground x 44..60 (top 0, z -20..20).
//   A gap too wide: x 60..66.5 (6.5 m; ditch at y -2), then ground x 66.5..85: he takes off ~0.6 m before
//     its edge and lands 0.4 m past the far one, over 7 m, so he warps; FindLanding looks only 8 m ahead.
//   The facility: floor top y -100, x -15..15, z -15..15, walls 4 m, ceiling y -96.
//   Entrance pair 0: the outside door's entrancePoint (35, 0, -10) in front of a block x 32..38, z -15..-11
//     (its trigger at z -11.4..-11); the inside door's entrancePoint (0, -100, -13.5) (trigger at z -15..-14.6).
//   propsContainer: "Environment" at the origin.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class Moon
{
    public const float OrbitHeight = 40f;
    const float FlySpeed = 20f;
    const int Room = 8, Obstacles = 11, IgnoreRaycast = 2, Interactable = 9;

    // 0 still, 1 landing, 2 leaving (still on the ground), 3 rising
    static int _phase;
    static float _wait;

    /// <summary>True while the ship lands or leaves.</summary>
    public static bool Busy => _phase != 0;

    /// <summary>Builds the level, the terminal, the HUD and the round (ship in orbit), and puts this
    /// machine's player on a spawn point in the ship.</summary>
    public static void Open()
    {
        _phase = 0;
        Enemies.LoadTypes();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        if (GameNetworkManager.Instance == null)
        {
            var gnm = new GameObject("GameNetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(gnm);
            gnm.AddComponent<GameNetworkManager>();
        }

        Transform ship = new GameObject("HangarShip").transform;
        round.elevatorTransform = ship;
        Box("ShipFloor", ship, new Vector3(0, -0.1f, 0), new Vector3(10.4f, 0.2f, 6.4f), Room);
        Box("ShipRoof", ship, new Vector3(0, 3.1f, 0), new Vector3(10.4f, 0.2f, 6.4f), Room);
        Box("ShipWallBack", ship, new Vector3(-5.1f, 1.5f, 0), new Vector3(0.2f, 3, 6.4f), Room);
        Box("ShipWallLeft", ship, new Vector3(0, 1.5f, 3.1f), new Vector3(10.4f, 3, 0.2f), Room);
        Box("ShipWallRight", ship, new Vector3(0, 1.5f, -3.1f), new Vector3(10.4f, 3, 0.2f), Room);
        Box("ShipWallDoorA", ship, new Vector3(5.1f, 1.5f, -2.1f), new Vector3(0.2f, 3, 2.2f), Room);
        Box("ShipWallDoorB", ship, new Vector3(5.1f, 1.5f, 2.1f), new Vector3(0.2f, 3, 2.2f), Room);
        Box("Cupboard", ship, new Vector3(-4.4f, 1, -2.4f), new Vector3(1.2f, 2, 1.2f), Obstacles);
        round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", ship, new Vector3(0, 1.25f, 0), new Vector3(10, 3.5f, 6), IgnoreRaycast, true);
        round.shipBounds = Box("ShipBounds", ship, new Vector3(0, 1.5f, 0), new Vector3(12, 5, 8), IgnoreRaycast, true);
        round.shipDoorNode = Point("ShipDoorNode", ship, new Vector3(4.5f, 0, 0));
        round.outsideShipSpawnPosition = Point("OutsideShipSpawn", ship, new Vector3(7, 0, 0));
        round.playerSpawnPositions = new Transform[4];
        for (int i = 0; i < 4; i++) round.playerSpawnPositions[i] = Point("PlayerSpawn" + i, ship, new Vector3(i - 2, 0, -2));
        OpenTerminal(ship);

        round.propsContainer = new GameObject("Environment").transform;
        Box("Ground", null, new Vector3(10, -0.5f, 0), new Vector3(60, 1, 40), Room);
        Box("Lowland", null, new Vector3(32.5f, -10.5f, -30), new Vector3(105, 1, 20), Room);
        Box("Pit", null, new Vector3(32.5f, -25, 25), new Vector3(105, 10, 10), IgnoreRaycast, true).gameObject.AddComponent<KillLocalPlayer>();
        Box("WallToWalkRound", null, new Vector3(12, 1.25f, 0), new Vector3(1, 2.5f, 8), Obstacles);
        Box("Crate", null, new Vector3(16, 1, -8), new Vector3(2, 2, 2), Obstacles);
        Box("Ledge", null, new Vector3(23, 0.6f, 10), new Vector3(6, 1.2f, 8), Room);
        Box("ClimbWall", null, new Vector3(32, 1.5f, 10), new Vector3(4, 3, 8), Room);
        Box("Ditch", null, new Vector3(42, -2.5f, 0), new Vector3(4, 1, 40), Room);
        Box("GroundB", null, new Vector3(52, -0.5f, 0), new Vector3(16, 1, 40), Room);
        Box("WideDitch", null, new Vector3(63.25f, -2.5f, 0), new Vector3(6.5f, 1, 40), Room);
        Box("GroundC", null, new Vector3(75.75f, -0.5f, 0), new Vector3(18.5f, 1, 40), Room);
        Box("MainEntranceBlock", null, new Vector3(35, 2, -13), new Vector3(6, 4, 4), Room);

        Box("FacilityFloor", null, new Vector3(0, -100.5f, 0), new Vector3(30, 1, 30), Room);
        Box("FacilityCeiling", null, new Vector3(0, -95.9f, 0), new Vector3(30.4f, 0.2f, 30.4f), Room);
        foreach (float s in new[] { -1f, 1f })
        {
            Box("FacilityWallX", null, new Vector3(15.1f * s, -98, 0), new Vector3(0.2f, 4, 30.4f), Room);
            Box("FacilityWallZ", null, new Vector3(0, -98, 15.1f * s), new Vector3(30.4f, 4, 0.2f), Room);
        }
        Door(true, new Vector3(35, 0, -10), new Vector3(35, 1, -11.2f));
        Door(false, new Vector3(0, -100, -13.5f), new Vector3(0, -99, -14.8f));

        // The round starts with the ship in orbit.
        ship.position = new Vector3(0, OrbitHeight, 0);
        ulong id = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
        var me = PlayerControllerB.CreateLocal(id, "Player " + id, round.playerSpawnPositions[(int)(id % 4)].position);
        GameNetworkManager.Instance.localPlayerController = me;
        AddPlayer(me);
    }

    /// <summary>Puts a player into the round's crew list once.</summary>
    public static void AddPlayer(PlayerControllerB p)
    {
        var round = StartOfRound.Instance;
        if (round == null || Array.IndexOf(round.allPlayerScripts, p) >= 0) return;
        Array.Resize(ref round.allPlayerScripts, round.allPlayerScripts.Length + 1);
        round.allPlayerScripts[^1] = p;
    }

    /// <summary>The ship starts down from orbit.</summary>
    public static void Land()
    {
        var r = StartOfRound.Instance;
        if (r == null || !r.inShipPhase || _phase != 0) return;
        r.inShipPhase = false;
        _phase = 1;
        Console.WriteLine("ship: landing");
    }

    /// <summary>The ship takes off for orbit.</summary>
    public static void Leave()
    {
        var r = StartOfRound.Instance;
        if (r == null || !r.shipHasLanded || _phase != 0) return;
        r.shipIsLeaving = true;
        _phase = 2;
        _wait = 1f;
        Console.WriteLine("ship: leaving");
    }

    /// <summary>Each frame (StartOfRound.Update): the ship moves, carrying the players standing in it.</summary>
    internal static void Fly(StartOfRound r, float dt)
    {
        if (_phase == 0 || r.elevatorTransform == null) return;
        if (_phase == 2)
        {
            if ((_wait -= dt) > 0) return;
            r.shipHasLanded = false;
            _phase = 3;
        }
        Transform ship = r.elevatorTransform;
        float goal = _phase == 1 ? 0f : OrbitHeight;
        Vector3 from = ship.position;
        Vector3 to = new Vector3(from.x, Mathf.MoveTowards(from.y, goal, FlySpeed * dt), from.z);
        Bounds inShip = r.shipBounds.bounds;
        ship.position = to;
        foreach (var p in r.allPlayerScripts)
            if (p != null && inShip.Contains(p.transform.position)) p.transform.position += to - from;
        if (to.y != goal) return;
        if (_phase == 1) { r.shipHasLanded = true; Console.WriteLine("ship: landed"); }
        else { r.inShipPhase = true; r.shipIsLeaving = false; Console.WriteLine("ship: in orbit"); }
        _phase = 0;
    }

    static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, int layer, bool trigger = false)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    internal static Transform Point(string name, Transform parent, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    static InteractTrigger Trigger(Transform parent, Vector3 center, Vector3 size, string tip)
    {
        var t = Box("Trigger", parent, center, size, Interactable, true).gameObject.AddComponent<InteractTrigger>();
        t.gameObject.tag = "InteractTrigger";
        t.hoverTip = tip;
        t.interactable = true;
        t.onInteract = new InteractEvent();
        t.onInteractEarly = new InteractEvent();
        t.onInteractEarlyOtherClients = new InteractEvent();
        t.onStopInteract = new InteractEvent();
        t.onCancelAnimation = new InteractEvent();
        t.holdingInteractEvent = new InteractEventFloat();
        return t;
    }

    // The terminal's words and nodes are the game's assets: made once, kept across rounds.
    static TerminalNodesList _words;

    static void OpenTerminal(Transform ship)
    {
        var term = Point("Terminal", ship, new Vector3(-4.5f, 0, 2)).gameObject.AddComponent<Terminal>();
        Trigger(term.transform, new Vector3(0, 1, 0), new Vector3(1, 2, 1), "Access terminal : [E]");
        term.screenText = term.gameObject.AddComponent<TMPro.TMP_InputField>();
        term.screenText.text = "";
        term.groupCredits = 1000;
        term.terminalNodes = _words ??= Words();
    }

    static TerminalNodesList Words()
    {
        TerminalNode Node(string name, string text, int unlockable = -1, int cost = 0)
        {
            var n = ScriptableObject.CreateInstance<TerminalNode>();
            n.name = name;
            n.displayText = text;
            n.clearPreviousText = true;
            n.shipUnlockableID = unlockable;
            n.itemCost = cost;
            return n;
        }
        TerminalKeyword Word(string word, bool verb = false)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.name = word;
            k.word = word;
            k.isVerb = verb;
            return k;
        }
        // The loud horn, unlockable 0, is bought as every upgrade is: buy, then confirm or deny.
        var confirm = Word("confirm");
        var deny = Word("deny");
        var horn = Word("horn");
        var bought = Node("LoudHornBought", "Ordered the loud horn! Your new balance is [playerCredits].\n\n", 0, 100);
        bought.buyUnlockable = true;
        var cancelled = Node("CancelledOrder", "Cancelled order.\n\n");
        var order = Node("LoudHornBuy", "You have requested to order the loud horn. Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n", 0, 100);
        order.isConfirmationNode = true;
        order.terminalOptions = new[] { new CompatibleNoun(confirm, bought), new CompatibleNoun(deny, cancelled) };
        var buy = Word("buy", true);
        buy.compatibleNouns = new[] { new CompatibleNoun(horn, order) };
        var info = Word("info", true);
        info.compatibleNouns = new[] { new CompatibleNoun(horn, Node("LoudHornInfo", "LOUD HORN\n\nCalls the crew back to the ship from far away.\n\n")) };
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        list.allKeywords = new[] { buy, info, horn, confirm, deny };
        list.specialNodes = new[]
        {
            Node("ParserError", "[There is no such command or item.]\n\n"),
            Node("CannotAfford", "You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].\n\n"),
            Node("AlreadyUnlocked", "You already have this upgrade.\n\n"),
        };
        return list;
    }

    static void Door(bool outside, Vector3 point, Vector3 trigger)
    {
        var door = new GameObject(outside ? "EntranceOutside" : "EntranceInside").AddComponent<EntranceTeleport>();
        door.entranceId = 0;
        door.isEntranceToBuilding = outside;
        door.entrancePoint = Point("EntrancePoint", door.transform, point);
        var t = Trigger(door.transform, trigger, new Vector3(1.5f, 2, 0.4f), outside ? "Enter : [E]" : "Exit : [E]");
        t.onInteract.AddListener(_ => door.TeleportPlayer());
    }
}
