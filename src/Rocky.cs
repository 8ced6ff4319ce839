using System;
using System.Linq;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace RockyCompanion
{
    /// <summary>The rock creature's body. He walks his path, steps up onto
    /// ledges, climbs walls and hops gaps. A gap that is too wide makes him warp
    /// across. His shape lives in <see cref="Legs"/>. There is one per game, and
    /// he runs on every client. <see cref="LastState"/> is the latest frame from
    /// the host, set by <see cref="Net"/>.</summary>
    internal sealed class Rocky : MonoBehaviour
    {
        public static Rocky Instance { get; private set; }
        public static Net.State LastState;
        public static bool HasState;

        public Mode Mode { get; private set; }
        public ulong Target { get; private set; }
        /// <summary>True unless he's asleep or knocked out.</summary>
        public bool IsAwake => Mode != Mode.Sleep && Mode != Mode.Out;

        private float _size;
        /// <summary>How tall his shell stands above his body.</summary>
        private float _shellTop = 0.7f;
        private Legs _legs;
        private readonly Senses _senses = new Senses();
        private AudioSource _voice;
        private AudioSource _loud;

        // click target, rig and place in the ship
        private InteractTrigger _trigger;
        private Transform _body;
        private bool _inShip;
        private Vector3 _shipLocal;
        private float _shipYaw;

        // host-only movement
        private Vector3[] _path;
        private int _corner;
        private float _nextPath;
        private float _badPath;
        private float _stuck;
        private float _sideTime;
        private float _nextSend;
        private float _mournUntil;
        private float _nextSad;
        private float _nextHum;
        private bool _moving;
        private bool _noMesh;
        private bool _wasDifferentSide;
        private ushort _warps;
        private Vector3 _lastPos;
        // how the current jump moves, so the legs match it
        private bool _hopping;
        private Vector3 _hopFrom;
        private Vector3 _hopTo;
        private float _hopT0;
        private float _hopDur;
        private float _hopArc;
        private byte _move;
        private int _hops;
        private readonly List<Vector3> _trail = new List<Vector3>();
        /// <summary>
        /// No client has this id, so the first player recorded claims the trail.
        /// </summary>
        private ulong _trailOf = ulong.MaxValue;
        private ushort _seenWarps;
        /// <summary>
        /// -1 means no door has been chosen.
        /// </summary>
        private int _playerDoorId = -1;
        private Vector3 _smoothVel;
        private float _rearUntil;
        private float _bumpUntil;
        private float _rear;
        private bool _pinned;
        private readonly List<ulong> _carryIds = new List<ulong>();

        // carried: where he sits against the carrier, behind and below the upper spine
        private const float CarryBack = 0.42f;
        private const float CarryDrop = -0.55f;

        // climbing speed, and the widest and highest gap he hops before warping over it
        private const float ClimbSpeed = 3f;
        private const float MaxGap = 7f;
        private const float MaxGapRise = 2f;
        private static List<EntranceTeleport> _doors;
        private static float _doorsAt = -100;
        private const float VoiceLevel = 0.85f;

        // Where he sleeps in the ship, in ship space. It is the floor spot with
        // the most room around it, away from doors and spawns. It is chosen once
        // (see SleepWorld).
        private static Vector3? _sleepLocal;
        private static Vector3? _roomSig;

        public static void Spawn()
        {
            // This does nothing while he exists or before the model is loaded.
            if (Instance != null || Assets.Model == null) return;
            Instance = new GameObject("RockyCompanion.Rocky").AddComponent<Rocky>();
        }

        public static void Despawn()
        {
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = null;
            HasState = false;
            // The next spawn chooses its sleep spot again, in the room it finds.
            _sleepLocal = null;
            _roomSig = null;
            Fend.Reset();
            Tactics.Reset();
            Fight.Reset();
            Voice.Reset();
            Carry.ResetAll();
        }


        // ------------------------------------------------------------------ set-up

        private void Start()
        {
            StartOfRound sor = StartOfRound.Instance;
            _size = Mathf.Clamp(Plugin.Size.Value, 0.3f, 2f);

            // He starts out asleep at his spot in the ship.
            PlaceAtSleepSpot(sor);
            // Starting from his placed position keeps the first speed check from seeing a jump.
            _lastPos = transform.position;

            // The model is scaled to his configured size.
            GameObject model = Instantiate(Assets.Model, transform);
            model.name = "Model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * _size;
            model.SetActive(true);
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
            {
                r.gameObject.layer = 0;
            }

            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            Transform Find(string n) => all.FirstOrDefault(t => t.name == n);
            Transform body = Find("Body");
            _body = body;
            MeasureShell(model, all);
            Transform[] upper = Enumerable.Range(0, 5).Select(i => Find("Upper" + i)).ToArray();
            Transform[] lower = Enumerable.Range(0, 5).Select(i => Find("Lower" + i)).ToArray();
            Transform[] tip = Enumerable.Range(0, 5).Select(i => Find("Tip" + i)).ToArray();
            // Five each of Upper, Lower and Tip, numbered 0–4, plus Body are needed. Without them
            // _legs stays null and LateUpdate stops after the fight and carry ticks.
            if (body == null || Enumerable.Concat(Enumerable.Concat(upper, lower), tip).Any(t => t == null))
            {
                Plugin.Log.LogError("Rocky: the model's rig is incomplete; his legs won't move.");
            }
            else
            {
                _legs = new Legs(transform, body, upper, lower, tip) { Scale = _size, RunSpeed = Plugin.RunSpeed.Value };
                if (Plugin.VerboseLog.Value) _legs.GripLog = m => Plugin.Log.LogInfo(m);
                _legs.Reset();
            }

            AudioMixerGroup mixer = GameNetworkManager.Instance?.localPlayerController?.movementAudio?.outputAudioMixerGroup;
            _voice = MakeSource(mixer, range: 28f);
            _loud = MakeSource(mixer, range: 45f);

            // The click target is a trigger box around his shell, on the interactable layer.
            GameObject clickTarget = new GameObject("RockyInteract");
            clickTarget.transform.SetParent(transform, false);
            int layer = LayerMask.NameToLayer("InteractableObject");
            // If that layer name doesn't exist, layer 9 is used.
            clickTarget.layer = layer >= 0 ? layer : 9;
            clickTarget.tag = "InteractTrigger";
            BoxCollider box = clickTarget.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.75f * _size, 0f);
            box.size = new Vector3(1.1f, 0.8f, 1.1f) * _size;

            _trigger = clickTarget.AddComponent<InteractTrigger>();
            _trigger.hoverTip = "Fist bump : [E]";
            _trigger.disabledHoverTip = "Asleep until you land";
            _trigger.interactable = false;
            _trigger.oneHandedItemAllowed = true;
            _trigger.twoHandedItemAllowed = true;
            _trigger.interactCooldown = true;
            _trigger.cooldownTime = 0.6f;
            // Every event field gets its own empty instance, so none of them is null.
            _trigger.onInteract = new InteractEvent();
            _trigger.onInteractEarly = new InteractEvent();
            _trigger.onInteractEarlyOtherClients = new InteractEvent();
            _trigger.onStopInteract = new InteractEvent();
            _trigger.onCancelAnimation = new InteractEvent();
            _trigger.holdingInteractEvent = new InteractEventFloat();
            // Only the local player's own click goes to the host.
            _trigger.onInteract.AddListener(p =>
            {
                PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
                if (me == null || p == null || p != me) return;   // own client only
                Net.RequestInteract(TriggerAct(me));
            });
            FindHoverIcon();

            Plugin.Log.LogInfo($"Rocky: spawned ({(Net.IsHost ? "host" : "client")}) at {transform.position}.");
        }

        private AudioSource MakeSource(AudioMixerGroup mixer, float range)
        {
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = range;
            src.dopplerLevel = 0f;
            src.outputAudioMixerGroup = mixer;
            return src;
        }

        private void FindHoverIcon()
        {
            if (_trigger == null || _trigger.hoverIcon != null) return;
            // This is searched each frame until some other trigger with an icon exists.
            InteractTrigger other = FindObjectsOfType<InteractTrigger>()
                .FirstOrDefault(t => t != _trigger && t.hoverIcon != null);
            if (other != null)
            {
                _trigger.hoverIcon = other.hoverIcon;
                _trigger.disabledHoverIcon = other.disabledHoverIcon;
            }
        }

        private void OnDestroy()
        {
            // A newer instance isn't cleared by an older one's destruction.
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------------ ticks

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null) return;
            float dt = Time.deltaTime;

            if (Net.IsHost) HostTick(sor, dt);
            else ClientTick(sor);

            if (_trigger != null)
            {
                FindHoverIcon();
                PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
                // Clicks are off while he sleeps, is out, or is carried.
                _trigger.interactable = IsAwake && Mode != Mode.Carried;
                _trigger.disabledHoverTip = Mode == Mode.Out ? "Knocked out until the ship leaves" : "Asleep until you land";
                _trigger.hoverTip = me == null ? "" :
                    (TriggerAct(me) == Net.Act.Stay ? "Stay here : [E]" :
                     TriggerAct(me) == Net.Act.PickUp ? "Pick up Rocky : [E]" : "Fist bump : [E]")
                    + (IsAwake ? Carry.HoverLine(me) : "");
            }

            // His senses and the ghost check run only while the ship is down.
            bool shipDown = sor.shipHasLanded && !sor.inShipPhase;
            if (IsAwake && shipDown)
            {
                _senses.Update(this);
                Fend.LocalGhost(this);
            }

            // While asleep he hums to himself every several seconds.
            if (Mode == Mode.Sleep && Time.time > _nextHum)
            {
                // He hums every 7–11 s, times Voice.Scale.
                _nextHum = Time.time + UnityEngine.Random.Range(7f, 11f) * Voice.Scale;
                PlayLocal("sleep", UnityEngine.Random.Range(0, int.MaxValue), 0.35f, false, _voice);
                Voice.NoteLocal(true);
            }
        }

        private void LateUpdate()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;

            if (Mode == Mode.Carried)
            {
                // The pose is set again here, after every Update, so he keeps up with the
                // carrier's movement this frame.
                PlayerControllerB p = PlayerById(sor, Target);
                if (p != null)
                {
                    CarryPose(p, out Vector3 pos, out Quaternion rot);
                    transform.SetPositionAndRotation(pos, rot);
                }
            }

            Fight.LateTick(this);
            Carry.LateTick(this);
            if (_legs == null) return;

            // How high he rears this frame. He rears fully while shouting or
            // tossed, a little for a bump, and partly while holding a fight. It
            // eases up and down so it doesn't twitch.
            bool rearing = Time.time < _rearUntil;
            bool bumping = Time.time < _bumpUntil;
            float targetRear = rearing ? 1f : bumping ? 0.4f : Fight.Holding ? 0.55f : 0f;
            // He rises at 5 per second and settles at 2. A full rear takes 0.2 s to reach and 0.5
            // s to drop.
            _rear = Mathf.MoveTowards(_rear, targetRear,
                Time.deltaTime * (targetRear > _rear ? 5f : 2f));
            _legs.Rear = _rear;

            // While carried his legs take the curled pose and grip the carrier.
            _legs.Move = Mode == Mode.Carried ? (byte)4 : _move;
            if (Mode == Mode.Carried)
            {
                PlayerControllerB p = PlayerById(sor, Target);
                if (p != null)
                {
                    // He faces the way his carrier does.
                    Vector3 face = p.transform.forward;
                    face.y = 0f;
                    face = face.sqrMagnitude > 0.0001f ? face.normalized : Vector3.forward;
                    _legs.GripFwd = face;
                    // In Unity's left-handed axes, up × forward gives the carrier's right.
                    _legs.GripRight = Vector3.Cross(Vector3.up, face);
                    _legs.GripSpine = p.upperSpine != null
                        ? p.upperSpine.position
                        : p.transform.position + Vector3.up * (p.isCrouching ? 1.0f : 1.5f);
                }
            }

            bool flat = Mode == Mode.Sleep || Mode == Mode.Out;
            // Asleep or knocked out, he settles low and folds his legs. Awake, he stands back up.
            _legs.Crouch = Mathf.MoveTowards(_legs.Crouch,
                flat ? Mathf.Max(0f, _legs.Clearance - 0.03f) : 0f, Time.deltaTime * (flat ? 0.35f : 0.9f));
            _legs.Fold = Mathf.MoveTowards(_legs.Fold, flat ? 1f : 0f, Time.deltaTime * (flat ? 0.6f : 1.6f));

            if (_inShip && (!sor.shipHasLanded || sor.shipIsLeaving)) _legs.Reset();   // airborne once the ship lifts

            _legs.Update(Time.deltaTime);
        }

        // ------------------------------------------------------------------ host: movement

        private void HostTick(StartOfRound sor, float dt)
        {
            Transform ship = sor.elevatorTransform;

            // His sleep spot is chosen once. If the room's size or place in the
            // ship changes, the spot is dropped and chosen again. If he's asleep
            // in the ship right then, he moves to the new spot at once.
            Vector3 sig = sor.shipInnerRoomBounds != null
                ? sor.shipInnerRoomBounds.bounds.size + ship.InverseTransformPoint(sor.shipInnerRoomBounds.bounds.center)
                : Vector3.zero;
            if (_sleepLocal.HasValue && _roomSig.HasValue && (sig - _roomSig.Value).sqrMagnitude > 0.01f)
            {
                _sleepLocal = null;
                Plugin.Log.LogInfo("Rocky: the ship's room changed; finding a new sleep spot.");
                if (Mode == Mode.Sleep && _inShip)
                {
                    PlaceAtSleepSpot(sor);
                    _legs?.Reset();
                }
            }
            _roomSig = sig;

            bool landed = sor.shipHasLanded && !sor.shipIsLeaving && !sor.inShipPhase;

            // Ship takes off: back to sleep where he is (put down if we were carried)
            if ((sor.inShipPhase || sor.shipIsLeaving) && Mode != Mode.Sleep)
            {
                Carry.HostDropAll(null);
                Mode = Mode.Sleep;
                _path = null;
                if (!_inShip || Vector3.Distance(transform.position, SleepWorld(sor)) > 1.5f)
                {
                    PlaceAtSleepSpot(sor);
                    _warps++;
                    _legs?.Reset();
                }
                Net.Say("sleep", Kind.Chatter);
            }
            else if (landed && Mode == Mode.Sleep)
            {
                Mode = Mode.Idle;
                // Each landing resets Tactics.Hp to 100.
                Tactics.Hp = 100f;   // morning: back to full health
                Net.Say("wake", Kind.Chatter);
            }

            // MoveTowards sets this again on each tick it runs.
            _moving = false;
            // Lifting off or falling asleep ends a jump that is still going.
            if (!landed || Mode == Mode.Sleep)
            {
                if (_hopping) EndHop();
            }
            // The hop is advanced before the mode logic. While a hop runs, Follow, Mourn and
            // HostCarried don't run and _moving stays false.
            if (_hopping) AdvanceHop();   // mid-jump, he goes where he jumped to
            if (landed)
            {
                // Idle, Stay and Out have no case here, so he stands still.
                if (!_hopping) switch (Mode)
                {
                    case Mode.Follow: Follow(sor, dt); break;
                    case Mode.Mourn: Mourn(sor, dt); break;
                    case Mode.Carried: HostCarried(sor); break;
                }

                // Host-side carrying, fending, tactics and fights.
                Carry.HostTick(this);
                Fend.HostUpdate(this);
                Tactics.HostUpdate(this, dt);
                Fight.HostUpdate(this);
            }

            if (Mode == Mode.Carried)
            {
                PlayerControllerB p = PlayerById(sor, Target);
                if (p != null)
                {
                    CarryPose(p, out Vector3 pos, out Quaternion rot);
                    transform.SetPositionAndRotation(pos, rot);
                }
                // Carried: keep track of whether he's inside the ship.
                _inShip = sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(transform.position);
                _shipLocal = ship.InverseTransformPoint(transform.position);
                _shipYaw = Mathf.DeltaAngle(ship.eulerAngles.y, transform.eulerAngles.y);
            }
            else if (_inShip && !landed)
            {
                // Riding the ship: he stays where he stands on it.
                transform.position = ship.TransformPoint(_shipLocal);
                transform.rotation = Quaternion.Euler(0f, ship.eulerAngles.y + _shipYaw, 0f);
            }
            else
            {
                // Standing, he is tested 0.4 m up, so a point at his feet on the floor still falls
                // inside the bounds.
                _inShip = sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(transform.position + Vector3.up * 0.4f);
                _shipLocal = ship.InverseTransformPoint(transform.position);
                _shipYaw = Mathf.DeltaAngle(ship.eulerAngles.y, transform.eulerAngles.y);
            }

            // Stuck detection: wants to move, path ahead, but not getting there
            float speedNow = Flat(transform.position - _lastPos).magnitude / Mathf.Max(dt, 0.0001f);
            _lastPos = transform.position;
            // Stuck means wanting to move at under 0.3 m/s for over 4 s. Only Follow warps for it.
            if (_moving && speedNow < 0.3f) _stuck += dt; else _stuck = 0f;
            if (_stuck > 4f && Mode == Mode.Follow)
            {
                PlayerControllerB target = PlayerById(sor, Target);
                if (target != null)
                {
                    Plugin.Log.LogInfo("Rocky: stuck, warping to the player.");
                    WarpBehind(target);
                }
            }

            // Broadcast
            if (Time.time >= _nextSend)
            {
                // The state goes out ten times a second.
                _nextSend = Time.time + 0.1f;
                Carry.HostIds(_carryIds);
                Net.SendState(new Net.State
                {
                    Items = _carryIds,
                    Mode = (byte)Mode,
                    Target = Target,
                    InShip = _inShip,
                    Pos = _inShip ? _shipLocal : transform.position,
                    Yaw = _inShip ? _shipYaw : transform.eulerAngles.y,
                    Warps = _warps,
                    Move = _move
                });
            }
        }

        /// <summary>A player's click on him, handled on the host.</summary>
        public void HostInteract(ulong sender, Net.Act act = Net.Act.Auto)
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB p = sor != null ? PlayerById(sor, sender) : null;
            // A dead player's click is ignored. So is any click while he sleeps or is knocked out.
            if (p == null || p.isPlayerDead || !IsAwake) return;

            if (Mode == Mode.Carried)
            {
                // Only his carrier gets him down. A PickUp from the carrier also puts him down.
                if (Target == sender && (act == Net.Act.PutDown || act == Net.Act.PickUp)) PutDown(p);
                return;   // only his carrier can put him down
            }
            if (act == Net.Act.PutDown) return;   // nothing to put down
            if (act == Net.Act.PickUp)
            {
                // A running hop would keep moving him, so it ends before he is carried.
                if (_hopping) EndHop();
                Mode = Mode.Carried;
                Target = sender;
                _path = null;
                Net.Say("bump", Kind.Reply);   // he's up for the ride
                Plugin.Log.LogInfo($"Rocky: picked up by {p.playerUsername}.");
                return;
            }
            // Bump always starts following. Auto starts following unless he already follows this
            // player, and then it tells him to stay.
            if (act == Net.Act.Bump || (act == Net.Act.Auto && (Mode != Mode.Follow || Target != sender)))
            {
                StartFollow(p, sender);
            }
            else if (Mode == Mode.Follow && Target == sender)
            {
                Mode = Mode.Stay;
                Net.Say("stay", Kind.Reply);
                Plugin.Log.LogInfo($"Rocky: stays (asked by {p.playerUsername}).");
            }
            else
            {
                StartFollow(p, sender);
            }
        }

        /// <summary>Turns him toward a point without moving him.</summary>
        internal void FaceTowards(Vector3 at, float dt) => Face(at, dt);

        /// <summary>Moves him toward a point along a path, running or walking.
        /// If there's no way through, he warps behind <paramref name="p"/>.</summary>
        internal void WalkTo(Vector3 goal, float speed, float dt, PlayerControllerB p = null)
            => MoveTowards(goal, speed, dt, p);

        /// <summary>Puts him somewhere and holds him there. There is no pathing
        /// and no stuck detection until he is unpinned.</summary>
        internal void Pin(Vector3 at, Vector3 face)
        {
            if (_hopping) EndHop();
            _pinned = true;
            // He stands on the ground under that point.
            at.y = GroundY(at, at.y);
            transform.position = at;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face);
            _lastPos = at;
            _path = null;
            _stuck = 0f;
        }

        internal void Unpin()
        {
            // Back on the ground where he stands, and pathing again.
            if (_pinned) PlaceDown(transform.position, transform.forward);
            _pinned = false;
        }

        /// <summary>He rears up for a moment.</summary>
        internal void Toss()
        {
            _rearUntil = Time.time + 0.5f;
        }

        /// <summary>He takes a short bump pose.</summary>
        internal void Drum() => _bumpUntil = Time.time + 0.45f;

        /// <summary>Knocks him out until the ship leaves.</summary>
        internal void KnockOut()
        {
            if (Mode == Mode.Out) return;
            if (_hopping) EndHop();
            Carry.HostDropAll(null);
            Mode = Mode.Out;
            _path = null;
            Net.Say("sad", Kind.Alert);
            Plugin.Log.LogInfo("Rocky: knocked out until the ship leaves.");
        }

        private void StartFollow(PlayerControllerB p, ulong id)
        {
            Mode = Mode.Follow;
            Target = id;
            _path = null;
            _nextPath = 0f;
            Net.Say("bump", Kind.Reply);
            Plugin.Log.LogInfo($"Rocky: fist bump, now follows {p.playerUsername}.");
        }

        /// <summary>What a click on him will do, by this client's own judgement.
        /// A crouching player bumps fists with him, or tells him to stay if he
        /// already follows them. A standing player picks him up.</summary>
        private Net.Act TriggerAct(PlayerControllerB me)
        {
            // Crouching, a click bumps fists, or tells him to stay if he follows this player.
            // Standing, it is always PickUp, which from his carrier puts him down.
            if (me.isCrouching) return (Mode == Mode.Follow && Target == me.actualClientId) ? Net.Act.Stay : Net.Act.Bump;
            return Net.Act.PickUp;
        }

        // ------------------------------------------------------------------ host: carried

        /// <summary>Is he being carried by this player?</summary>
        public bool CarriedBy(PlayerControllerB p)
            => p != null && Mode == Mode.Carried && Target == p.actualClientId;

        /// <summary>True while he's inside the ship.</summary>
        public bool InShip => _inShip;

        /// <summary>His current scale (a config value read at spawn, the same on every client).</summary>
        public float Size => _size;

        /// <summary>The top of his shell in world space, where things get put on him.</summary>
        public Vector3 ShellTop =>
            (_body != null ? _body.position : transform.position + Vector3.up * 0.5f * _size)
            + Vector3.up * _shellTop;

        /// <summary>True when this player hovers over him, or looks at his click
        /// target from within reach.</summary>
        public bool LookedAtBy(PlayerControllerB p)
        {
            if (p == null || _trigger == null) return false;
            if (p.hoveringOverTrigger == _trigger) return true;

            Camera cam = p.gameplayCamera;
            if (cam == null) return false;
            Collider c = _trigger.GetComponent<Collider>();
            // A little beyond the player's normal reach.
            return c != null && c.Raycast(new Ray(cam.transform.position, cam.transform.forward), out _, p.grabDistance + 0.5f);
        }

        /// <summary>Measures how tall his shell is, once, from the model's
        /// renderers. The legs and skinned meshes are skipped. If the result
        /// looks wrong, the default stays.</summary>
        private void MeasureShell(GameObject model, Transform[] all)
        {
            if (_body == null) return;
            HashSet<Transform> rig = new HashSet<Transform>(
                all.Where(t => t.name.StartsWith("Upper") || t.name.StartsWith("Lower") || t.name.StartsWith("Tip")));
            float top = float.MinValue;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
            {
                bool onLeg = false;
                // A renderer under any leg bone, up to the model root, belongs to the legs and is
                // left out.
                for (Transform t = r.transform; t != null && t != model.transform; t = t.parent)
                {
                    if (rig.Contains(t)) { onLeg = true; break; }
                }
                if (!onLeg && !(r is SkinnedMeshRenderer))
                {
                    top = Mathf.Max(top, r.bounds.max.y);
                }
            }
            if (top > float.MinValue)
            {
                float h = top - _body.position.y;
                // The measured height is kept only between 5 cm and 2 × size + 0.5 m (2.5 m at
                // size 1), less 2 cm. Otherwise the 0.7 m default stays.
                if (h > 0.05f && h < 2f * _size + 0.5f) _shellTop = h - 0.02f;
            }
            Plugin.Log.LogInfo($"Rocky: shell top {_shellTop:0.00} m above his body (item carrying).");
        }

        /// <summary>Where he sits on whoever carries him.</summary>
        private static void CarryPose(PlayerControllerB p, out Vector3 pos, out Quaternion rot)
        {
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            // Just behind and below their upper spine, facing the way they face.
            Vector3 chest = p.upperSpine != null ? p.upperSpine.position
                                                 : p.transform.position + Vector3.up * (p.isCrouching ? 1.0f : 1.5f);
            // Without a spine bone, a standing carrier's chest is 1.5 m up. He then sits 0.42 m
            // behind and 0.95 m above their feet.
            pos = chest - fwd * CarryBack + Vector3.up * CarryDrop;
            rot = Quaternion.LookRotation(fwd);
        }

        private void HostCarried(StartOfRound sor)
        {
            PlayerControllerB p = PlayerById(sor, Target);
            // If the carrier is gone, uncontrolled or dead, he is set down at the body if there is
            // one, otherwise where he is.
            if (p == null || !p.isPlayerControlled || p.isPlayerDead)
            {
                Vector3 at = p != null && p.deadBody != null ? p.deadBody.transform.position
                                                             : transform.position;
                PlaceDown(at, transform.forward);
                if (p != null && p.isPlayerDead && p.deadBody != null)
                {
                    Mode = Mode.Mourn;
                    _mournUntil = Time.time + 60f;
                    _nextSad = 0f;
                    Plugin.Log.LogInfo($"Rocky: {p.playerUsername} died carrying him; he mourns.");
                }
                else NextTarget(sor);
                return;
            }

            CarryPose(p, out Vector3 pos, out Quaternion rot);
            transform.SetPositionAndRotation(pos, rot);
        }

        private void PutDown(PlayerControllerB p)
        {
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            PlaceDown(p.transform.position + fwd * 1.2f, fwd);
            StartFollow(p, p.actualClientId);   // back on his feet, right at their heels
            Plugin.Log.LogInfo($"Rocky: put down by {p.playerUsername}.");
        }

        /// <summary>Puts him down at a spot, snapped onto the navmesh at floor
        /// height.</summary>
        private void PlaceDown(Vector3 at, Vector3 face)
        {
            RoundManager rm = RoundManager.Instance;
            Vector3 spot = at;
            if (rm != null)
            {
                // The navmesh point is searched within 2.5 m. If none is found, the raw spot is
                // used.
                Vector3 on = rm.GetNavMeshPosition(at, default, 2.5f, -1);
                if (rm.GotNavMeshPositionResult) spot = on;
            }
            // His feet on the floor.
            spot.y = GroundY(spot, spot.y);
            transform.position = spot;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face);
            _lastPos = spot;
            _path = null;
            _stuck = 0f;
            // The warp count rises so clients snap to the new spot rather than slide.
            _warps++;
            _legs?.Reset();
        }

        // ------------------------------------------------------------------ host: follow / sleep / mourn

        private void Follow(StartOfRound sor, float dt)
        {
            PlayerControllerB p = PlayerById(sor, Target);
            if (p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                // Target died: mourn at their body when there is one
                if (p != null && p.isPlayerDead && p.deadBody != null)
                {
                    Mode = Mode.Mourn;
                    _mournUntil = Time.time + 60f;
                    _nextSad = 0f;
                    Plugin.Log.LogInfo($"Rocky: {p.playerUsername} died; he goes to the body.");
                    return;
                }
                NextTarget(sor);
                return;
            }

            Vector3 me = transform.position;
            Vector3 to = p.transform.position;

            bool meInside = me.y < -80f;     // the facility is far below the ship
            bool pInside = p.isInsideFactory;
            if (meInside != pInside)
            {
                // The door is chosen once, when the two sides first differ. Its entrance id pairs
                // the door on his side (myDoor) with the one on the player's side (jump).
                if (!_wasDifferentSide)
                {
                    _wasDifferentSide = true;
                    _sideTime = 0f;
                    EntranceTeleport door = NearestDoor(to, outsideDoor: !pInside);
                    _playerDoorId = door != null ? door.entranceId : -1;
                }
                _sideTime += dt;
                var doors = Doors();
                EntranceTeleport myDoor = doors.FirstOrDefault(d => d.entranceId == _playerDoorId && d.isEntranceToBuilding == !meInside);
                EntranceTeleport jump = doors.FirstOrDefault(d => d.entranceId == _playerDoorId && d.isEntranceToBuilding == !pInside);
                float toDoor = myDoor != null ? Vector3.Distance(me, myDoor.entrancePoint.position) : 0f;
                bool atIt = _path != null && _path.Length > 0 && Flat(_path[_path.Length - 1] - me).magnitude < 0.6f;
                // He warps instead of walking when there is no matching door pair, after 6 s
                // apart, within 2.5 m of his door, or within 5 m with his path's end reached.
                if (myDoor == null || jump == null || _sideTime > 6f || toDoor < 2.5f || toDoor < 5f && atIt)
                {
                    // can't use a door (or is past it): last resort, get to their side
                    if (jump != null) WarpTo(jump.entrancePoint.position);
                    else WarpBehind(p);
                    _wasDifferentSide = false;
                    return;
                }
                MoveTowards(myDoor.entrancePoint.position, Plugin.RunSpeed.Value, dt, p);
                return;
            }
            _wasDifferentSide = false;
            RecordTrail(p);

            float distance = Vector3.Distance(me, to);
            // He warps beyond the configured catch-up distance, but never closer than 10 m.
            if (distance > Mathf.Max(10f, Plugin.CatchUpDistance.Value))
            {
                WarpBehind(p);
                return;
            }

            // A fight or a tactic may steer him instead.
            if (Fight.HostSteer(this, p, dt)) return;
            if (Tactics.HostSteer(this, p, dt)) return;

            float stopAt = Mathf.Max(1.2f, Plugin.FollowDistance.Value);
            // This gap gives him room to settle. With a follow distance of 2 m he stops inside 2
            // m, and once stopped he only moves again beyond 3 m.
            if (distance < stopAt || (distance < stopAt + 1f && _path == null))
            {
                _path = null;
                Face(to, dt);
                return;
            }
            // He runs when he's far behind and no dogs are near. Otherwise he walks.
            float speed = (distance > 10f && !Tactics.DogsNear) ? Plugin.RunSpeed.Value : Plugin.WalkSpeed.Value;
            MoveTowards(to, speed, dt, p);
        }

        private void Mourn(StartOfRound sor, float dt)
        {
            PlayerControllerB p = PlayerById(sor, Target);
            DeadBodyInfo body = p != null ? p.deadBody : null;
            if (body == null || Time.time > _mournUntil)
            {
                NextTarget(sor);
                return;
            }
            Vector3 b = body.transform.position;

            // If he and the body are on different sides of the -80 m line, or more than 40 m
            // apart, he warps straight to the body.
            if (b.y < -80f != transform.position.y < -80f || Vector3.Distance(b, transform.position) > 40f)
            {
                WarpTo(b);
                return;
            }
            // No player is passed in, so a bad path never warps him while mourning.
            if (Vector3.Distance(b, transform.position) > 1.8f) MoveTowards(b, Plugin.WalkSpeed.Value, dt, null);
            else { _path = null; Face(b, dt); }

            if (Time.time > _nextSad)
            {
                // The sad line repeats every 5 s, times Voice.Scale.
                _nextSad = Time.time + 5f * Voice.Scale;
                Net.Say("sad", Kind.Alert);
            }
        }

        private void NextTarget(StartOfRound sor)
        {
            PlayerControllerB next = sor.allPlayerScripts
                .Where(x => x != null && x.isPlayerControlled && !x.isPlayerDead)
                .OrderBy(x => Vector3.Distance(x.transform.position, transform.position))
                .FirstOrDefault();
            _path = null;
            if (next == null) { Mode = Mode.Idle; return; }
            Mode = Mode.Follow;
            Target = next.actualClientId;
            Plugin.Log.LogInfo($"Rocky: now follows {next.playerUsername}.");
        }

        // ------------------------------------------------------------------ movement

        private void MoveTowards(Vector3 goal, float speed, float dt, PlayerControllerB p)
        {
            _moving = true;
            if (_path == null || Time.time >= _nextPath)
            {
                _nextPath = Time.time + 0.25f;
                Repath(goal);
                // Each failed repath adds 0.25 and repaths come every 0.25 s. Passing 1.5 takes
                // seven failures in a row, about 1.75 s. With no player given, he never warps from
                // here.
                if (_badPath > 1.5f && p != null)
                {
                    Plugin.Log.LogInfo("Rocky: no path to the player, warping.");
                    WarpBehind(p);
                    return;
                }
            }

            Vector3 pos = transform.position;
            Vector3 next = goal;
            if (_path != null && !_noMesh)
            {
                // Skip the corners he's already reached.
                while (_corner < _path.Length - 1 && Flat(_path[_corner] - pos).magnitude < 0.35f) _corner++;
                next = _path[Mathf.Min(_corner, _path.Length - 1)];
                // Ledges and gaps are only handled on a navmesh path. Off the mesh he walks
                // straight.
                if (TryTraverse(pos, next, p)) return;
            }

            Vector3 step = Flat(next - pos);
            if (step.sqrMagnitude < 0.0001f) return;
            Vector3 move = step.normalized * Mathf.Min(speed * dt, step.magnitude);
            Vector3 to = pos + move;
            // The height follows the fraction of the step taken this frame, then snaps to the
            // floor under the new point.
            float y = Mathf.Lerp(pos.y, next.y, Mathf.Clamp01(move.magnitude / Mathf.Max(step.magnitude, 0.001f)));
            to.y = GroundY(to, y);
            transform.position = to;
            Face(to + step, dt, 300f);
        }

        private void Repath(Vector3 goal)
        {
            bool fromOk = NavMesh.SamplePosition(transform.position, out NavMeshHit from, 2.5f, NavMesh.AllAreas);
            bool toOk = NavMesh.SamplePosition(goal, out NavMeshHit to, 3f, NavMesh.AllAreas);
            _noMesh = !fromOk;
            NavMeshPath nav = new NavMeshPath();
            bool found = fromOk && toOk
                && NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, nav)
                && nav.status != NavMeshPathStatus.PathInvalid && nav.corners.Length > 0;

            float straight = Vector3.Distance(transform.position, goal);
            float length = 0f;
            if (found)
            {
                Vector3[] c = nav.corners;
                for (int k = 1; k < c.Length; k++) length += Vector3.Distance(c[k - 1], c[k]);
            }

            // No path, or a long way round: the player's own footsteps may lead there.
            if ((!found || length > straight * 2f + 6f) && TrailRoute(goal, out Vector3[] route))
            {
                _path = route;
                _corner = 0;
                _badPath = 0f;
                _noMesh = false;
                return;
            }
            // If either end is off the navmesh he heads straight at the goal. _badPath grows only
            // when he is on the mesh and the goal isn't. It resets while he himself is off the
            // mesh, so that case never warps him from here.
            if (!fromOk || !toOk)
            {
                _path = new[] { goal };
                _corner = 0;
                _badPath = fromOk ? _badPath + 0.25f : 0f;
                return;
            }
            if (!found)
            {
                _badPath += 0.25f;
                _path = new[] { goal };
                _corner = 0;
                return;
            }

            Vector3[] corners = nav.corners;
            // A partial path counts as bad only if it ends more than 4 m short of the goal.
            bool fallsShort = nav.status == NavMeshPathStatus.PathPartial
                && Vector3.Distance(corners[corners.Length - 1], goal) > 4f;
            _badPath = fallsShort ? _badPath + 0.25f : 0f;
            _path = corners;
            // Corner 0 is his own sampled start, so he heads for corner 1.
            _corner = corners.Length > 1 ? 1 : 0;
        }

        /// <summary>Remembers where the followed player has walked, as a route of last resort.</summary>
        private void RecordTrail(PlayerControllerB p)
        {
            // The trail belongs to one player. Switching to another clears it.
            if (_trailOf != p.actualClientId)
            {
                _trail.Clear();
                _trailOf = p.actualClientId;
            }
            Vector3 at = p.transform.position;
            if (_trail.Count > 0)
            {
                float gap = Vector3.Distance(_trail[_trail.Count - 1], at);
                // Points are at least 0.7 m apart. With at most 80 kept, the trail covers at least
                // about 55 m.
                if (gap < 0.7f) return;
                if (gap > 5f) _trail.Clear();   // a jump in their position breaks the trail
            }
            _trail.Add(at);
            if (_trail.Count > 80) _trail.RemoveAt(0);
        }

        private bool TrailRoute(Vector3 goal, out Vector3[] route)
        {
            route = null;
            // The trail is only used if it ends within 3 m of the goal, flat distance.
            if (_trail.Count < 2 || Flat(_trail[_trail.Count - 1] - goal).magnitude > 3f) return false;

            Vector3 me = transform.position;
            int start = -1;
            // He only joins the trail within 4 m of where he stands.
            float nearest = 4f;
            for (int k = 0; k < _trail.Count; k++)
            {
                // Points more than 1.5 m above or below him are on another floor and can't be
                // joined.
                if (Mathf.Abs(_trail[k].y - me.y) > 1.5f) continue;
                float d = Flat(_trail[k] - me).magnitude;
                if (d <= nearest)
                {
                    nearest = d;
                    start = k;
                }
            }
            if (start < 0) return false;

            // Join at the latest point that's about as close, so he skips loops.
            for (int k = _trail.Count - 1; k > start; k--)
            {
                if (Mathf.Abs(_trail[k].y - me.y) > 1.5f) continue;
                if (Flat(_trail[k] - me).magnitude <= nearest + 1f)
                {
                    start = k;
                    break;
                }
            }

            List<Vector3> points = _trail.GetRange(start, _trail.Count - start);
            points.Add(goal);
            route = points.ToArray();
            return true;
        }

        private void WarpBehind(PlayerControllerB p)
        {
            RoundManager rm = RoundManager.Instance;
            Vector3 fwd = Flat(p.transform.forward).normalized;
            // The spot is 1.8 m behind the player, snapped to navmesh within 3 m. Failing that,
            // 0.8 m behind, off the mesh.
            Vector3 spot = p.transform.position - fwd * 1.8f;
            Vector3 at = rm != null ? rm.GetNavMeshPosition(spot, default, 3f, -1) : spot;
            if (rm == null || !rm.GotNavMeshPositionResult) at = p.transform.position - fwd * 0.8f;
            WarpTo(at);
        }

        private void WarpTo(Vector3 pos)
        {
            RoundManager rm = RoundManager.Instance;
            if (rm != null)
            {
                Vector3 on = rm.GetNavMeshPosition(pos, default, 3f, -1);
                if (rm.GotNavMeshPositionResult) pos = on;
            }
            transform.position = pos;
            _lastPos = pos;
            _path = null;
            _stuck = 0f;
            _badPath = 0f;
            if (_hopping) EndHop();
            // Every warp resets path, stuck and bad-path counts and ends a hop. The warp count
            // tells clients to snap.
            _warps++;
            _legs?.Reset();
            Net.Say("warp", Kind.Chatter);
            Plugin.Log.LogInfo($"Rocky: warped to {pos}.");
        }

        /// <summary>Handles ledges, walls, gaps and drops on the path just ahead
        /// by starting a hop, a climb or a jump. Returns false when plain walking will do.</summary>
        private bool TryTraverse(Vector3 pos, Vector3 next, PlayerControllerB p)
        {
            int last = _path.Length - 1;
            int from = Mathf.Min(_corner, last);

            // The highest corner close by: a ledge or a wall right in front of him.
            int top = from;
            for (int k = from; k <= last; k++)
            {
                if (Flat(_path[k] - pos).magnitude > 1.2f) break;
                if (_path[k].y > _path[top].y) top = k;
            }
            float rise = Flat(_path[top] - pos).magnitude <= 1.2f ? _path[top].y - pos.y : 0f;
            if (rise > 0.8f)
            {
                int aim = top;
                // If the next corner is under 2 m further on and within 0.6 m of the same height,
                // he aims there. That way he lands on top of the ledge rather than on its lip.
                if (top < last && Flat(_path[top + 1] - _path[top]).magnitude < 2f
                    && Mathf.Abs(_path[top + 1].y - _path[top].y) < 0.6f)
                    aim = top + 1;
                Vector3 land = OnGround(_path[aim], out bool grounded);
                if (!grounded) land = _path[aim];
                if (rise <= 1.6f) StartHop(pos, land, 1, 0.45f, 0.35f);
                else StartHop(pos, land, 2, rise / ClimbSpeed + Flat(land - pos).magnitude / ClimbSpeed + 0.2f, 0f);
                // The target corner is skipped past, so he doesn't turn back toward the ledge
                // after landing.
                _corner = Mathf.Min(aim + 1, last);
                return true;
            }

            Vector3 dir = Flat(next - pos);
            float dist = dir.magnitude;
            if (dist < 0.05f) return false;
            dir /= dist;
            Vector3 probe = pos + dir * Mathf.Min(0.6f, dist);
            // The ray starts 1.7 m above his feet and reaches 5 m down. It finds floors from 1.7 m
            // above him to 3.3 m below.
            bool floor = FloorBelow(probe, pos.y + 1.7f, 5f, out float floorY);

            // A step up just ahead that the path climbs onto: hop up it.
            if (floor && floorY - pos.y > 0.35f && floorY - pos.y <= 1.6f
                && next.y - pos.y > 0.3f && Mathf.Abs(next.y - floorY) < 0.8f)
            {
                Vector3 onto = new Vector3(probe.x, floorY, probe.z) + dir * 0.35f;
                onto.y = FloorBelow(onto, floorY + 0.5f, 1.2f, out float ontoY) ? ontoY : floorY;
                StartHop(pos, onto, 1, 0.45f, 0.35f);
                return true;
            }
            // Floor ahead that is level, or less than 1 m down, is walked. A missing floor or a
            // drop of 1 m or more goes on to the landing search.
            if (floor && pos.y - floorY < 1f) return false;   // ground ahead: just walk

            // A gap or a drop: jump to where the path has ground again.
            if (!FindLanding(pos, from, out Vector3 landing, out int corner)) return false;
            float across = Flat(landing - pos).magnitude;
            float up = landing.y - pos.y;
            // A landing this close and this flat is not worth a jump. The corner is passed and he
            // walks on.
            if (across < 0.6f && Mathf.Abs(up) < 0.5f)
            {
                _corner = Mathf.Min(corner + 1, last);
                return false;
            }
            // Past 7 m across or 2 m up he warps instead of jumping. A drop of any depth is still
            // jumped.
            if (across > MaxGap || up > MaxGapRise)
            {
                Plugin.Log.LogInfo($"Rocky: gap too wide ({across:0.0} m across, {up:0.0} m up), warping over.");
                WarpTo(landing);
                return true;
            }
            float fall = Mathf.Max(0f, -up);
            // Jump time is the longer of a flat-speed time and a free-fall time. For example, 4 m
            // across and 3 m down gives max(0.35 + 0.44, 0.25 + √(6 / 9.8)), which is max(0.79,
            // 1.03), so about 1.03 s.
            float dur = Mathf.Max(0.35f + across / 9f, 0.25f + Mathf.Sqrt(2f * fall / 9.8f));
            // For a long jump the arc grows with distance and with any climb. For example, 4 m
            // across and 3 m down gives 0.5 + 0.48 = 0.98 m of arc. Jumps of 1.5 m or less get a
            // flat 0.25 m.
            float arc = across > 1.5f ? 0.5f + 0.12f * across + Mathf.Max(0f, up) : 0.25f;
            StartHop(pos, landing, 3, dur, arc);
            _corner = Mathf.Min(corner + 1, last);
            return true;
        }

        /// <summary>Walks the path ahead in half-metre steps, up to 8 m, and
        /// looks for the first floor beyond a short gap.</summary>
        private bool FindLanding(Vector3 pos, int from, out Vector3 landing, out int corner)
        {
            landing = default;
            corner = from;
            Vector3 prev = pos;
            float walked = 0f;
            for (int k = from; k < _path.Length; k++)
            {
                Vector3 leg = _path[k] - prev;
                float len = Flat(leg).magnitude;
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.5f));
                for (int s = 1; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    Vector3 at = prev + leg * t;
                    float along = walked + len * t;
                    // The search gives up past 8 m of path, which is more than MaxGap. Too-wide
                    // gaps are then left to plain walking rather than warped over.
                    if (along > 8f) return false;
                    // Floor within the first 0.9 m is the edge he stands on, so it is passed over.
                    // Each sample looks from 0.6 m above the path point to 0.8 m below it.
                    if (along < 0.9f || !FloorBelow(at, at.y + 0.6f, 1.4f, out float floorY)) continue;

                    // He lands a little past the edge, not on it.
                    Vector3 past = at + Flat(leg).normalized * 0.4f;
                    if (len > 0.01f && FloorBelow(past, floorY + 0.5f, 1.2f, out float pastY))
                        at = new Vector3(past.x, pastY, past.z);
                    else
                        at.y = floorY;
                    landing = at;
                    // Returns the index of the path corner whose leg holds the landing. The caller
                    // moves its corner past it.
                    corner = k;
                    return true;
                }
                walked += len;
                prev = _path[k];
            }
            return false;
        }

        private static bool FloorBelow(Vector3 at, float fromY, float depth, out float y)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            if (Physics.Raycast(new Vector3(at.x, fromY, at.z), Vector3.down, out RaycastHit hit, depth, mask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            // With no floor hit, y is the point's own height.
            y = at.y;
            return false;
        }

        private static Vector3 OnGround(Vector3 at, out bool ok)
        {
            ok = FloorBelow(at, at.y + 0.8f, 1.6f, out float y);
            return new Vector3(at.x, y, at.z);
        }

        private void StartHop(Vector3 from, Vector3 to, byte kind, float dur, float arc)
        {
            _hopping = true;
            _hopFrom = from;
            _hopTo = to;
            _hopT0 = Time.time;
            // Hops last at least 0.2 s.
            _hopDur = Mathf.Max(0.2f, dur);
            _hopArc = arc;
            _move = kind;
            _hops++;
            string what = kind == 2 ? "climb"
                : kind == 1 ? "hop up"
                : to.y < from.y - 1f ? "drop" : "jump";
            Plugin.Log.LogInfo($"Rocky: {what} {Flat(to - from).magnitude:0.0} m across, {to.y - from.y:+0.0;-0.0} m, {_hopDur:0.00} s.");
        }

        private void AdvanceHop()
        {
            float t = Mathf.Clamp01((Time.time - _hopT0) / _hopDur);
            Vector3 at;
            if (_move == 2)
            {
                // Climbing: straight up first, then across the top.
                float up = Mathf.Max(0f, _hopTo.y - _hopFrom.y);
                float across = Flat(_hopTo - _hopFrom).magnitude;
                // The share of the time spent going straight up. For example, 3 m up and 1 m
                // across gives 0.75, so he rises for the first 75% and then moves across the top.
                float split = up / Mathf.Max(up + across, 0.001f);
                at = t < split
                    ? new Vector3(_hopFrom.x, Mathf.Lerp(_hopFrom.y, _hopTo.y, t / Mathf.Max(split, 0.001f)), _hopFrom.z)
                    : Vector3.Lerp(new Vector3(_hopFrom.x, _hopTo.y, _hopFrom.z), _hopTo, (t - split) / Mathf.Max(1f - split, 0.001f));
            }
            else
            {
                // Jumping: an arc on top of the line, falling faster on the way down.
                at = Vector3.Lerp(_hopFrom, _hopTo, t);
                // When landing lower, the base height follows t² instead of t. It stays high early
                // and drops faster near the end, like a fall.
                float baseY = _hopTo.y < _hopFrom.y ? Mathf.Lerp(_hopFrom.y, _hopTo.y, t * t) : at.y;
                // 4·t·(1−t) is 0 at both ends and 1 at t = 0.5, so the arc adds exactly _hopArc at
                // mid-jump.
                at.y = baseY + _hopArc * 4f * t * (1f - t);
            }

            Vector3 dir = Flat(_hopTo - _hopFrom);
            if (dir.sqrMagnitude > 0.001f) Face(transform.position + dir, Time.deltaTime, 400f);
            transform.position = at;
            _lastPos = at;
            if (t >= 1f) EndHop();
        }

        private void EndHop()
        {
            _hopping = false;
            _move = 0;
            _path = null;
            _nextPath = 0f;
            _stuck = 0f;
            _lastPos = transform.position;
        }

        /// <summary>How he's moving, for other parts of the mod.</summary>
        public bool Hopping => _hopping;
        public int Hops => _hops;
        public int Warps => _warps;
        private void Face(Vector3 at, float dt, float degPerSec = 200f)
        {
            Vector3 dir = Flat(at - transform.position);
            if (dir.sqrMagnitude < 0.0001f) return;
            float want = Quaternion.LookRotation(dir).eulerAngles.y;
            // Only yaw changes, turning at most degPerSec × dt degrees a frame.
            float y = Mathf.MoveTowardsAngle(transform.eulerAngles.y, want, degPerSec * dt);
            transform.rotation = Quaternion.Euler(0f, y, 0f);
        }

        // ---------- facility doors

        private static List<EntranceTeleport> Doors()
        {
            // The door list is refreshed every 10 s, or as soon as one of its doors is destroyed.
            if (_doors == null || Time.time - _doorsAt > 10f || _doors.Any(d => d == null))
            {
                _doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(d => d != null && d.entrancePoint != null).ToList();
                _doorsAt = Time.time;
            }
            return _doors;
        }

        internal static EntranceTeleport NearestDoor(Vector3 at, bool outsideDoor)
        {
            EntranceTeleport best = null;
            float bestD = float.MaxValue;
            foreach (EntranceTeleport d in Doors())
            {
                // outsideDoor picks doors by isEntranceToBuilding.
                if (d == null || d.entrancePoint == null || d.isEntranceToBuilding != outsideDoor) continue;
                float sq = (d.entrancePoint.position - at).sqrMagnitude;
                if (sq < bestD) { bestD = sq; best = d; }
            }
            return best;
        }

        // ------------------------------------------------------------------ client

        private void ClientTick(StartOfRound sor)
        {
            // Clients show nothing until the first state from the host.
            if (!HasState) return;
            Net.State s = LastState;
            Mode = (Mode)s.Mode;
            Target = s.Target;

            if (Mode == Mode.Carried)
            {
                PlayerControllerB p = PlayerById(sor, Target);
                if (p != null)
                {
                    CarryPose(p, out Vector3 pos, out Quaternion rot);
                    transform.SetPositionAndRotation(pos, rot);
                    // Keep track without fighting the pose above.
                    _seenWarps = s.Warps;
                    _inShip = s.InShip;
                    _smoothVel = Vector3.zero;
                    return;
                }
            }
            _move = s.Move;

            Transform ship = sor.elevatorTransform;
            // A changed warp count, or a change between ship and ground, means he teleported. He
            // snaps instead of sliding.
            bool teleported = s.Warps != _seenWarps || s.InShip != _inShip;
            _seenWarps = s.Warps;
            _inShip = s.InShip;

            Vector3 want = s.InShip ? ship.TransformPoint(s.Pos) : s.Pos;
            float wantYaw = s.InShip ? ship.eulerAngles.y + s.Yaw : s.Yaw;

            if (s.InShip)
            {
                // In the ship, he is smoothed in ship space so he rides along with it.
                Vector3 current = teleported ? s.Pos : ship.InverseTransformPoint(transform.position);
                current = Vector3.SmoothDamp(current, s.Pos, ref _smoothVel, 0.12f);
                transform.position = ship.TransformPoint(current);
            }
            else if (teleported || Vector3.Distance(transform.position, want) > 6f)
            {
                transform.position = want;
                _smoothVel = Vector3.zero;
            }
            else
            {
                transform.position = Vector3.SmoothDamp(transform.position, want, ref _smoothVel, 0.12f);
            }

            if (teleported) _legs?.Reset();

            // The yaw closes 1 − e^(−12·dt) of the gap per frame, about 18% at 60 fps, whatever
            // the frame rate.
            float nextYaw = teleported ? wantYaw : Mathf.LerpAngle(transform.eulerAngles.y, wantYaw, 1f - Mathf.Exp(-Time.deltaTime * 12f));
            transform.rotation = Quaternion.Euler(0f, nextYaw, 0f);
        }

        // ------------------------------------------------------------------ voice

        /// <summary>Plays a word locally, on every client. Warnings and "danger"
        /// also go over the walkies. Quiet words are a murmur at lower volume.</summary>
        public void Speak(string word, int seed, bool warning = false, bool quiet = false)
        {
            if (quiet) { PlayLocal(word, seed, 0.35f, warning, _voice); return; }
            // A fist bump also shows in his pose.
            if (word == "bump") _bumpUntil = Time.time + 0.7f;
            // A sleep word also restarts his humming timer.
            if (word == "sleep")
            {
                // A sleep word pushes the next hum 8 s out, times Voice.Scale.
                _nextHum = Time.time + 8f * Voice.Scale;
                PlayLocal(word, seed, 0.4f, false, _voice);
                return;
            }
            bool walkie = warning || word == "danger";
            PlayLocal(word, seed, 1f, walkie, _voice);
        }

        /// <summary>Shouts on his loud source, over the walkies too, and rears up
        /// while he does it.</summary>
        public void Shout()
        {
            _rearUntil = Time.time + 1.3f;
            PlayLocal("shout", UnityEngine.Random.Range(0, int.MaxValue), 1f, true, _loud);
        }

        private void PlayLocal(string word, int seed, float vol, bool walkie, AudioSource src)
        {
            if (src == null) return;
            AudioClip clip = Assets.Chord(word, new System.Random(seed));
            if (clip == null) return;
            // For example, a volume setting of 1 and a murmur at 0.35 plays at 0.35 × 0.85 ≈ 0.30.
            float v = Mathf.Clamp01(Plugin.Volume.Value) * vol * VoiceLevel;
            // Pitch is set back to 1 before each word.
            src.pitch = 1f;
            src.PlayOneShot(clip, v);
            if (walkie && Plugin.ThroughWalkie.Value)
            {
                // An error from the walkies doesn't stop the local sound, which has already
                // played.
                try { WalkieTalkie.TransmitOneShotAudio(src, clip, v); }
                catch (Exception) { }
            }
        }

        private Vector3 SleepWorld(StartOfRound sor)
        {
            Transform ship = sor.elevatorTransform;
            if (!_sleepLocal.HasValue)
            {
                Vector3 spot = ChooseSleepSpot(sor);
                // The spot is stored ship-local so it moves with the ship. Its height is
                // re-grounded each call.
                _sleepLocal = ship.InverseTransformPoint(spot);
                Plugin.Log.LogInfo($"Rocky: sleeps at {spot} (ship-local {_sleepLocal.Value}).");
            }
            Vector3 w = ship.TransformPoint(_sleepLocal.Value);
            return new Vector3(w.x, GroundY(w, w.y), w.z);
        }

        /// <summary>The floor spot in the ship's room with the most room around
        /// it. It has to be clear of obstacles, away from interactables, doors
        /// and spawn points, and a wall or two close by helps.</summary>
        private Vector3 ChooseSleepSpot(StartOfRound sor)
        {
            Bounds room = sor.shipInnerRoomBounds != null
                ? sor.shipInnerRoomBounds.bounds
                : new Bounds(sor.elevatorTransform.position, Vector3.one * 4f);
            int mask = sor.collidersAndRoomMaskAndDefault;

            // Interactables in or near the room; he keeps his distance from them.
            Bounds zone = new Bounds(room.center, room.size + Vector3.one * 2f);
            List<Bounds> blockers = new List<Bounds>();
            foreach (InteractTrigger t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
            {
                // His own click target is not an obstacle.
                if (t == null || t.transform.IsChildOf(transform)) continue;
                Collider c = t.GetComponent<Collider>();
                Bounds b = c != null ? c.bounds : new Bounds(t.transform.position, Vector3.one * 0.3f);
                if (zone.Intersects(b)) blockers.Add(b);
            }
            List<Vector3> near = new List<Vector3>();
            if (sor.shipDoorNode != null) near.Add(sor.shipDoorNode.position);
            if (sor.outsideShipSpawnPosition != null) near.Add(sor.outsideShipSpawnPosition.position);
            if (sor.playerSpawnPositions != null)
                near.AddRange(sor.playerSpawnPositions.Where(x => x != null).Select(x => x.position));

            float floor = GroundY(room.center, room.min.y);
            // Half-width of the space that must be clear around him, scaled with his size.
            float clear = 0.75f * Mathf.Max(_size, 0.5f) / 0.75f;

            // If nothing passes, he sleeps at the room's centre on the floor.
            Vector3 best = new Vector3(room.center.x, GroundY(room.center, floor), room.center.z);
            float bestScore = float.MinValue;
            int offFloor = 0, blocked = 0;
            // The room is sampled every 0.25 m, keeping 0.5 m in from its walls.
            for (float x = room.min.x + 0.5f; x <= room.max.x - 0.5f; x += 0.25f)
            {
                for (float z = room.min.z + 0.5f; z <= room.max.z - 0.5f; z += 0.25f)
                {
                    if (!Physics.Raycast(new Vector3(x, floor + 1.2f, z), Vector3.down,
                        out RaycastHit hit, 2f, mask, QueryTriggerInteraction.Ignore))
                    { offFloor++; continue; }
                    // Hits more than 0.6 m from the room's floor height are not floor.
                    if (Mathf.Abs(hit.point.y - floor) > 0.6f) { offFloor++; continue; }   // not the floor (over a deck edge)
                    Vector3 p = hit.point;
                    if (Physics.CheckBox(p + Vector3.up * 0.55f, new Vector3(clear, 0.4f, clear),
                        Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                    { blocked++; continue; }   // something in the way

                    // Distance to the nearest interactable counts up to 3 m. Doors and spawn
                    // points count 0.6 m closer than they are.
                    float blocker = 3f;
                    foreach (Bounds b in blockers) blocker = Mathf.Min(blocker, Mathf.Sqrt(b.SqrDistance(p + Vector3.up * 0.5f)));
                    foreach (Vector3 n in near) blocker = Mathf.Min(blocker, Flat(n - p).magnitude - 0.6f);

                    // A wall or two beside him counts in the spot's favour.
                    int walls = 0;
                    foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                        if (Physics.Raycast(p + Vector3.up * 0.4f, dir, clear + 0.45f, mask, QueryTriggerInteraction.Ignore)) walls++;

                    // The score tops out at 2 × 2.2 + 0.6 × 2 = 5.6. Ties keep the first spot
                    // found.
                    float score = 2f * Mathf.Min(blocker, 2.2f) + 0.6f * Mathf.Min(walls, 2);
                    if (score > bestScore) { bestScore = score; best = p; }
                }
            }
            if (bestScore == float.MinValue)
            {
                // Nothing fit, so he sleeps in the middle of the room.
                Plugin.Log.LogWarning($"Rocky: no clear sleep spot in the ship ({offFloor} spots off the floor, {blocked} blocked, room {room.min} to {room.max}); using its middle.");
            }
            else
            {
                Plugin.Log.LogInfo($"Rocky: sleep spot score {bestScore:0.00} ({offFloor} off the floor, {blocked} blocked, {blockers.Count} interactables).");
            }
            return best;
        }

        /// <summary>Puts him at his sleep spot in the ship, turned away from the
        /// ship's forward direction.</summary>
        private void PlaceAtSleepSpot(StartOfRound sor)
        {
            if (sor == null || sor.elevatorTransform == null) return;
            transform.position = SleepWorld(sor);
            transform.rotation = Quaternion.Euler(0f, sor.elevatorTransform.eulerAngles.y + 180f, 0f);
            _inShip = true;
            // Setting the ship-local spot here lets the riding-the-ship branch hold him in place
            // while the ship flies.
            _shipLocal = sor.elevatorTransform.InverseTransformPoint(transform.position);
            _shipYaw = Mathf.DeltaAngle(sor.elevatorTransform.eulerAngles.y, transform.eulerAngles.y);
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>The floor height under a point, or the fallback when there's none.</summary>
        private static float GroundY(Vector3 p, float fallback)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // The ray starts 1.2 m above the fallback height and reaches 3 m. It finds floors from
            // 1.2 m above to 1.8 m below.
            if (!Physics.Raycast(new Vector3(p.x, fallback + 1.2f, p.z), Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore))
                return fallback;
            return hit.point.y;
        }

        internal static PlayerControllerB PlayerById(StartOfRound sor, ulong id)
            => sor.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == id && (x.isPlayerControlled || x.isPlayerDead));

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
