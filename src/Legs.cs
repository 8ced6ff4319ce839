/*
 * Animates a set of legs procedurally from the root's movement. The constructor treats the current
 * pose as rest and records each leg's bone lengths, rest rotations and rest foot spot, plus how
 * far the body may rise. Each Update smooths root velocity and yaw rate, then starts steps for
 * feet that lag their rest spot. It moves stepping feet along arcs, places and tilts the body, and
 * poses every leg through Solve. Reset snaps the feet to their grounded rest spots; it runs on the
 * first Update and whenever the root jumps more than 3 m in one frame.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RockyCompanion;

/// <summary>Procedural legs: feet stay planted on the ground and step toward their rest
/// spots when they fall too far behind, two-bone IK bends each leg to its foot, and the
/// body rides, bobs and pitches with the gait. Move lifts the feet off the ground
/// (4 is the grip on a carried player, 2 a paddle), Fold tucks them under the shell.</summary>
internal sealed class Legs
{
    private readonly Transform _root;
    private readonly Transform _body;
    private readonly Leg[] _legs;
    /// <summary>
    /// A B suffix marks values in body-local space and an R suffix values in root-local space; all
    /// of them are captured once at rest.
    /// </summary>
    private readonly Vector3 _bodyUpB;
    private readonly Vector3 _bodyRestR;
    private readonly Quaternion _bodyRestRotR;
    private Vector3 _lastRootPos;
    private float _lastYaw;
    private Vector3 _vel;
    private float _yawRate;
    private float _bodyDrop;
    private float _ride;
    /// <summary>
    /// Moves toward 1 while Move is nonzero, taking 1/8 s, and back toward 0 when it isn't, taking
    /// 1/5 s. It blends the planted feet into the Move pose.
    /// </summary>
    private float _air;
    private readonly float _maxRise;
    private bool _init;

    /// <summary>
    /// 0 keeps the feet on the ground. 4 selects the grip pose and 2 the paddle. Any other nonzero
    /// value uses the hanging pose.
    /// </summary>
    public byte Move;
    /// <summary>
    /// A world point that the grip aims at, with GripFwd and GripRight used as world directions
    /// around it; these are read only while Move is 4.
    /// </summary>
    public Vector3 GripSpine;
    /// <summary>
    /// Receives one diagnostic line per leg, at most once a second, and only once the grip blend is
    /// complete.
    /// </summary>
    public Action<string> GripLog;
    private float _nextGripLog;
    /// <summary>
    /// Crouch is how many metres the body sinks (smoothed). Fold runs from 0 to 1 and also scales
    /// the rise to zero. Each unit of Rear takes 18° off the pitch and lifts the body 0.12 m.
    /// </summary>
    public float Crouch;
    public float Fold;
    public float Rear;

    /// <summary>
    /// The height of the shell's lowest renderer above the root, clamped to 0–0.4 m; it is 0.04
    /// when no shell renderer exists.
    /// </summary>
    public float Clearance { get; }
    /// <summary>
    /// The number of feet still mid-step at the end of the last Update.
    /// </summary>
    public int Airborne { get; private set; }
    /// <summary>
    /// Called with the leg index and the smoothed speed on the frame a step lands.
    /// </summary>
    public Action<int, float> OnFootDown { get; set; }

    /// <summary>
    /// Scale sizes the ride and bob. The ride and bob reach full strength at RunSpeed, which is
    /// treated as at least 1 m/s.
    /// </summary>
    public float Scale = 1f;
    public float RunSpeed = 7f;
    public Vector3 GripFwd = Vector3.forward;
    public Vector3 GripRight = Vector3.right;

    /// <summary>
    /// uppers, lowers and tips are parallel arrays of hip, knee and foot bones. uppers.Length sets
    /// the leg count, and the others are indexed with the same i.
    /// </summary>
    public Legs(Transform root, Transform body, Transform[] uppers, Transform[] lowers, Transform[] tips)
    {
        _root = root;
        _body = body;
        _bodyUpB = body.InverseTransformDirection(root.up).normalized;
        _bodyRestR = root.InverseTransformPoint(body.position);
        _bodyRestRotR = Quaternion.Inverse(root.rotation) * body.rotation;

        // Lowest point of the shell itself, legs left out.
        float lowest = float.MaxValue;
        // Renderers under any upper bone are skipped. bounds.min.y is a world height, so it is
        // measured against the root's world y.
        foreach (var rend in body.GetComponentsInChildren<Renderer>())
            if (!uppers.Any(u => rend.transform.IsChildOf(u)))
                lowest = Mathf.Min(lowest, rend.bounds.min.y);
        Clearance = lowest < float.MaxValue ? Mathf.Clamp(lowest - root.position.y, 0f, 0.4f) : 0.04f;

        _legs = new Leg[uppers.Length];
        for (int i = 0; i < uppers.Length; i++)
        {
            Vector3 hip = body.InverseTransformPoint(uppers[i].position);
            Vector3 knee = body.InverseTransformPoint(lowers[i].position);
            Vector3 tip = body.InverseTransformPoint(tips[i].position);
            // The axis across the leg's plane, used as the LookRotation up so the rest frames
            // capture the bones' twist.
            Vector3 side = Vector3.Cross(tip - hip, _bodyUpB).normalized;
            // Only the horizontal rest position is kept; the foot's height is found later by
            // Ground's raycast.
            Vector3 restTip = root.InverseTransformPoint(tips[i].position);
            // Frame1RestB and Frame2RestB are the same bone-direction frames that Solve builds,
            // taken at rest. Solve applies only the change from these frames onto the bones' rest
            // rotations.
            _legs[i] = new Leg
            {
                Upper = uppers[i],
                Lower = lowers[i],
                Tip = tips[i],
                HipB = hip,
                L1 = (lowers[i].position - uppers[i].position).magnitude,
                L2 = (tips[i].position - lowers[i].position).magnitude,
                Frame1RestB = Quaternion.LookRotation(knee - hip, side),
                Frame2RestB = Quaternion.LookRotation(tip - knee, side),
                UpperRestB = Quaternion.Inverse(body.rotation) * uppers[i].rotation,
                LowerRestB = Quaternion.Inverse(body.rotation) * lowers[i].rotation,
                RestR = new Vector3(restTip.x, 0f, restTip.z),
            };
        }

        // How far the body may rise before a resting foot would leave the ground.
        _maxRise = float.MaxValue;
        foreach (var leg in _legs)
        {
            // For each leg, the hip height from which 95% of full reach still touches the rest
            // spot. For example, with reach 0.475, a horizontal distance of 0.3 and hipR.y 0.2,
            // height is √(0.2256−0.09) ≈ 0.368, allowing a 0.168 rise. When the reach is shorter
            // than the horizontal distance, that leg allows 0. The smallest value over all legs
            // wins.
            Vector3 hipR = root.InverseTransformPoint(body.TransformPoint(leg.HipB));
            float flat = new Vector2(hipR.x - leg.RestR.x, hipR.z - leg.RestR.z).magnitude;
            float reach = 0.95f * (leg.L1 + leg.L2);
            float height = reach > flat ? Mathf.Sqrt(reach * reach - flat * flat) : hipR.y;
            _maxRise = Mathf.Min(_maxRise, Mathf.Max(0f, height - hipR.y));
        }
        // A rig with no legs gets no rise.
        if (_maxRise == float.MaxValue)
            _maxRise = 0f;
    }

    /// <summary>
    /// Moves the rest spot by the given root pose, then drops it onto the ground.
    /// </summary>
    private Vector3 RestWorld(Leg leg, Vector3 rootPos, Quaternion rootRot) =>
        Ground(rootPos + rootRot * leg.RestR, rootPos.y);

    /// <summary>
    /// Casts down from 1.2 m above fallbackY over 2.6 m, so ground between 1.2 m above and 1.4 m
    /// below is found. Without a hit, the point sits at fallbackY. With no StartOfRound, the mask
    /// is -1, which hits every layer.
    /// </summary>
    private static Vector3 Ground(Vector3 p, float fallbackY)
    {
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        if (Physics.Raycast(new Vector3(p.x, fallbackY + 1.2f, p.z), Vector3.down, out RaycastHit hit,
                2.6f, mask, QueryTriggerInteraction.Ignore))
            return hit.point;
        return new Vector3(p.x, fallbackY, p.z);
    }

    public void Reset()
    {
        foreach (var leg in _legs)
        {
            leg.Stepping = false;
            leg.Foot = RestWorld(leg, _root.position, _root.rotation);
        }
        _lastRootPos = _root.position;
        _lastYaw = _root.eulerAngles.y;
        _vel = Vector3.zero;
        _yawRate = 0f;
        _init = true;
    }

    public void Update(float dt)
    {
        // A zero dt would divide by zero in the velocity below.
        if (dt <= 0f)
            return;

        Vector3 rootPos = _root.position;
        float yaw = _root.eulerAngles.y;
        // 9 is 3 m squared: a larger move in one frame is treated as a teleport, not a walk.
        if (!_init || (rootPos - _lastRootPos).sqrMagnitude > 9f)
            Reset();

        // Only horizontal speed counts. The smoothing factor 1−e^(−12·dt) keeps the response
        // independent of frame rate; at 60 fps it is about 0.18 per frame.
        Vector3 velocity = (rootPos - _lastRootPos) / dt;
        velocity.y = 0f;
        _vel = Vector3.Lerp(_vel, velocity, 1f - Mathf.Exp(-dt * 12f));
        _yawRate = Mathf.Lerp(_yawRate, Mathf.DeltaAngle(_lastYaw, yaw) / dt, 1f - Mathf.Exp(-dt * 12f));
        _lastRootPos = rootPos;
        _lastYaw = yaw;

        float now = Time.time;
        float speed = _vel.magnitude;
        bool lifted = Move != 0;
        _air = Mathf.MoveTowards(_air, lifted ? 1f : 0f, dt * (lifted ? 8f : 5f));
        // While lifted, any step in progress is cancelled and the feet track their rest spots, so
        // they are already in place when Move goes back to 0.
        if (lifted)
        {
            foreach (var leg in _legs)
            {
                leg.Stepping = false;
                leg.Foot = RestWorld(leg, rootPos, _root.rotation);
            }
        }

        // Faster means longer, quicker and higher steps. At 2 m/s: threshold 0.26 m, stepTime 0.19
        // s, lift 0.124 m. From about 5.2 m/s, stepTime stays at 0.11 s.
        float threshold = 0.16f + 0.05f * Mathf.Min(speed, 6f);
        float stepTime = Mathf.Max(0.11f, 0.24f - 0.025f * speed);
        float lift = 0.1f + 0.012f * speed;
        int stepping = _legs.Count(l => l.Stepping);

        // Worst-placed feet step first; neighbours never lift together.
        int count = _legs.Length;
        var order = new int[count];
        var error = new float[count];
        for (int i = 0; i < count; i++)
        {
            order[i] = i;
            error[i] = Flat(_legs[i].Foot - RestWorld(_legs[i], rootPos, _root.rotation)).magnitude;
        }
        // Sorts the indices by descending error, so the worst-placed foot gets first claim on the
        // two stepping slots.
        Array.Sort(order, (a, b) => error[b].CompareTo(error[a]));
        foreach (int i in order)
        {
            var leg = _legs[i];
            // A leg stays put if it is already stepping, near enough to rest, if two feet are
            // already up, or if the leg on either side (in array order, wrapping around) is
            // stepping.
            if (lifted || leg.Stepping || error[i] < threshold || stepping >= 2
                || _legs[(i + 1) % count].Stepping || _legs[(i + count - 1) % count].Stepping)
                continue;
            // Predicts the root's pose when the step ends, turning it by yawRate·stepTime and
            // moving it by velocity·stepTime, so the foot lands where its rest spot will be.
            Quaternion aheadRot = Quaternion.Euler(0f, yaw + _yawRate * stepTime, 0f)
                * Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * _root.rotation;
            Vector3 target = RestWorld(leg, rootPos + _vel * stepTime, aheadRot);
            // Overshoots along the direction of travel, capped at 0.75·threshold. At 2 m/s that is
            // min(0.195, 0.24) = 0.195 m.
            Vector3 lead = speed > 0.05f ? _vel.normalized * Mathf.Min(0.75f * threshold, speed * 0.12f) : Vector3.zero;
            leg.Stepping = true;
            leg.From = leg.Foot;
            leg.To = Ground(target + lead, target.y);
            leg.T0 = now;
            leg.Dur = stepTime;
            leg.Lift = lift;
            stepping++;
        }

        Airborne = 0;
        for (int i = 0; i < count; i++)
        {
            var leg = _legs[i];
            if (!leg.Stepping)
                continue;
            // Smoothstep eases the horizontal travel, and a half sine raises the foot by Lift at
            // the step's midpoint.
            float t = Mathf.Clamp01((now - leg.T0) / leg.Dur);
            float eased = t * t * (3f - 2f * t);
            Vector3 foot = Vector3.Lerp(leg.From, leg.To, eased);
            foot.y += leg.Lift * Mathf.Sin(Mathf.PI * t);
            if (t >= 1f)
            {
                leg.Foot = leg.To;
                leg.Stepping = false;
                // Fires once per step, on the frame it lands.
                OnFootDown?.Invoke(i, speed);
            }
            else
            {
                Airborne++;
                leg.Foot = foot;
            }
        }

        float run = Mathf.Clamp01(speed / Mathf.Max(1f, RunSpeed));
        // The ride lifts the body by up to 0.1·Scale at full run, never above _maxRise, and eases
        // in at a rate of 4 per second.
        _ride = Mathf.Lerp(_ride, Mathf.Min(0.1f * Scale * run, _maxRise), 1f - Mathf.Exp(-dt * 4f));
        float swing = 0f;
        // swing adds up the arc heights of the feet in the air; at 1.5 or more it counts as 1.
        foreach (var leg in _legs)
            if (leg.Stepping)
                swing += Mathf.Sin(Mathf.PI * Mathf.Clamp01((now - leg.T0) / leg.Dur));
        swing = Mathf.Min(swing, 1.5f) / 1.5f;
        // The bob grows from 0.02 to 0.05 m (times Scale) with run, and fades out below 0.6 m/s.
        float bob = Mathf.Lerp(0.02f, 0.05f, run) * Scale * swing * Mathf.Clamp01(speed / 0.6f);
        _bodyDrop = Mathf.Lerp(_bodyDrop, Crouch, 1f - Mathf.Exp(-dt * 10f));
        float breathe = 0.006f * Mathf.Sin(now * 1.7f);
        float rise = Mathf.Min(_ride + bob, _maxRise) * (1f - Fold);
        // The pitch reaches 5° at 4.5 m/s and above.
        float pitch = 5f * Mathf.Min(1f, speed / 4.5f) - 18f * Rear;
        _body.position = _root.TransformPoint(_bodyRestR + Vector3.up * (rise + breathe - _bodyDrop + 0.12f * Rear));
        _body.rotation = _root.rotation * Quaternion.AngleAxis(pitch, Vector3.right) * _bodyRestRotR;

        // Three cases follow: on the ground and unfolded, blending into a Move pose, and folded.
        if (Fold <= 0.001f)
        {
            if (_air <= 0.001f)
            {
                foreach (var leg in _legs)
                    Solve(leg, leg.Foot, Vector3.zero);
                return;
            }

            // Smoothstep of _air, so the change into and out of the Move pose starts and ends
            // gently.
            float blend = _air * _air * (3f - 2f * _air);
            for (int i = 0; i < count; i++)
            {
                var leg = _legs[i];
                Vector3 hip = _body.TransformPoint(leg.HipB);
                // outward is the horizontal direction from the body's centre to the hip; it falls
                // back to the root's forward direction when the hip sits at the centre.
                Vector3 outward = Flat(hip - _body.position);
                outward = outward.sqrMagnitude < 1e-06f ? _root.forward : outward.normalized;
                float reach = leg.L1 + leg.L2;
                if (Move == 4)
                {
                    // Hugging a carried player: front legs over the shoulders,
                    // the others round the sides of the spine.
                    Vector3 dirR = _root.InverseTransformDirection(outward);
                    // sign picks the carried player's side that matches the leg's side of Rocky.
                    float sign = dirR.x >= 0f ? 1f : -1f;
                    Vector3 side = GripRight * sign;
                    Vector3 aim, pole;
                    // Legs pointing mostly forward (dirR.z above 0.8) reach up over the shoulders.
                    // Other forward legs grip just below the spine point, and rear legs grip 0.55
                    // m lower.
                    if (dirR.z > 0.8f)
                    {
                        aim = GripSpine + Vector3.up * 0.62f - GripFwd * 0.02f;
                        pole = Vector3.up - GripFwd * 0.6f;
                    }
                    else if (dirR.z > 0f)
                    {
                        aim = GripSpine - Vector3.up * 0.1f + GripRight * (sign * 0.12f) + GripFwd * 0.42f;
                        pole = side + Vector3.up * 0.7f;
                    }
                    else
                    {
                        aim = GripSpine - Vector3.up * 0.55f + GripRight * (sign * 0.12f) + GripFwd * 0.4f;
                        pole = side - Vector3.up * 0.2f;
                    }
                    // The pole pulls the knee with a weight of 0.8·blend, so the bend direction
                    // eases in with the grip.
                    Solve(leg, Vector3.Lerp(leg.Foot, aim, blend), pole.normalized * (0.8f * blend));
                    if (GripLog != null && blend > 0.99f && now >= _nextGripLog)
                    {
                        GripLog(string.Format(
                            "Rocky grip leg {0}: dirR {1}, hip {2}, aim {3} ({4:0.00} m, reach {5:0.00}), tip {6}, miss {7:0.00} m",
                            i, dirR, _root.InverseTransformPoint(hip), _root.InverseTransformPoint(aim),
                            (aim - hip).magnitude, reach, _root.InverseTransformPoint(leg.Tip.position),
                            (leg.Tip.position - aim).magnitude));
                        // Every leg logs in the same frame; the timer moves on only after the last
                        // leg, giving one full set per second.
                        if (i == count - 1)
                            _nextGripLog = now + 1f;
                    }
                }
                else
                {
                    Vector3 target;
                    if (Move == 2)
                    {
                        // Offsetting each leg's phase by 2.4 rad keeps the paddle strokes from
                        // moving in unison.
                        float wave = Mathf.Sin(now * 9f + i * 2.4f);
                        target = hip + _root.forward * (0.45f * reach) + outward * (0.2f * reach)
                            + Vector3.up * (0.3f * reach * wave);
                    }
                    else
                    {
                        // The hanging pose: each foot is held 0.35 of its reach outward and 0.5 of
                        // its reach below the hip.
                        target = hip + outward * (0.35f * reach) - Vector3.up * (0.5f * reach);
                    }
                    Solve(leg, Vector3.Lerp(leg.Foot, target, blend), Vector3.zero);
                }
            }
            return;
        }

        // Folded: knees out to the side, feet tucked on the ground beneath.
        float fold = Fold * Fold * (3f - 2f * Fold);
        foreach (var leg in _legs)
        {
            Vector3 hip = _body.TransformPoint(leg.HipB);
            Vector3 outward = Flat(hip - _body.position);
            if (outward.sqrMagnitude < 1e-06f)
                outward = Flat(hip - _root.position);
            outward = outward.sqrMagnitude < 1e-06f ? _root.forward : outward.normalized;
            Vector3 across = Vector3.Cross(Vector3.up, outward);
            float floorY = Ground(hip + outward * 0.3f, _root.position.y).y;
            float drop = Mathf.Max(0f, hip.y - floorY - 0.05f);
            // spread is the thigh's horizontal length for a knee that drops to the floor, never
            // less than 0.3·L1. With L1 0.3 and drop 0.2, spread is √(0.09−0.04) ≈ 0.224, and the
            // knee then sits 0.2 below the hip.
            float spread = Mathf.Sqrt(Mathf.Max(leg.L1 * leg.L1 - drop * drop, 0.09f * leg.L1 * leg.L1));
            Vector3 knee = hip + outward * spread;
            knee.y = hip.y - Mathf.Sqrt(Mathf.Max(0f, leg.L1 * leg.L1 - spread * spread));
            // The shin runs mostly sideways along across, turned 28° back toward the body.
            Vector3 shin = (across * Mathf.Cos(28f * Mathf.Deg2Rad) - outward * Mathf.Sin(28f * Mathf.Deg2Rad)).normalized;
            Vector3 foot = Ground(knee + shin * leg.L2, _root.position.y);
            foot.y += 0.03f;
            // The thigh direction serves as the pole, weighted by fold, so the knee bends out to
            // the side.
            Solve(leg, Vector3.Lerp(leg.Foot, foot, fold), (knee - hip).normalized * fold);
        }
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    /// <summary>Two-bone IK: bends the knee toward the body's up, or toward the pole when one is given.</summary>
    private void Solve(Leg leg, Vector3 foot, Vector3 pole)
    {
        Quaternion bodyRot = _body.rotation;
        // By default the knee bends toward the body's up; a pole blends in by its own length,
        // clamped to 1.
        Vector3 bendUp = bodyRot * _bodyUpB;
        if (pole.sqrMagnitude > 1e-06f)
            bendUp = Vector3.Slerp(bendUp, pole.normalized, Mathf.Clamp01(pole.magnitude));

        Vector3 hip = _body.TransformPoint(leg.HipB);
        Vector3 toFoot = foot - hip;
        // Clamping keeps the hip-knee-foot triangle solvable and just short of full reach. The tip
        // therefore stops short of a foot that is out of range.
        float dist = Mathf.Clamp(toFoot.magnitude, Mathf.Abs(leg.L1 - leg.L2) + 0.001f, leg.L1 + leg.L2 - 0.001f);
        // When the foot sits on the hip, the leg points straight down along the bend axis.
        Vector3 dir = toFoot.sqrMagnitude > 1e-08f ? toFoot.normalized : -bendUp;
        Vector3 bend = (bendUp - Vector3.Dot(bendUp, dir) * dir).normalized;
        // Law of cosines for the hip angle. For L1 = L2 = 0.3 and dist 0.42: 0.1764 / 0.252 = 0.7,
        // about 45.6°.
        float hipAngle = Mathf.Acos(Mathf.Clamp(
            (leg.L1 * leg.L1 + dist * dist - leg.L2 * leg.L2) / (2f * leg.L1 * dist), -1f, 1f));
        Vector3 knee = hip + dir * (leg.L1 * Mathf.Cos(hipAngle)) + bend * (leg.L1 * Mathf.Sin(hipAngle));
        Vector3 tip = hip + dir * dist;
        Vector3 side = Vector3.Cross(dir, bendUp).normalized;
        Quaternion upper = Quaternion.LookRotation(knee - hip, side);
        Quaternion lower = Quaternion.LookRotation(tip - knee, side);
        // Applies the rotation from the rest frame to the new frame onto the bone's rest rotation,
        // all expressed in world space through the current body rotation.
        leg.Upper.rotation = upper * Quaternion.Inverse(bodyRot * leg.Frame1RestB) * (bodyRot * leg.UpperRestB);
        leg.Lower.rotation = lower * Quaternion.Inverse(bodyRot * leg.Frame2RestB) * (bodyRot * leg.LowerRestB);
    }

    /// <summary>
    /// One leg's fixed rest data and its step state.
    /// </summary>
    private sealed class Leg
    {
        public Transform Upper;
        public Transform Lower;
        public Transform Tip;
        public Vector3 HipB;
        public float L1;
        public float L2;
        public Quaternion UpperRestB;
        public Quaternion LowerRestB;
        public Quaternion Frame1RestB;
        public Quaternion Frame2RestB;
        public Vector3 RestR;
        /// <summary>
        /// The planted world position, which stays fixed between steps while the body moves.
        /// </summary>
        public Vector3 Foot;
        public bool Stepping;
        public Vector3 From;
        public Vector3 To;
        public float T0;
        public float Dur;
        public float Lift;
    }
}
