using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// His counter per monster ("Smart tactics") and his clearing of landmines ("Clear landmines"). While he
/// follows, the host picks at most one counter four times a second and HostSteer carries it out; HostUpdate
/// keeps up, at every tick, what must hold while a counter runs. DogsNear is worked out on every machine,
/// where it is read, since Senses reads it on clients too.
/// </summary>
internal static class Tactics
{
    /// <summary>The counters, most urgent first: the order decides which one wins when several apply.</summary>
    private enum Plan
    {
        Freeze,
        Watch,
        LeadOut,
        Flea,
        Stare,
        Guard,
        Mine,
        None,
    }

    /// <summary>His health: 100 at each landing; a landmine he clears costs 15, and at 0 he is out until the ship leaves.</summary>
    public static float Hp = 100f;

    private const float MineCost = 15f;
    private const float DogRange = 25f;
    /// <summary>How close everyone alive must not be to a mine he sets off.</summary>
    private const float MineClear = 6f;

    private static Plan _plan = Plan.None;
    private static EnemyAI _ai;
    private static Landmine _mine;
    private static float _since, _nextThink, _steeredAt, _coilSpeed;
    private static float _dogsAt = -1f, _minesAt = -100f;
    private static bool _dogs, _dogsSaid;
    private static readonly List<Landmine> Found = new();
    /// <summary>Mines he has warned about, and Jesters he has said danger for: once each.</summary>
    private static readonly HashSet<Landmine> Warned = new();
    private static readonly HashSet<EnemyAI> Told = new();

    /// <summary>A live eyeless dog within 25 m of him (Smart tactics on): he goes quiet.</summary>
    public static bool DogsNear
    {
        get
        {
            // At most once a frame; each machine works it out from its own view of him and the dogs.
            if (Time.time != _dogsAt) { _dogsAt = Time.time; _dogs = FindDogs(); }
            return _dogs;
        }
    }

    private static bool FindDogs()
    {
        var r = Rocky.Instance; var rm = RoundManager.Instance;
        if (!Plugin.Tactics.Value || r == null || rm == null || rm.SpawnedEnemies == null) return false;
        var me = r.transform.position;
        foreach (var ai in rm.SpawnedEnemies)
            if (ai != null && ai is MouthDogAI && !ai.isEnemyDead
                && Vector3.Distance(ai.transform.position, me) < DogRange) return true;
        return false;
    }

    /// <summary>The map's landmines, searched for again at most every 3 s (a whole-scene search is dear).</summary>
    public static List<Landmine> Mines
    {
        get
        {
            if (Time.time - _minesAt > 3f)
            {
                _minesAt = Time.time;
                Found.Clear();
                Found.AddRange(Object.FindObjectsOfType<Landmine>());
            }
            return Found;
        }
    }

    /// <summary>Armed and not yet gone off.</summary>
    public static bool MineArmed(Landmine lm) => lm != null && lm.mineActivated && !lm.hasExploded;

    /// <summary>Nothing solid between his eyes and the point, and the point within range.</summary>
    public static bool RockySees(Vector3 at, float range)
    {
        var r = Rocky.Instance; var sor = StartOfRound.Instance;
        if (r == null || sor == null) return false;
        // His eyes sit about 0.9 of his scale above his feet (the model stands 1.56 m at scale 1).
        var eyes = r.transform.position + Vector3.up * (0.9f * Mathf.Max(0.3f, r.Size));
        return Vector3.Distance(eyes, at) <= range
            && !Physics.Linecast(eyes, at, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Forgets what he was doing, the mines and the warned ones.</summary>
    public static void Reset()
    {
        Drop();
        Warned.Clear();
        Told.Clear();
        Found.Clear();
        _minesAt = -100f;
        _dogsAt = -1f;
        _dogs = _dogsSaid = false;
        _nextThink = 0f;
    }

    /// <summary>Host, at every landed tick, whatever his mode.</summary>
    public static void HostUpdate(Rocky r, float dt)
    {
        if (Hp <= 0f && r.Mode != Mode.Out) r.KnockOut();
        bool dogs = DogsNear;
        if (dogs && !_dogsSaid) Plugin.Log.LogInfo("Rocky: eyeless dogs close by; he goes quiet and walks.");
        _dogsSaid = dogs;
        if (_plan == Plan.None) return;
        // A counter lives only while HostSteer carries it out: it stops when he stops following, a fight
        // takes his steering, or its switch goes off. Half a second covers a hop, which skips Follow.
        if (r.Mode != Mode.Follow || Time.time - _steeredAt > 0.5f
            || !(_plan == Plan.Mine ? Plugin.ClearMines.Value : Plugin.Tactics.Value))
        {
            Drop();
            return;
        }
        // The Coil-head's owner sets its speed again each frame; holding it at 0 each tick keeps it still.
        if (_plan == Plan.Watch && _ai != null && _ai.IsOwner && _ai.agent != null) _ai.agent.speed = 0f;
    }

    /// <summary>While he follows p: true when a counter steers him this tick, false to follow as before.</summary>
    public static bool HostSteer(Rocky r, PlayerControllerB p, float dt)
    {
        _steeredAt = Time.time;
        if (!Plugin.Tactics.Value && !Plugin.ClearMines.Value) { Drop(); return false; }
        if (Time.time >= _nextThink)
        {
            _nextThink = Time.time + 0.25f;
            Think(r, p);
        }
        if (_plan != Plan.Mine && _plan != Plan.None && (_ai == null || _ai.isEnemyDead)) { Drop(); return false; }
        switch (_plan)
        {
            case Plan.Freeze:
                // Stock-still until it stops watching: no step, no turn.
                if (_ai.currentBehaviourStateIndex == 1) return true;
                Drop();
                return false;
            case Plan.Watch:
                r.FaceTowards(_ai.transform.position, dt);
                return true;
            case Plan.LeadOut: return DoLeadOut(r, p, dt);
            case Plan.Flea: return DoFlea(r, dt);
            case Plan.Stare: return DoStare(r, dt);
            case Plan.Guard: return DoGuard(r, p, dt);
            case Plan.Mine: return DoMine(r, dt);
        }
        return false;
    }

    // ---------- choosing ----------

    private static void Think(Rocky r, PlayerControllerB p)
    {
        // A freeze holds until the Nutcracker stops watching, even if it steps out of range or sight.
        if (_plan == Plan.Freeze && _ai != null && !_ai.isEnemyDead && _ai.currentBehaviourStateIndex == 1) return;
        var me = r.transform.position;
        bool inside = me.y < -80f;
        var best = Plan.None; EnemyAI bestAi = null; Landmine bestMine = null;
        float bestD = float.MaxValue; string why = "";
        void Offer(Plan pl, EnemyAI ai, Landmine lm, float d, string w)
        {
            if (pl > best || (pl == best && d >= bestD)) return;
            best = pl; bestAi = ai; bestMine = lm; bestD = d; why = w;
        }

        var rm = RoundManager.Instance;
        if (Plugin.Tactics.Value && rm != null && rm.SpawnedEnemies != null)
            foreach (var ai in rm.SpawnedEnemies)
            {
                if (ai == null || ai.isEnemyDead || (ai.transform.position.y < -80f) != inside) continue;
                var at = ai.transform.position;
                float d = Vector3.Distance(at, me);
                int s = ai.currentBehaviourStateIndex;
                switch (ai)
                {
                    case NutcrackerEnemyAI when s == 1 && d < 20f && RockySees(at + Vector3.up * 1.4f, 20f):
                        Offer(Plan.Freeze, ai, null, d, $"freezes: the Nutcracker {d:0} m off is watching");
                        break;
                    case SpringManAI when d < 15f && RockySees(at + Vector3.up * 1.6f, 15f):
                        Offer(Plan.Watch, ai, null, d, $"watches the Coil-head {d:0} m off so that it can't move");
                        break;
                    // Only in the facility, with the player he follows in there too: then he leads them out.
                    case JesterAI when s >= 1 && inside && p.transform.position.y < -80f && Rocky.NearestDoor(me, false) != null:
                        Offer(Plan.LeadOut, ai, null, d, $"the Jester is {(s == 1 ? "winding up" : "loose")}; he leads {p.playerUsername} out");
                        break;
                    case CentipedeAI c when c.clingingToPlayer != null && !c.clingingToPlayer.isPlayerDead
                                           && Vector3.Distance(c.clingingToPlayer.transform.position, me) < 30f:
                        Offer(Plan.Flea, ai, null, d, $"runs to knock the snare flea off {c.clingingToPlayer.playerUsername}'s head");
                        break;
                    case FlowermanAI when s == 0 && d < 15f && RockySees(at + Vector3.up * 1.2f, 15f):
                        Offer(Plan.Stare, ai, null, d, $"stares down the Bracken stalking {d:0} m off");
                        break;
                    case ButlerEnemyAI when Vector3.Distance(at, p.transform.position) < 20f:
                        Offer(Plan.Guard, ai, null, d, $"keeps at {p.playerUsername}'s side: a Butler is {Vector3.Distance(at, p.transform.position):0} m from them");
                        break;
                }
            }

        if (Plugin.ClearMines.Value)
            foreach (var lm in Mines)
            {
                if (!MineArmed(lm)) continue;
                var at = lm.transform.position;
                float d = Vector3.Distance(at, me);
                // On his level: not a mine on a floor above or below him.
                if (d < 10f && Mathf.Abs(at.y - me.y) < 1.5f)
                    Offer(Plan.Mine, null, lm, d, $"a landmine {d:0.0} m off; he'll set it off once everyone is {MineClear:0} m clear");
            }

        if (best == _plan && bestAi == _ai && bestMine == _mine) return;
        Drop();
        if (best == Plan.None) return;
        _plan = best; _ai = bestAi; _mine = bestMine; _since = Time.time;
        Plugin.Log.LogInfo($"Rocky: {why}.");
        if (best == Plan.Watch && _ai.agent != null) _coilSpeed = _ai.agent.speed;
        if (best == Plan.LeadOut && Told.Add(_ai)) Net.Say("danger", Kind.Alert);
        if (best == Plan.Mine && Warned.Add(_mine)) Net.Say("danger", Kind.Alert);
    }

    /// <summary>Ends the counter; a Coil-head he held still gets its speed back.</summary>
    private static void Drop()
    {
        if (_plan == Plan.Watch && _ai != null && _ai.agent != null && _ai.agent.speed == 0f)
            _ai.agent.speed = _coilSpeed;
        _plan = Plan.None;
        _ai = null;
        _mine = null;
    }

    /// <summary>Dogs hear running: with them near, even a counter walks.</summary>
    private static float Speed(bool run) => run && !DogsNear ? Plugin.RunSpeed.Value : Plugin.WalkSpeed.Value;

    private static float FlatDist(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    // ---------- the counters ----------

    /// <summary>Runs ahead to the nearest way out and waits there for the player; their going out ends it.</summary>
    private static bool DoLeadOut(Rocky r, PlayerControllerB p, float dt)
    {
        var door = _ai.currentBehaviourStateIndex >= 1 ? Rocky.NearestDoor(r.transform.position, false) : null;
        if (door == null) { Drop(); return false; }
        var goal = door.entrancePoint.position;
        if (FlatDist(r.transform.position, goal) > 1f) r.WalkTo(goal, Speed(true), dt);
        else r.FaceTowards(p.transform.position, dt);
        return true;
    }

    /// <summary>Runs to whoever has the flea on their head and knocks it off with a short stun.</summary>
    private static bool DoFlea(Rocky r, float dt)
    {
        var c = (CentipedeAI)_ai;
        var who = c.clingingToPlayer;
        if (who == null || who.isPlayerDead) { Drop(); return false; }
        var at = who.transform.position;
        if (FlatDist(r.transform.position, at) > 1.6f || Mathf.Abs(at.y - r.transform.position.y) > 1.6f)
        {
            r.WalkTo(at, Speed(true), dt);
            return true;
        }
        r.FaceTowards(at, dt);
        r.Toss();
        Plugin.Log.LogInfo($"Rocky: knocks the snare flea off {who.playerUsername} (1 s stun).");
        // Sent to everyone: a stunned flea lets go, wherever the flea is driven.
        Net.SendFight(new Fight.Msg { Op = Fight.Op.Stun, Id = c.NetworkObjectId, A = 1f });
        Drop();
        return true;
    }

    /// <summary>Faces the stalking Bracken for a second; like a player's look, it turns it to evading.</summary>
    private static bool DoStare(Rocky r, float dt)
    {
        if (_ai.currentBehaviourStateIndex != 0) { Drop(); return false; }
        r.FaceTowards(_ai.transform.position, dt);
        if (Time.time - _since < 1f) return true;
        _ai.SwitchToBehaviourState(1);
        Drop();
        return true;
    }

    /// <summary>Keeps right at the player's side while a Butler is near them, so they're never alone with it.</summary>
    private static bool DoGuard(Rocky r, PlayerControllerB p, float dt)
    {
        var spot = p.transform.position + p.transform.right * 1.2f;
        float d = FlatDist(r.transform.position, spot);
        if (d > 0.6f) r.WalkTo(spot, Speed(d > 4f), dt, p);
        else r.FaceTowards(_ai.transform.position, dt);
        return true;
    }

    /// <summary>Waits until everyone alive is clear of the mine, walks onto it and sets it off.</summary>
    private static bool DoMine(Rocky r, float dt)
    {
        if (!MineArmed(_mine)) { Drop(); return false; }
        var at = _mine.transform.position;
        var sor = StartOfRound.Instance;
        if (sor.allPlayerScripts.Any(x => x != null && x.isPlayerControlled && !x.isPlayerDead
                                          && Vector3.Distance(x.transform.position, at) < MineClear))
        {
            r.FaceTowards(at, dt);
            return true;
        }
        if (FlatDist(r.transform.position, at) > 0.4f)
        {
            r.WalkTo(at, Plugin.WalkSpeed.Value, dt);
            return true;
        }
        _mine.ExplodeMineServerRpc();
        Hp -= MineCost;
        Plugin.Log.LogInfo($"Rocky: sets the landmine off on purpose ({Hp:0} HP left).");
        Drop();
        if (Hp <= 0f) r.KnockOut();
        return true;
    }
}
