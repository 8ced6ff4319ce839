using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RockyCompanion;

/// <summary>
/// Rocky's fights. He never swings; he tosses. The host plans each move and sends it out through
/// Net.SendFight; every client, the host included, applies the message locally.
/// </summary>
internal static class Fight
{
    // ---------- messages ----------

    internal enum Op : byte
    {
        Hold,
        /// <summary>Launch the enemy along the host's arc; End says what to do when it lands.</summary>
        Fly,
        /// <summary>Stun for the given seconds.</summary>
        Stun,
        /// <summary>Drag slides once, as if he'd hit a wall.</summary>
        Skid,
        /// <summary>Cap the Forest Keeper's speed for the given seconds.</summary>
        Slow,
        /// <summary>Cool a Bracken down to evading.</summary>
        Calm,
        /// <summary>Send the Forest Keeper to a spot.</summary>
        Investigate,
        /// <summary>One burst of drums at a spot.</summary>
        Drum,
    }

    internal enum End : byte
    {
        /// <summary>Stun on the spot (ledges, obstructions).</summary>
        Land,
        /// <summary>Kill it if it can die, or quietly despawn it (Coil-head).</summary>
        Pit,
        /// <summary>Set the landmine off under it.</summary>
        Mine,
    }

    internal struct Msg
    {
        public Op Op;
        public ulong Id;
        public bool On;
        public float A, B;
        /// <summary>0 land, 1 pit, 2 mine.</summary>
        public byte End;
        public Vector3 V;
        public Vector3[] Pts;
    }

    // ---------- flights ----------

    private sealed class Flight
    {
        public EnemyAI Ai;
        public Vector3[] Pts;
        public float T0, Dur;
        public End End;
    }

    private enum Plan
    {
        None,
        Grab,
        Carry,
        Dart,
        Charge,
        Lure,
        Cling,
    }

    private struct Toss
    {
        public End End;
        public string What;
        public Vector3 Stand;
        public Vector3 Aim;
        public float Fall;
        public Landmine Mine;
    }

    private const float Leash = 20f;
    private const float LureLeash = 25f;
    private const float PlanLimit = 12f;
    private const float LureLimit = 20f;

    private static EnemyAI _held;
    private static Plan _plan;
    private static EnemyAI _ai;
    private static float _since;
    private static float _nextThink;
    private static float _progressAt;
    private static float _nextDrum;
    private static float _clingAt;
    private static float _bestDist;
    private static int _drums;
    private static Vector3 _goal;
    private static Toss _toss;
    private static Landmine _mineToBlow;
    private static EnemyAI _mineFor;
    private static (ForestGiantAI Giant, Landmine Mine, float Until)? _mineWatch;

    private static readonly List<Flight> Flights = new();
    private static readonly Dictionary<ulong, (float Until, float Cap)> Slowed = new();
    private static readonly AccessTools.FieldRef<CrawlerAI, float> CrawlerSpeed =
        AccessTools.FieldRefAccess<CrawlerAI, float>("agentSpeedWithNegative");
    private static readonly AccessTools.FieldRef<ForestGiantAI, bool> GiantBegun =
        AccessTools.FieldRefAccess<ForestGiantAI, bool>("hasBegunInvestigating");
    private static readonly Dictionary<ulong, float> NextTrip = new();
    private static readonly Dictionary<ulong, float> NextCharge = new();
    private static readonly Dictionary<ulong, float> NextNut = new();
    private static readonly Dictionary<ulong, float> NextLure = new();
    private static readonly Dictionary<ulong, float> LeftAlone = new();

    /// <summary>Whether he has an enemy in his hands.</summary>
    public static bool Holding => _held != null;
    /// <summary>True on both sides while he's carrying, aiming, or flying this one, so everyone waits for it to land.</summary>
    public static bool IsHeldOrFlying(EnemyAI ai) =>
        ai != null && (ai == _held || Flights.Any(f => f.Ai == ai));

    /// <summary>New round/session: let everything go where it is.</summary>
    public static void Reset()
    {
        // Release happens before the references are cleared so the held and flying enemies'
        // agents drive them again.
        Release(_held);
        _held = null;
        foreach (var f in Flights) Release(f.Ai);
        Flights.Clear();
        Slowed.Clear();
        _plan = Plan.None;
        _ai = null;
        _mineWatch = null;
        NextTrip.Clear();
        NextCharge.Clear();
        NextNut.Clear();
        NextLure.Clear();
        LeftAlone.Clear();
    }

    private static EnemyAI Find(ulong id)
    {
        var m = NetworkManager.Singleton;
        if (m == null || m.SpawnManager == null || !m.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null)
            return null;
        return no.GetComponentInChildren<EnemyAI>();
    }

    /// <summary>Apply one message (host included, so nobody moves an enemy directly).</summary>
    public static void Apply(Msg m)
    {
        var r = Rocky.Instance;
        if (m.Op == Op.Drum)
        {
            r?.Speak("drum", UnityEngine.Random.Range(0, int.MaxValue), false, false);
            r?.Drum();
            return;
        }
        var ai = Find(m.Id);
        // Messages for enemies that are despawned or already dead are dropped on every client.
        if (ai == null || ai.isEnemyDead) return;
        switch (m.Op)
        {
            case Op.Hold:
                if (m.On)
                {
                    // A previous carry lets go before this one starts.
                    if (_held != null && _held != ai) Release(_held);
                    _held = ai;
                    Flights.RemoveAll(f => f.Ai == ai);
                    // The agent stops driving the transform so Pose in LateTick can place the
                    // enemy without the nav agent pulling it back.
                    if (ai.agent != null) { ai.agent.updatePosition = false; ai.agent.updateRotation = false; }
                }
                else
                {
                    // A release for an enemy he is not holding is ignored, so a late or repeated
                    // message cannot settle something in mid-flight.
                    if (_held == ai)
                    {
                        Release(ai);
                        _held = null;
                        Settle(ai, ai.transform.position, 2f);
                    }
                }
                break;
            case Op.Fly:
                // The enemy passes straight from his hands into the flight, so the hold is cleared
                // before the flight is added.
                if (_held == ai) _held = null;
                // Messages with fewer than two points are dropped because the flight needs at
                // least one segment to interpolate.
                if (m.Pts != null && m.Pts.Length >= 2)
                {
                    Flights.RemoveAll(f => f.Ai == ai);
                    if (ai.agent != null) { ai.agent.updatePosition = false; ai.agent.updateRotation = false; }
                    // Dur is floored at 0.2 s so the division in LateTick can never be by zero or
                    // make a near-instant jump.
                    Flights.Add(new Flight { Ai = ai, Pts = m.Pts, T0 = Time.time, Dur = Mathf.Max(0.2f, m.A), End = (End)m.End });
                }
                break;
            case Op.Stun:
                Stun(ai, m.A);
                break;
            case Op.Skid:
                // Skid, Calm and Investigate only act on the client that owns the enemy, because
                // that is where its AI state is driven.
                if (ai is CrawlerAI c && c.IsOwner)
                {
                    CrawlerSpeed(c) *= 0.2f;
                }
                break;
            case Op.Slow:
                Slowed[m.Id] = (Time.time + m.A, m.B);
                if (ai is ForestGiantAI fg) CapSpeed(fg);
                break;
            case Op.Calm:
                if (ai is FlowermanAI f && f.IsOwner)
                {
                    f.angerMeter = 0f;
                    f.evadeStealthTimer = 0f;
                    if (f.currentBehaviourStateIndex == 2) f.SwitchToBehaviourState(1);
                }
                break;
            case Op.Investigate:
                if (ai is ForestGiantAI g && g.IsOwner && g.currentBehaviourStateIndex == 0)
                {
                    // Sends it over to look without switching its behaviour state.
                    g.investigating = true;
                    GiantBegun(g) = false;
                    g.investigatePosition = RoundManager.Instance.GetNavMeshPosition(m.V, default, 5f);
                }
                break;
        }
    }

    internal static void Stun(EnemyAI ai, float secs)
    {
        // Enemies that can't be stunned are left untouched.
        if (ai == null || ai.isEnemyDead || ai.enemyType == null || !ai.enemyType.canBeStunned) return;
        ai.SetEnemyStunned(true, secs, null);
        // A netcode-lagged late start must not cut the stun short.
        if (ai.stunNormalizedTimer < secs) ai.stunNormalizedTimer = secs;
    }

    // ---------- client posing ----------
    // These run after the AI's own update so the pose sticks.

    /// <summary>Where he's holding things, in front of and a little above him.</summary>
    internal static Vector3 HoldPoint(Rocky r)
    {
        // Size is clamped to 0.3–2 and divided by 0.75. At 0.75 the hold point is 0.95 m ahead and
        // 0.45 m up; at 1.5 both double.
        float s = Mathf.Clamp(Plugin.Size.Value, 0.3f, 2f) / 0.75f;
        return r.transform.position + r.transform.forward * (0.95f * s) + Vector3.up * (0.45f * s);
    }

    public static void LateTick(Rocky r)
    {
        if (_held != null)
        {
            if (_held.isEnemyDead || r == null || !r.IsAwake)
            {
                Release(_held);
                _held = null;
            }
            else
            {
                var at = HoldPoint(r);
                Pose(_held, at, Quaternion.LookRotation(r.transform.right));
                // keep it reading as stunned while he holds it
                if (_held.enemyType != null && _held.enemyType.canBeStunned)
                    _held.stunNormalizedTimer = Mathf.Max(_held.stunNormalizedTimer, 0.6f);
            }
        }
        for (int i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            if (f.Ai == null) { Flights.RemoveAt(i); continue; }
            // Flight progress runs from 0 to 1 over Dur and is spread evenly across the segments.
            // With 25 points and t = 0.5, x = 12, so it sits exactly on point 12.
            float t = Mathf.Clamp01((Time.time - f.T0) / f.Dur);
            float x = t * (f.Pts.Length - 1);
            // k is capped at Length - 2 so that at t = 1 it lerps to the last point instead of
            // indexing past the end. This needs at least two points, which Apply enforces.
            int k = Mathf.Min((int)x, f.Pts.Length - 2);
            var at = Vector3.Lerp(f.Pts[k], f.Pts[k + 1], x - k);
            var seg = f.Pts[k + 1] - f.Pts[k];
            // nose-first with a slow tumble so the body lengthenwise reads as travel
            var face = Quaternion.LookRotation(new Vector3(seg.x, 0f, seg.z).sqrMagnitude > 1e-4f
                ? new Vector3(seg.x, 0f, seg.z) : Vector3.forward) * Quaternion.Euler(t * 540f, 0f, 0f);
            if (!f.Ai.isEnemyDead)
            {
                Pose(f.Ai, at, face);
                if (f.Ai.enemyType != null && f.Ai.enemyType.canBeStunned)
                    f.Ai.stunNormalizedTimer = Mathf.Max(f.Ai.stunNormalizedTimer, 0.6f);
            }
            if (t >= 1f)
            {
                // Iterating backwards lets RemoveAt run mid-loop. The flight is removed before
                // Landed, so IsHeldOrFlying already reports false by the time it settles or dies.
                Flights.RemoveAt(i);
                Landed(f);
            }
        }
    }

    private static void Pose(EnemyAI ai, Vector3 at, Quaternion rot)
    {
        ai.transform.SetPositionAndRotation(at, rot);
        ai.serverPosition = at;   // keep the lerp target in line so no stale transform pulls it back
    }

    private static void Release(EnemyAI ai)
    {
        if (ai == null || ai.agent == null) return;
        ai.agent.updatePosition = true;
        ai.agent.updateRotation = true;
    }

    /// <summary>Put it on the navmesh so it can wander off when the stun ends.</summary>
    private static void Settle(EnemyAI ai, Vector3 at, float stun)
    {
        Vector3 p = at;
        // The enemy is snapped to the navmesh within 3 m, or left where it is. Only its yaw is
        // kept, so it ends upright.
        if (NavMesh.SamplePosition(at, out var hit, 3f, -1)) p = hit.position;
        ai.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, ai.transform.eulerAngles.y, 0f));
        ai.serverPosition = p;
        Release(ai);
        // Warp runs only while the agent is enabled; a disabled agent can't be warped.
        if (ai.agent != null && ai.agent.enabled) ai.agent.Warp(p);
        Stun(ai, stun);
    }

    private static void Landed(Flight f)
    {
        var ai = f.Ai;
        var at = f.Pts[f.Pts.Length - 1];
        if (ai.isEnemyDead) return;
        switch (f.End)
        {
            case End.Land:
                Settle(ai, at, 3f);
                break;
            case End.Mine:
                Settle(ai, at, 1f);
                // Only the host sets the mine off, and only if this landing is the one the mine
                // was reserved for in Throw.
                if (Net.IsHost && _mineFor == ai && _mineToBlow != null && !_mineToBlow.hasExploded)
                {
                    Plugin.Log.LogInfo("Rocky: the " + ai.enemyType.enemyName + " lands on the mine.");
                    _mineToBlow.ExplodeMineServerRpc();
                    _mineToBlow = null;
                    _mineFor = null;
                }
                break;
            case End.Pit:
            {
                // The agent is disabled so it cannot snap the body back onto the navmesh. For the
                // same reason, Settle's Warp is never reached for a pit.
                if (ai.agent != null) ai.agent.enabled = false;
                ai.transform.position = at;
                ai.serverPosition = at;
                if (ai.enemyType.canDie)
                {
                    // Mortal enemies are killed by their owner. Ones that cannot die are despawned
                    // by the host. The host counts both as a kill.
                    if (ai.IsOwner)
                    {
                        Plugin.Log.LogInfo("Rocky: the " + ai.enemyType.enemyName + " fell into the pit.");
                        ai.KillEnemyOnOwnerClient(false);
                    }
                }
                else if (Net.IsHost && ai.NetworkObject != null && ai.NetworkObject.IsSpawned)
                {
                    Plugin.Log.LogInfo("Rocky: the " + ai.enemyType.enemyName + " fell into the pit and is gone.");
                    ai.NetworkObject.Despawn(true);
                }
                if (Net.IsHost) Kills++;
                break;
            }
        }
    }

    internal static int Kills, Throws, Trips, Lures, Clings, Calms;

    // ---------- host planning ----------

    /// <summary>What he's mid-plan for, for his mood line.</summary>
    public static string Doing => _plan == Plan.None ? "" : _plan + " " + _ai?.enemyType?.enemyName;

    private static List<PlayerControllerB> Crew() =>
        StartOfRound.Instance.allPlayerScripts
            .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToList();

    private static float NearestCrew(List<PlayerControllerB> crew, Vector3 at) =>
        crew.Count == 0 ? 999f : crew.Min(p => Vector3.Distance(p.transform.position, at));

    /// <summary>Once a tick: drop plans that no longer hold, and pick up the mine watch.</summary>
    public static void HostUpdate(Rocky r)
    {
        if ((_plan != Plan.None) && (r.Mode != Mode.Follow || !Plugin.Fighting.Value))
            Abort("he stopped following");
        WatchMine();
    }

    private static void Abort(string why)
    {
        if (_plan == Plan.None) return;
        Plugin.Log.LogInfo($"Rocky: drops the plan ({_plan} {_ai?.enemyType?.enemyName}): {why}.");
        // Short cooldown so he doesn't chase the thing he failed on again at once.
        if (_ai != null) LeftAlone[_ai.NetworkObjectId] = Time.time + 6f;
        // Only the host sends the release, and only when the aborted plan's target is the one in
        // his hands.
        if (_held != null && _ai == _held && Net.IsHost)
            Net.SendFight(new Msg { Op = Op.Hold, Id = _ai.NetworkObjectId, On = false });
        if (_plan == Plan.Cling) Rocky.Instance?.Unpin();
        _plan = Plan.None;
        _ai = null;
    }

    private static void Start(Plan plan, EnemyAI ai, string what)
    {
        _plan = plan;
        _ai = ai;
        _since = Time.time;
        _progressAt = Time.time;
        _bestDist = 999f;
        _drums = 0;
        _clingAt = 0f;
        Plugin.Log.LogInfo($"Rocky: {what}.");
    }

    /// <summary>Takes over his steering when he's picked one of the fight plans; otherwise he follows as before.</summary>
    public static bool HostSteer(Rocky r, PlayerControllerB p, float dt)
    {
        if (!Plugin.Fighting.Value || !Plugin.Tactics.Value) return false;
        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return false;
        float d = Vector3.Distance(r.transform.position, p.transform.position);

        // ---- finish or drop the plan he's on ----
        if (_plan != Plan.None)
        {
            // Time limits: Lure 20 s, Cling 14 s, every other plan 12 s. The leash measures
            // Rocky's distance from the player he follows: 25 m for Lure and Cling, 20 m
            // otherwise.
            float limit = _plan == Plan.Lure ? LureLimit : _plan == Plan.Cling ? 14f : PlanLimit;
            float leash = _plan == Plan.Lure || _plan == Plan.Cling ? LureLeash : Leash;
            if (_ai == null || _ai.isEnemyDead) { Abort("it's gone"); return false; }
            if (Time.time - _since > limit) { Abort($"{limit:0} s"); return false; }
            if (d > leash) { Abort($"{d:0} m from {p.playerUsername}"); return false; }
            if (Tactics.DogsNear) { Abort("dogs"); return false; }
        }
        if (_plan == Plan.None)
        {
            if (Time.time < _nextThink) return false;
            // Looking for a new plan is throttled to four times a second.
            _nextThink = Time.time + 0.25f;
            Think(r, p);
            if (_plan == Plan.None) return false;
        }

        switch (_plan)
        {
            case Plan.Grab: return DoGrab(r, p, dt);
            case Plan.Carry: return DoCarry(r, p, dt);
            case Plan.Dart: return DoDart(r, dt);
            case Plan.Charge: return DoCharge(r, dt);
            case Plan.Lure: return DoLure(r, p, dt);
            case Plan.Cling: return DoCling(r, dt);
        }
        return false;
    }

    private static bool Ready(Dictionary<ulong, float> next, EnemyAI ai) =>
        !next.TryGetValue(ai.NetworkObjectId, out float t) || Time.time >= t;

    private static void Think(Rocky r, PlayerControllerB p)
    {
        var rm = RoundManager.Instance;
        var crew = Crew();
        if (crew.Count == 0) return;
        var me = r.transform.position;
        bool below = me.y < -80f;
        EnemyAI best = null;
        Plan bestPlan = Plan.None;
        float score = float.MaxValue;
        string bestWhy = "";
        foreach (var ai in rm.SpawnedEnemies)
        {
            if (ai == null || ai.isEnemyDead || ai.enemyType == null || IsHeldOrFlying(ai)) continue;
            // Only enemies on the same side of the -80 m height line as Rocky are considered.
            if ((ai.transform.position.y < -80f) != below) continue;
            if (!Ready(LeftAlone, ai)) continue;
            float d = Vector3.Distance(ai.transform.position, me);
            if (d > 36f) continue;

            // ---- the Nutcracker is aiming at Rocky this tick: he shouts and it drops the gun ----
            if (ai is NutcrackerEnemyAI nk && Aiming(nk) && d < 20f && Ready(NextNut, nk) &&
                Tactics.RockySees(nk.transform.position + Vector3.up * 1.4f, 20f))
            {
                NextNut[nk.NetworkObjectId] = Time.time + 6f;
                Plugin.Log.LogInfo("Rocky: the Nutcracker is aiming; he shouts so the shot never comes.");
                RoundManager.Instance.PlayAudibleNoise(me, 25f, 0.8f);
                Net.Shout(nk.NetworkObjectId, 4f);
                Calms++;
                continue;
            }

            float s = float.MaxValue;
            Plan pl = Plan.None;
            string why = "";

            // ---- the Thumper, away from anyone's arms ----
            if (ai is CrawlerAI && ai.currentBehaviourStateIndex == 1 && ai.targetPlayer != null &&
                d < 15f && Ready(NextTrip, ai))
            {
                // Plans are ranked in bands 100 apart and the lowest score wins. Candidates beyond
                // 36 m are skipped, so a lower band always beats a higher one, and distance only
                // decides within a band.
                s = 100f + d;
                pl = Plan.Dart;
                why = $"darts in front of the Thumper chasing {ai.targetPlayer.playerUsername}";
            }
            // ---- the Forest Keeper, right behind someone who's running ----
            else if (ai is ForestGiantAI fg && fg.currentBehaviourStateIndex == 1 && fg.chasingPlayer != null &&
                     fg.inSpecialAnimationWithPlayer == null && Vector3.Distance(fg.chasingPlayer.transform.position, me) < 15f && !below)
            {
                s = 100f + d;
                pl = Plan.Cling;
                why = $"runs for the Forest Keeper chasing {fg.chasingPlayer.playerUsername}, to hang on to its ankle";
            }
            // ---- the Bracken, angry ----
            else if (ai is FlowermanAI && ai.currentBehaviourStateIndex == 2 && d < 15f && Ready(NextCharge, ai))
            {
                s = 100f + d;
                pl = Plan.Charge;
                why = "charges the angry Bracken";
            }
            // ---- the Coil-head standing still within reach ----
            else if (ai is SpringManAI && ai.currentBehaviourStateIndex == 1 &&
                     Vector3.Distance(ai.transform.position, p.transform.position) < 6f &&
                     d < 12f && Tactics.RockySees(ai.transform.position + Vector3.up * 1.6f, 20f))
            {
                s = 200f + d;
                pl = Plan.Grab;
                why = $"grabs the Coil-head {d:0.0} m off while he has it in sight";
            }
            // ---- a small threat near the crew: hoarder bug, snare flea, spore lizard, tulip snake ----
            else if (Small(ai) && d < 14f && SmallThreat(ai, crew, out var how) && Grabbable(ai))
            {
                s = 300f + d;
                pl = Plan.Grab;
                why = $"goes for the {ai.enemyType.enemyName} ({how})";
            }
            // ---- the Keeper walking at the crew ----
            else if (ai is ForestGiantAI gk && gk.currentBehaviourStateIndex == 0 && !below &&
                     d < 35f && Ready(NextLure, ai) && Approaching(gk, crew))
            {
                s = 400f + d;
                pl = Plan.Lure;
                why = $"lures the Forest Keeper away ({NearestCrew(crew, gk.transform.position):0} m from the crew)";
            }
            // A tie keeps the enemy found first, because only a strictly lower score replaces it.
            if (pl == Plan.None || s >= score) continue;
            score = s; best = ai; bestPlan = pl; bestWhy = why;
        }
        if (best == null) return;
        // Pick the lure spot (or a mine) now, and only plan the lure if there's somewhere worth taking it.
        if (bestPlan == Plan.Lure && !ChooseLure(r, p, (ForestGiantAI)best, crew))
        {
            NextLure[best.NetworkObjectId] = Time.time + 5f;
            return;
        }
        Start(bestPlan, best, bestWhy);
    }

    // ---------- which ones are his to grab ----------

    private static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> AimingGun =
        AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("aimingGun");

    /// <summary>Known-tiny critters he's allowed to pick up (class names across versions).</summary>
    private static readonly HashSet<string> SmallNames = new()
    {
        "HoarderBugAI", "CentipedeAI", "PufferAI", "FlowerSnakeEnemy",
    };
    /// <summary>Enemies that must not be in his hands.</summary>
    private static readonly HashSet<string> NeverGrab = new()
    {
        "DressGirlAI", "DoublewingAI", "DocileLocustBeesAI", "RedLocustBees", "BlobAI",
        "SandWormAI", "LassoManAI", "ButlerBeesEnemyAI",
    };

    private static bool Aiming(NutcrackerEnemyAI n)
    {
        // If the field read fails, the Nutcracker is treated as not aiming.
        try { return AimingGun(n); } catch { return false; }
    }

    private static bool Small(EnemyAI ai)
    {
        string t = ai.GetType().Name;
        // Enemies on the never-grab list, or that can't be stunned, are refused even if they are
        // on the small list.
        if (NeverGrab.Contains(t) || !ai.enemyType.canBeStunned) return false;
        if (SmallNames.Contains(t)) return true;
        if (ai.enemyType.EnemySize != EnemySize.Tiny) return false;
        float top = 0f;
        // The Tiny fallback measures how high the solid colliders reach above the enemy's origin.
        // With no solid colliders the height stays 0, and the enemy is refused.
        foreach (var c in ai.GetComponentsInChildren<Collider>())
            if (c != null && !c.isTrigger) top = Mathf.Max(top, c.bounds.max.y - ai.transform.position.y);
        return top > 0f && top < 1.2f;
    }

    private static bool SmallThreat(EnemyAI ai, List<PlayerControllerB> crew, out string how)
    {
        how = "";
        float d = NearestCrew(crew, ai.transform.position);
        switch (ai)
        {
            case HoarderBugAI:
                // An angry hoarder bug (state 2) counts from 12 m. Otherwise the limit is 5 m.
                if (ai.currentBehaviourStateIndex == 2 && d < 12f) { how = "angry"; return true; }
                if (d < 5f) { how = $"{d:0.0} m from the crew"; return true; }
                return false;
            case CentipedeAI c:
                if (c.clingingToPlayer != null || d > 8f) return false;
                how = "on the floor near the crew";
                return true;
            case FlowerSnakeEnemy c:
                if (c.clingingToPlayer != null || d > 8f) return false;
                how = "on the floor near the crew";
                return true;
            case PufferAI:
                if (d > 5f) return false;
                how = $"{d:0.0} m from the crew";
                return true;
            default:
                if (d > 5f) return false;
                how = $"{d:0.0} m from the crew";
                return true;
        }
    }

    private static bool Grabbable(EnemyAI ai)
    {
        var at = ai.transform.position;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // The ray runs from 0.3 m above to 1.1 m below the enemy. It must find a floor there, with
        // navmesh within 1.5 m of that floor.
        if (!Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out var h, 1.4f, mask, QueryTriggerInteraction.Ignore) ||
            !NavMesh.SamplePosition(h.point, out _, 1.5f, -1))
            return false;
        return true;
    }

    /// <summary>Is the Keeper walking towards the crew? (measured over time, since it doesn't know targetPlayer while roaming)</summary>
    private static readonly Dictionary<ulong, (float At, float Far)> GiantSeen = new();
    private static bool Approaching(ForestGiantAI g, List<PlayerControllerB> crew)
    {
        float d = NearestCrew(crew, g.transform.position);
        ulong id = g.NetworkObjectId;
        bool closing = false;
        if (GiantSeen.TryGetValue(id, out var prev))
        {
            // The distance is stored at most once a second. Within that second any decrease counts
            // as closing; after it, the Keeper must have come 0.3 m closer. On the first sighting
            // only the 20 m rule applies.
            if (Time.time - prev.At < 1f) return d < 20f || (prev.Far - d > 0f && d < 30f);
            closing = prev.Far - d > 0.3f;
        }
        GiantSeen[id] = (Time.time, d);
        return d < 20f || (closing && d < 30f);
    }

    // ---------- Grab ----------

    /// <summary>
    /// Walk to it and pick it up once it's within reach; bail if he stops getting closer or
    /// finds nowhere safe to put it.
    /// </summary>
    private static bool DoGrab(Rocky r, PlayerControllerB p, float dt)
    {
        var me = r.transform.position;
        var at = _ai.transform.position;
        float d = Vector3.Distance(Flat(me), Flat(at));
        // Progress means getting 0.3 m closer than his best so far. Three seconds without it ends
        // the plan.
        if (d < _bestDist - 0.3f) { _bestDist = d; _progressAt = Time.time; }
        if (Time.time - _progressAt > 3f) { Abort("can't get to it"); return false; }
        // Reach scales with his size setting: 1.5 m at 0.75, and about 3.33 m at the largest size
        // of 2.
        float grab = 1.1f * Mathf.Clamp(Plugin.Size.Value, 0.3f, 2f) / 0.75f + 0.4f;
        if (d > grab || Mathf.Abs(at.y - me.y) > 1.6f)
        {
            r.WalkTo(at, Plugin.RunSpeed.Value, dt);
            return true;
        }
        var crew = Crew();
        if (!FindToss(r, _ai, crew, out _toss))
        {
            Abort("nowhere safe to put it");
            return false;
        }
        Net.SendFight(new Msg { Op = Op.Hold, Id = _ai.NetworkObjectId, On = true });
        Plugin.Log.LogInfo($"Rocky: picks up the {_ai.enemyType.enemyName}; taking it to the {_toss.What} ({Vector3.Distance(me, _toss.Aim):0.0} m).");
        // Switching to Carry resets the timers, so the carry gets its own time limit and progress
        // clock.
        _plan = Plan.Carry;
        _since = Time.time;
        _progressAt = Time.time;
        _bestDist = 999f;
        return true;
    }

    // ---------- Carry ----------

    /// <summary>Walk to the stopping point he judged on the ground, turn to it, then launch his arc.</summary>
    private static bool DoCarry(Rocky r, PlayerControllerB p, float dt)
    {
        if (_held != _ai) { Abort("lost hold of it"); return false; }
        var me = r.transform.position;
        float d = Vector3.Distance(Flat(me), Flat(_toss.Stand));
        if (d < _bestDist - 0.3f) { _bestDist = d; _progressAt = Time.time; }
        // After 2.5 s without progress he throws from where he stands, rather than giving up.
        bool stuck = Time.time - _progressAt > 2.5f;
        if (d > 0.8f && !stuck)
        {
            r.WalkTo(_toss.Stand, Plugin.WalkSpeed.Value, dt);
            return true;
        }
        r.FaceTowards(_toss.Aim, dt);
        var want = Flat(_toss.Aim - me);
        // He waits to face within 20 degrees of the aim, but stops waiting 4 s after his last
        // progress.
        if (want.sqrMagnitude > 0.01f && Vector3.Angle(Flat(r.transform.forward), want) > 20f && Time.time - _progressAt < 4f)
            return true;
        Throw(r);
        return true;
    }

    private static void Throw(Rocky r)
    {
        var crew = Crew();
        var hand = HoldPoint(r);
        var path = Arc(hand, _toss.Aim, _toss.Fall, out float dur, out bool blocked, out var stop);
        var end = _toss.End;
        // The order matters here. A blocked throw always becomes Land first, then the Coil-head
        // pit rule applies, and only then is the crew check run against the final point.
        if (blocked)
        {
            // overhead rail or a roof between him and the aim spot: whatever covers it
            // becomes the landing, then it drops from there.
            end = End.Land;
            Plugin.Log.LogInfo($"Rocky: the throw hit something at {stop}; it lands there.");
        }
        // coil-heads go down a pit only if it's allowed
        if (end == End.Pit && !_ai.enemyType.canDie && !Plugin.CoilPits.Value) end = End.Land;
        // if someone's where it would land, put it down short on this side instead
        var landAt = path[path.Length - 1];
        // Pit throws skip this check. Any other landing within 5 m of a player turns into a
        // put-down, with a 2 s stun from the Hold-off settle, and the enemy is left alone for 4 s.
        if (end != End.Pit && NearestCrew(crew, landAt) < 5f)
        {
            Plugin.Log.LogInfo("Rocky: someone is where it would land; he puts it down instead.");
            Net.SendFight(new Msg { Op = Op.Hold, Id = _ai.NetworkObjectId, On = false });
            LeftAlone[_ai.NetworkObjectId] = Time.time + 4f;
            _plan = Plan.None;
            _ai = null;
            return;
        }
        // The mine is recorded before Fly goes out, so the host's Landed can match it when the
        // flight ends.
        if (end == End.Mine) { _mineToBlow = _toss.Mine; _mineFor = _ai; }
        Throws++;
        Plugin.Log.LogInfo($"Rocky: throws the {_ai.enemyType.enemyName} " +
            (end == End.Mine ? "onto the landmine" : end == End.Pit ? "into the pit" : $"to the {_toss.What}") +
            $" ({Vector3.Distance(Flat(hand), Flat(landAt)):0.0} m, drop {hand.y - landAt.y:0.0} m, {dur:0.00} s).");
        r.Toss();
        Net.SendFight(new Msg { Op = Op.Fly, Id = _ai.NetworkObjectId, A = dur, End = (byte)end, Pts = path });
        LeftAlone[_ai.NetworkObjectId] = Time.time + 5f;
        _plan = Plan.None;
        _ai = null;
    }

    /// <summary>
    /// The flight as 24 steps: an arc over to the aim point, then straight down by the fall.
    /// Cut short at the first collider it hits, and dropped to the floor from there.
    /// </summary>
    private static Vector3[] Arc(Vector3 from, Vector3 aim, float fall, out float dur, out bool blocked, out Vector3 stopAt)
    {
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float hd = Vector3.Distance(Flat(from), Flat(aim));
        // The climb time grows with horizontal distance but stays between 0.4 and 1.1 s. For hd =
        // 10 m, rise = 0.95 s, the peak sits 2.3 m above the straight line, and a 30 m fall adds
        // sqrt(60 / 9.81) ≈ 2.47 s, so dur ≈ 3.42 s.
        float rise = Mathf.Clamp(0.35f + hd * 0.06f, 0.4f, 1.1f);
        float arc = 0.8f + hd * 0.15f;
        float gravity = 9.81f;
        // A fall of 0.1 m or less adds no drop phase. A far-side toss has a fall of 0, so its
        // whole flight is the arc.
        float down = fall > 0.1f ? Mathf.Sqrt(2f * fall / gravity) : 0f;
        dur = rise + down;
        // Capacity is 25: the start point plus the 24 steps.
        var pts = new List<Vector3>(25);
        blocked = false;
        stopAt = aim;
        Vector3 prev = from;
        pts.Add(from);
        const int steps = 24;
        for (int i = 1; i <= steps; i++)
        {
            // The 24 steps are evenly spaced in time, not distance. The arc gets rise / dur of
            // them and the straight drop gets the rest.
            float t = dur * i / steps;
            Vector3 p;
            if (t <= rise)
            {
                float f = t / rise;
                // 4 * f * (1 - f) peaks at 1 when f = 0.5, so arc is the exact height of the bump
                // above the line from hand to aim.
                p = Vector3.Lerp(from, aim, f) + Vector3.up * (4f * arc * f * (1f - f));
            }
            else
            {
                float r = t - rise;
                p = aim + Vector3.down * Mathf.Min(fall, 0.5f * gravity * r * r);
            }
            var seg = p - prev;
            if (i < steps && seg.sqrMagnitude > 1e-6f && Physics.SphereCast(prev, 0.25f, seg.normalized, out var h, seg.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                // The stop is pulled back 0.05 m from the hit so the body rests just short of the
                // surface instead of inside it.
                stopAt = prev + seg.normalized * Mathf.Max(0f, h.distance - 0.05f);
                pts.Add(stopAt);
                // The drop to the floor is only added if ground is found within 40 m; otherwise
                // the flight ends at the contact point.
                if (Physics.Raycast(stopAt + Vector3.up * 0.2f, Vector3.down, out var floor, 40f, mask, QueryTriggerInteraction.Ignore))
                    pts.Add(floor.point);
                blocked = true;
                float frac = (float)i / steps;
                // A cut flight keeps the share of time it actually used, plus 0.2 s for the drop,
                // with a minimum of 0.3 s. For example, 3.42 s cut at step 6 gives 3.42 * 0.25 +
                // 0.2 ≈ 1.06 s.
                dur = Mathf.Max(0.3f, dur * frac + 0.2f);
                return pts.ToArray();
            }
            pts.Add(p);
            prev = p;
        }
        return pts.ToArray();
    }

    /// <summary>
    /// Pick where the one in his hands goes: a pit, a rigged landmine, a ledge with a drop,
    /// else a spot on the far side of the crew.
    /// </summary>
    private static bool FindToss(Rocky r, EnemyAI ai, List<PlayerControllerB> crew, out Toss toss)
    {
        toss = default;
        var me = r.transform.position;
        bool mortal = ai.enemyType.canDie;
        bool coil = ai is SpringManAI;
        Toss? pit = null, ledge = null;
        float pitScore = 999f, ledgeScore = 999f;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var seen = new HashSet<Vector3Int>();
        // ---- drop positions: walk outward until something blocks, find the opposite face ----
        for (float d0 = 2f; d0 <= 12f; d0 += 3.3f)
        {
            for (int k = 0; k < 12; k++)
            {
                // The rings sit at 2, 5.3, 8.6 and 11.9 m with 12 headings each. Each ring is
                // turned by d0 * 7 degrees so the rings don't all probe along the same lines.
                var a = me + Quaternion.Euler(0f, k * 30f + d0 * 7f, 0f) * Vector3.forward * d0;
                if (!NavMesh.SamplePosition(a, out var n0, 3f, -1) ||
                    !NavMesh.FindClosestEdge(n0.position, out var edge, -1)) continue;
                // Edges are deduplicated on a 1 m grid because neighbouring probes often land on
                // the same edge.
                var key = Vector3Int.RoundToInt(edge.position);
                if (!seen.Add(key)) continue;
                if (Vector3.Distance(edge.position, me) > 14f || Mathf.Abs(edge.position.y - me.y) > 2f) continue;
                var nrm = Flat(edge.normal);
                if (nrm.sqrMagnitude < 0.01f) continue;
                nrm.Normalize();
                foreach (float side in new float[] { 1f, -1f })
                {
                    var dir = nrm * side;
                    var aim = edge.position + dir * 1.6f;
                    // If there is navmesh at about the same height 1.6 m out, that side is not a
                    // drop, so the other side is tried instead.
                    if (NavMesh.SamplePosition(aim, out var na, 1.2f, -1) && Mathf.Abs(na.position.y - aim.y) < 2f) continue;   // not on it
                    if (Physics.Linecast(edge.position + Vector3.up * 0.9f, aim + Vector3.up * 0.9f, mask, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Raycast(aim + Vector3.up * 0.2f, Vector3.up, 2.5f, mask, QueryTriggerInteraction.Ignore)) continue;  // overhead feature
                    if (NearestCrew(crew, aim) < 6f) continue;
                    // He stands 1 m back from the edge on the walkable side, and that spot must be
                    // at least 2.5 m from every player.
                    if (!NavMesh.SamplePosition(edge.position - dir * 1f, out var na2, 1.5f, -1) || NearestCrew(crew, na2.position) < 2.5f) continue;
                    float dropD = Drop(aim, out bool deadly, out var floor);
                    float runD = Vector3.Distance(me, na2.position);
                    if (deadly)
                    {
                        // Among pits, the one with the shortest walk to the stand point wins. Its
                        // Fall is the nominal 30 m.
                        if (runD < pitScore) { pitScore = runD; pit = new Toss { End = End.Pit, What = "pit", Stand = na2.position, Aim = aim, Fall = 30f }; }
                        continue;
                    }
                    // A ledge only counts with a 3 to 30 m drop, a floor on the navmesh, and every
                    // reachable player at least 25 m away by foot.
                    if (dropD < 3f || dropD > 30f) continue;
                    if (!NavMesh.SamplePosition(floor, out var nf, 1.5f, -1)) continue;
                    if (!FarWalk(nf.position, crew)) continue;
                    if (runD < ledgeScore)
                    {
                        ledgeScore = runD;
                        ledge = new Toss { End = End.Land, What = "ledge", Stand = na2.position, Aim = aim, Fall = aim.y - nf.position.y };
                    }
                }
            }
        }
        // a pit comes first; the Coil-head goes down one only if that's allowed
        if (pit.HasValue && (mortal || (coil && Plugin.CoilPits.Value))) { toss = pit.Value; return true; }
        // ---- a rigged mine close by: lands on it ----
        if (mortal)
        {
            Landmine mine = null;
            float best = 999f;
            foreach (var lm in Tactics.Mines)
            {
                if (lm == null || lm.hasExploded || !Tactics.MineArmed(lm)) continue;
                var mp = lm.transform.position;
                float d = Vector3.Distance(mp, me);
                if (d > 14f || Mathf.Abs(mp.y - me.y) > 3f) continue;
                if (NearestCrew(crew, mp) < 7f) continue;
                if (d < best) { best = d; mine = lm; }
            }
            if (mine != null)
            {
                var mp = mine.transform.position;
                var stand = Flat(me - mp);
                stand = stand.sqrMagnitude > 0.01f ? stand.normalized : -Flat(r.transform.forward).normalized;
                // The mine toss is thrown from about 7 m away on his own side of the mine. The
                // stand point must stay more than 6.2 m from it after snapping to the navmesh, and
                // more than 2 m from any player.
                if (NavMesh.SamplePosition(mp + stand * 7f, out var ns, 2f, -1) && Vector3.Distance(ns.position, mp) > 6.2f &&
                    NearestCrew(crew, ns.position) > 2f)
                {
                    toss = new Toss { End = End.Mine, What = "landmine", Stand = ns.position, Aim = mp + Vector3.up * 0.1f, Mine = mine };
                    return true;
                }
            }
        }
        if (ledge.HasValue) { toss = ledge.Value; return true; }
        // ---- far side of everyone: a spot 18 m out from the crew (12 m for the Coil-head) ----
        var centre = Vector3.zero;
        foreach (var pp in crew) centre += pp.transform.position;
        centre /= Mathf.Max(1, crew.Count);
        var outward = Flat(me - centre);
        if (outward.sqrMagnitude < 0.25f) outward = Flat(ai.transform.position - centre);
        if (outward.sqrMagnitude < 0.25f) outward = Flat(r.transform.forward);
        outward.Normalize();
        float far = coil ? 12f : 18f;
        foreach (float a in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f })
        {
            var dir = Quaternion.Euler(0f, a, 0f) * outward;
            if (!NavMesh.SamplePosition(centre + dir * far, out var n, 4f, -1)) continue;
            // The spot must be at least far - 5 m from every player: 13 m, or 7 m for the
            // Coil-head. It must also be within 22 m of Rocky and fully walkable from where he
            // stands.
            if (NearestCrew(crew, n.position) < far - 5f) continue;
            if (Vector3.Distance(n.position, me) > 22f) continue;
            var path = new NavMeshPath();
            if (!NavMesh.SamplePosition(me, out var mn, 2.5f, -1) ||
                !NavMesh.CalculatePath(mn.position, n.position, -1, path) ||
                path.status != NavMeshPathStatus.PathComplete) continue;
            var aim = n.position + dir * 2.5f;   // far enough beyond it that it comes off the slope, not into it
            if (NavMesh.SamplePosition(aim, out var an, 1.5f, -1)) aim = an.position; else aim = n.position;
            toss = new Toss { End = End.Land, What = "far side", Stand = n.position, Aim = aim };
            return true;
        }
        return false;
    }

    /// <summary>Straight down from a point beyond the ledge: first floor hit, else a map's out-of-bounds volume, else the nominal 30 m.</summary>
    private static float Drop(Vector3 beyond, out bool deadly, out Vector3 floor)
    {
        deadly = false;
        floor = beyond;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        foreach (var h in Physics.RaycastAll(beyond + Vector3.up * 0.5f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Collide)
                                 .OrderBy(h => h.distance))
        {
            if (h.collider == null) continue;
            if (h.collider.isTrigger)
            {
                // A kill volume counts only beyond 1.5 m, so one right under the ledge lip isn't
                // taken for a pit.
                if (h.collider.GetComponent<KillLocalPlayer>() != null && h.distance > 1.5f)
                {
                    deadly = true;
                    floor = h.point;
                    return h.distance;
                }
                continue;
            }
            if ((1 << h.collider.gameObject.layer & mask) != 0)
            {
                floor = h.point;
                if (h.distance - 0.5f > 30f) { deadly = true; return 30f; }
                // The ray starts 0.5 m above the aim point, so 0.5 is taken off to measure the
                // drop from the aim itself. Drops over 30 m, and finding nothing within 40 m, both
                // count as deadly.
                return h.distance - 0.5f;
            }
        }
        deadly = true;
        floor = beyond + Vector3.down * 30f;
        return 30f;
    }

    /// <summary>Is every player it can walk to at least 25 m away from here along the nav mesh?</summary>
    private static bool FarWalk(Vector3 from, List<PlayerControllerB> crew)
    {
        foreach (var pp in crew)
        {
            // Players off the navmesh or unreachable from the floor are skipped. Only players it
            // could walk to can veto a ledge.
            if (!NavMesh.SamplePosition(pp.transform.position, out var nn, 2.5f, -1)) continue;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(from, nn.position, -1, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            float len = 0f;
            for (int i = 1; i < path.corners.Length; i++) len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            if (len < 25f) return false;
        }
        return true;
    }

    // ---------- Dart (the Thumper) ----------

    /// <summary>Stand where the crawl leads to, let it walk into him; stop the moment it stops chasing.</summary>
    private static bool DoDart(Rocky r, float dt)
    {
        if (_ai.currentBehaviourStateIndex != 1 || _ai.targetPlayer == null)
        {
            Abort("it stopped charging");
            return false;
        }
        if (Time.time - _since > 5f)
        {
            NextTrip[_ai.NetworkObjectId] = Time.time + 3f;
            Abort("couldn't get in front of it");
            return false;
        }
        var me = r.transform.position;
        var at = _ai.transform.position;
        // A trip sends Skid before Stun. The 1.5 s hold on choosing it again matches the stun.
        if (Vector3.Distance(me, at) < 2.6f)
        {
            NextTrip[_ai.NetworkObjectId] = Time.time + 6f;
            Trips++;
            Plugin.Log.LogInfo("Rocky: trips the Thumper (it skids as if it hit a wall, 1.5 s stumble).");
            Net.SendFight(new Msg { Op = Op.Skid, Id = _ai.NetworkObjectId });
            Net.SendFight(new Msg { Op = Op.Stun, Id = _ai.NetworkObjectId, A = 1.5f });
            LeftAlone[_ai.NetworkObjectId] = Time.time + 1.5f;
            _plan = Plan.None;
            _ai = null;
            return true;
        }
        var want = Flat(_ai.targetPlayer.transform.position - at);
        // He heads for a point between the Thumper and its target, at most 3 m or halfway ahead of
        // it, so it runs into him.
        var goal = want.sqrMagnitude > 0.01f ? at + want.normalized * Mathf.Min(3f, want.magnitude * 0.5f) : at;
        r.WalkTo(goal, Plugin.RunSpeed.Value * 1.2f, dt);
        return true;
    }

    // ---------- Charge (the Bracken) ----------

    private static bool DoCharge(Rocky r, float dt)
    {
        if (_ai.currentBehaviourStateIndex != 2)
        {
            Abort("it calmed down");
            return false;
        }
        var me = r.transform.position;
        var at = _ai.transform.position;
        // arrived, or it's already had a good 2.5 s of burst - shout it back down where it is
        if (Vector3.Distance(me, at) < 4f || (Time.time - _since > 2.5f && Tactics.RockySees(at + Vector3.up * 1.2f, 10f)))
        {
            NextCharge[_ai.NetworkObjectId] = Time.time + 10f;
            Calms++;
            Plugin.Log.LogInfo("Rocky: shouts the Bracken down (4 s stun, its anger cooled, back to evading).");
            RoundManager.Instance.PlayAudibleNoise(me, 25f, 0.8f);
            Net.Shout(_ai.NetworkObjectId, 4f);
            Net.SendFight(new Msg { Op = Op.Calm, Id = _ai.NetworkObjectId });
            _plan = Plan.None;
            _ai = null;
            return true;
        }
        r.WalkTo(at, Plugin.RunSpeed.Value, dt);
        return true;
    }

    // ---------- Lure (the Forest Keeper) ----------

    /// <summary>
    /// Pick where to drum from: just past a landmine he can lead it onto, else a spot away from
    /// the crew on the Keeper's far side.
    /// </summary>
    private static bool ChooseLure(Rocky r, PlayerControllerB p, ForestGiantAI g, List<PlayerControllerB> crew)
    {
        var at = g.transform.position;
        // Distances here are measured from the player he follows, not from Rocky.
        var me = p.transform.position;
        if (Plugin.KeeperMines.Value)
        {
            foreach (var lm in Tactics.Mines)
            {
                if (lm == null || lm.hasExploded || !Tactics.MineArmed(lm)) continue;
                var mp = lm.transform.position;
                if (Vector3.Distance(mp, me) > 21f || NearestCrew(crew, mp) < 10f || Vector3.Distance(mp, at) > 35f) continue;
                // He drums 4 m past the mine along the line from the Keeper, so the Keeper walks
                // over it on its way to him.
                var stand = Flat(mp - at);
                if (NavMesh.SamplePosition(mp + stand.normalized * 4f, out var ns, 2f, -1) && NearestCrew(crew, ns.position) >= 8f)
                {
                    _goal = ns.position;
                    // The watch lasts 40 s and outlives the lure plan; HostUpdate checks it every
                    // tick.
                    _mineWatch = (g, lm, Time.time + 40f);
                    Plugin.Log.LogInfo($"Rocky: there's a landmine {Vector3.Distance(mp, at):0} m from the Keeper; he'll drum just past it.");
                    return true;
                }
            }
        }
        float bestScore = -1f;
        var centre = Vector3.zero;
        foreach (var pp in crew) centre += pp.transform.position;
        centre /= Mathf.Max(1, crew.Count);
        // Between 12 and 30 m from the Keeper, within 23 m of the player, as far from the crew as
        // he can get and on the Keeper's side away from them.
        for (float d0 = 12f; d0 <= 24f; d0 += 6f)
        {
            for (int k = 0; k < 16; k++)
            {
                var a = me + Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward * d0;
                if (!NavMesh.SamplePosition(a, out var n, 3f, -1)) continue;
                float dk = Vector3.Distance(n.position, at);
                if (dk < 12f || dk > 30f || Vector3.Distance(n.position, me) > 23f) continue;
                // The score is the nearest player's distance plus a tenth of the angle between the
                // spot and the crew, seen from the Keeper. For example, 15 m from the crew at 120
                // degrees scores 27. The result must beat 0 to count.
                float score = NearestCrew(crew, n.position) + Vector3.Angle(Flat(n.position - at), Flat(centre - at)) * 0.1f;
                if (score > bestScore) { bestScore = score; _goal = n.position; }
            }
        }
        return bestScore > 0f;
    }

    private static bool DoLure(Rocky r, PlayerControllerB p, float dt)
    {
        var g = (ForestGiantAI)_ai;
        if (g.currentBehaviourStateIndex != 0)
        {
            NextLure[g.NetworkObjectId] = Time.time + 2f;
            Abort("the Keeper isn't roaming any more");
            return false;
        }
        var me = r.transform.position;
        float gd = Vector3.Distance(me, g.transform.position);
        // The lure succeeds once the Keeper comes within 10 m after at least one drum. Before the
        // first drum, closeness alone doesn't count.
        if (gd < 10f && _drums > 0)
        {
            NextLure[g.NetworkObjectId] = Time.time + 12f;
            Plugin.Log.LogInfo($"Rocky: the Keeper took the bait ({_drums} drums); he runs back.");
            Lures++;
            _plan = Plan.None;
            _ai = null;
            return false;
        }
        // He only walks to the spot before the first drum. Once drumming starts, he stays put and
        // faces the Keeper.
        if (Vector3.Distance(Flat(me), Flat(_goal)) > 1.2f && _drums == 0)
        {
            r.WalkTo(_goal, Plugin.RunSpeed.Value, dt);
            if (Time.time - _since > 8f)
            {
                NextLure[g.NetworkObjectId] = Time.time + 6f;
                Abort("couldn't reach the lure spot");
            }
            return true;
        }
        r.FaceTowards(g.transform.position, dt);
        if (Time.time >= _nextDrum)
        {
            // Drums come every 1.5 s, so eight of them end the lure about 10.5 s after the first.
            _nextDrum = Time.time + 1.5f;
            _drums++;
            // Every client hears the drum; from the second one on the Keeper is sent over to look.
            RoundManager.Instance.PlayAudibleNoise(me, 30f, 0.9f);
            Net.SendFight(new Msg { Op = Op.Drum, V = me });
            if (_drums >= 2) Net.SendFight(new Msg { Op = Op.Investigate, Id = g.NetworkObjectId, V = me });
            if (_drums == 2) Plugin.Log.LogInfo($"Rocky: drums on his shell; the Keeper ({gd:0} m) turns to look.");
        }
        if (_drums >= 8)
        {
            NextLure[g.NetworkObjectId] = Time.time + 10f;
            Lures++;
            Plugin.Log.LogInfo("Rocky: drummed 8 times; back to the crew.");
            _plan = Plan.None;
            _ai = null;
        }
        return true;
    }

    // ---------- Cling (the Forest Keeper's ankle) ----------

    private static bool DoCling(Rocky r, float dt)
    {
        var g = (ForestGiantAI)_ai;
        var me = r.transform.position;
        var at = g.transform.position;
        // A _clingAt earlier than this plan's start means he hasn't caught the ankle yet, so he is
        // still in the chase phase.
        if (_clingAt <= 0f || _clingAt < _since)
        {
            if (g.currentBehaviourStateIndex != 1 || g.inSpecialAnimationWithPlayer != null)
            {
                Abort("the Keeper stopped chasing");
                return false;
            }
            if (Vector3.Distance(Flat(me), Flat(at)) < 2.8f)
            {
                _clingAt = Time.time;
                Clings++;
                Plugin.Log.LogInfo("Rocky: hangs on to the Keeper's ankle; it slows to half speed for 8 s.");
                // The slow caps the Keeper's agent speed at 3.5 for 8 s. CapSpeed applies the cap
                // on the owner.
                Net.SendFight(new Msg { Op = Op.Slow, Id = g.NetworkObjectId, A = 8f, B = 3.5f });
                return true;
            }
            if (Time.time - _since > 7f)
            {
                Abort("couldn't catch the Keeper");
                return false;
            }
            r.WalkTo(at, Plugin.RunSpeed.Value * 1.15f, dt);
            return true;
        }
        // hanging on beside its ankle, to the right and a little forward; he lets go after 8 s,
        // or at once if it grabs someone or changes state.
        var perch = at + g.transform.right * 0.9f + g.transform.forward * 0.2f;
        r.Pin(perch, g.transform.forward);
        bool grabbing = g.inSpecialAnimationWithPlayer != null;
        if (Time.time - _clingAt >= 8f || grabbing || g.currentBehaviourStateIndex == 2)
        {
            Trips++;
            Plugin.Log.LogInfo(grabbing ? "Rocky: the Keeper grabbed someone; he lets go (the shout frees them)." :
                "Rocky: trips the Keeper (4 s stun) and lets go.");
            if (!grabbing) Net.SendFight(new Msg { Op = Op.Stun, Id = g.NetworkObjectId, A = 4f });
            // Sending a zero-length window with a cap of 99 ends the slow: the entry expires at
            // once, and CapSpeed removes it on its next call.
            Net.SendFight(new Msg { Op = Op.Slow, Id = g.NetworkObjectId, A = 0f, B = 99f });
            r.Unpin();
            _plan = Plan.None;
            _ai = null;
            // After freeing a grabbed player he returns false, handing his steering straight back
            // to following.
            return !grabbing;
        }
        return true;
    }

    /// <summary>Host: set the mine off when the lured Keeper steps on it; drop the watch once it's gone or timed out.</summary>
    private static void WatchMine()
    {
        if (_mineWatch == null) return;
        var (giant, mine, until) = _mineWatch.Value;
        if (giant == null || giant.isEnemyDead || mine == null || mine.hasExploded || Time.time > until || !Plugin.KeeperMines.Value)
        {
            _mineWatch = null;
            return;
        }
        var mp = mine.transform.position;
        // The mine goes off only when the Keeper is within 2.5 m of it on the ground plane, no
        // player is within 7 m, and Rocky himself is at least 6.5 m away.
        if (Vector3.Distance(Flat(giant.transform.position), Flat(mp)) > 2.5f) return;   // not on it yet
        // not with the crew close to it
        if (NearestCrew(Crew(), mp) < 7f) return;
        var me = Rocky.Instance;
        if (me != null && Vector3.Distance(me.transform.position, mp) < 6.5f) return;
        Plugin.Log.LogInfo("Rocky: the Keeper steps on the landmine he led it to.");
        Kills++;
        mine.ExplodeMineServerRpc();
        _mineWatch = null;
    }

    /// <summary>Re-assert the capped speed while the slow window is up (the giant sets its own on behaviour transitions).</summary>
    internal static void CapSpeed(ForestGiantAI g)
    {
        if (!g.IsOwner || g.agent == null) return;
        if (!Slowed.TryGetValue(g.NetworkObjectId, out var s)) return;
        // Expired entries are removed here, so the cap stops applying on its own once the window
        // has passed.
        if (Time.time > s.Until) { Slowed.Remove(g.NetworkObjectId); return; }
        if (g.agent.speed > s.Cap) g.agent.speed = s.Cap;
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
}
