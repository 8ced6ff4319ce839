using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace RockyCompanion
{
    /// <summary>
    /// <para>Lets Rocky carry items on his shell.</para>
    ///
    /// <para><b>What carrying means.</b> A held item is not parented to him. It's parented to one of two
    /// transforms on his shell (<see cref="Holder"/>), which are posed every frame so the item rides the
    /// top of the dome and follows him as he turns.</para>
    ///
    /// <para><b>The item is held the way an enemy holds one.</b> <c>parentObject</c> +
    /// <c>isHeldByEnemy = true</c>; <c>GrabbableObject.Update</c> then follows the parent. Physics stays
    /// enabled so a player can still take the item back with the ordinary interact key.</para>
    /// </summary>
    static class Carry
    {
        // -- inventory -------------------------------------------------------------

        /// <summary>How many items he carries. The host counts its own list; a client counts the ids in
        /// <see cref="_stateIds"/>.</summary>
        public static int Count => Net.IsHost ? _held.Count : _stateIds.Length;

        /// <summary>
        /// Total holds in use. On a client an id that no longer resolves still costs 1, because
        /// Cost treats null as one small item. For example, one two-handed item gives 2, which is a
        /// full shell.
        /// </summary>
        static int Load()
        {
            int n = 0;
            if (Net.IsHost) { foreach (GrabbableObject g in _held) n += Cost(g); return n; }
            foreach (ulong id in _stateIds) n += Cost(Find(id));
            return n;
        }

        /// <summary>What an item weighs against his <see cref="Capacity"/>. Two-handed things take both
        /// holds; everything else takes one.</summary>
        public static int Cost(GrabbableObject g) =>
            g != null && g.itemProperties != null && g.itemProperties.twoHanded ? Capacity : 1;

        /// <summary>He has two holds; a two-handed item uses both.</summary>
        internal const int Capacity = 2;

        static Transform[] _holders;

        // =========================================================================

        /// <summary>Why Rocky won't take <paramref name="g"/>, an empty string when there is nothing to
        /// say, or <c>null</c> if he will.</summary>
        public static string CantTake(Rocky r, GrabbableObject g)
        {
            // The host's switch is checked first, so its message shows even before anything else
            // is known.
            if (!HostAllows) return "Item carrying is off in the host's settings.";
            // An empty string still refuses, but LocalKey shows no tip for it.
            if (r == null || g == null) return "";
            if (r.Mode == Mode.Out) return "He's knocked out until the ship leaves.";
            if (!r.IsAwake) return "He's asleep until you land.";
            if (g is RagdollGrabbableObject) return "He won't carry bodies.";
            if (g.itemProperties == null || g.NetworkObject == null || !g.NetworkObject.IsSpawned)
                return "He can't hold that.";
            // For example, one small item (1) plus a two-handed one (2) makes 3, which is over 2,
            // so it is refused.
            if (Load() + Cost(g) > Capacity) return "His shell is full: 2 small items or 1 big one.";
            return null;
        }

        /// <summary>The host's own setting on the host; on a client, what the host told it.</summary>
        internal static bool HostAllows => Net.IsHost ? Plugin.CarryItems.Value : ClientAllows;

        /// <summary>The host's switch as known to this client.</summary>
        internal static bool ClientAllows = true;

        /// <summary>
        /// <para>One of two things, decided by what the local player is holding while looking at him.</para>
        /// <para>- <b>Holding something</b>: try to give that item to Rocky.</para>
        /// <para>- <b>Empty-handed</b>: ask him to put everything down.</para>
        /// </summary>
        public static void LocalKey()
        {
            Rocky r = Rocky.Instance;
            PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
            if (r == null || me == null || me.isPlayerDead || !me.isPlayerControlled
                || me.inTerminalMenu || me.isTypingChat || me.inSpecialInteractAnimation
                || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen)) return;
            if (!r.LookedAtBy(me)) return;

            GrabbableObject held = me.currentlyHeldObjectServer;
            if (held == null)
            {
                if (Count > 0) Net.RequestCarry(Net.CarryOp.PutDown, 0);
                return;
            }
            // A pocketed item or one still being grabbed is ignored rather than given.
            if (me.isGrabbingObjectAnimation || held.isPocketed) return;

            string why = CantTake(r, held);
            if (why != null)
            {
                // An empty reason refuses without a tip.
                if (why.Length > 0 && HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Rocky", why, false, false, "LC_Tip1");
                return;
            }

            // The id is read before the discard, while the player still holds the item.
            ulong id = held.NetworkObject.NetworkObjectId;
            // Drop it right at him, so the host finds it there when the request arrives.
            Vector3 nose = r.transform.position + Vector3.up * 0.05f;
            // The host only takes the item in HostTick once it is no longer held or parented, so
            // the drop must come before the request.
            me.DiscardHeldObject(placeObject: true, null, nose, false);
            Net.RequestCarry(Net.CarryOp.Give, id);
        }

        public static string HoverLine(PlayerControllerB me)
        {
            if (me == null || !HostAllows) return "";
            string key = Keys.Binding();
            GrabbableObject held = me.currentlyHeldObjectServer;
            if (held != null)
            {
                Rocky r = Rocky.Instance;
                if (r == null || CantTake(r, held) != null) return "";
                string what = held.itemProperties != null ? held.itemProperties.itemName : "item";
                return "\nGive " + what + " : [" + key + "]";
            }
            return Count <= 0 ? "" : "\nPut his items down : [" + key + "]";
        }

        // -- host ------------------------------------------------------------------

        public static void HostRequest(ulong sender, Net.CarryOp op, ulong id)
        {
            Rocky r = Rocky.Instance;
            PlayerControllerB who = StartOfRound.Instance != null ? Rocky.PlayerById(StartOfRound.Instance, sender) : null;
            if (r == null || who == null || who.isPlayerDead || !who.isPlayerControlled) return;
            // Requests from more than 6 units away are ignored.
            if (Vector3.Distance(who.transform.position, r.transform.position) > 6f) return;
            if (op == Net.CarryOp.PutDown) { HostDropAll(who); return; }
            // Up to five gives can be pending at once. Further ones are dropped, not queued.
            if (op != Net.CarryOp.Give || _gives.Count > 4) return;
            _gives.Add(new Give { Id = id, From = sender, Until = Time.time + 2.5f });
        }

        /// <summary>
        /// Take pending gives once the item has been let go of, and forget items that were taken off his
        /// shell. Runs every host frame.
        /// </summary>
        public static void HostTick(Rocky r)
        {
            for (int i = _gives.Count - 1; i >= 0; i--)
            {
                Give g = _gives[i];
                GrabbableObject go = Find(g.Id);
                // A give lapses 2.5 seconds after the request, or as soon as the item is gone.
                if (go == null || Time.time > g.Until) { _gives.RemoveAt(i); continue; }
                // Still in someone's hands or parented: keep waiting until the give lapses.
                if (go.isHeld || go.heldByPlayerOnServer || go.isHeldByEnemy || go.parentObject != null) continue;

                string why = CantTake(r, go);
                // The give is removed before the result is used, so a refused give is never
                // retried.
                _gives.RemoveAt(i);
                // A repeated give for the same item is never added twice.
                if (why != null || _held.Contains(go)) continue;

                _held.Add(go);
                Net.Say("bump", Kind.Reply);
                Plugin.Log.LogInfo($"Rocky: carries {go.itemProperties?.itemName} ({Load()}/{Capacity}).");
            }

            for (int i = _held.Count - 1; i >= 0; i--)
            {
                GrabbableObject g = _held[i];
                if (g == null || g.NetworkObject == null || !g.NetworkObject.IsSpawned) { _held.RemoveAt(i); continue; }
                // A player holding it, or any parent other than a holder, means it left his shell.
                // The host stops counting it.
                if (g.isHeld || g.heldByPlayerOnServer
                    || (g.parentObject != null && !IsHolder(g.parentObject)))
                {
                    _held.RemoveAt(i);
                    Plugin.Log.LogInfo($"Rocky: {g.itemProperties?.itemName} was taken off his shell.");
                }
            }

            // Toggled off mid-carry: they get put down, not vanished.
            if (!Plugin.CarryItems.Value && _held.Count > 0) HostDropAll(null);
        }

        /// <summary>Fills <paramref name="into"/> with the network ids of what he carries.</summary>
        public static void HostIds(List<ulong> into)
        {
            into.Clear();
            foreach (GrabbableObject g in _held)
                if (g != null && g.NetworkObject != null) into.Add(g.NetworkObject.NetworkObjectId);
        }

        /// <summary>
        /// Put everything he carries down, in front of <paramref name="infront"/> when given. The landing
        /// spot comes from the game's own <see cref="GrabbableObject.GetItemFloorPosition"/> and is sent to
        /// every machine.
        /// </summary>
        public static void HostDropAll(PlayerControllerB infront)
        {
            Rocky r = Rocky.Instance;
            // The list is cleared even without Rocky, so nothing stays counted as carried.
            if (r == null || _held.Count == 0) { _held.Clear(); return; }

            Vector3 at = r.transform.position;
            Vector3 across = r.transform.right;
            if (infront != null)
            {
                // Towards the player who asked, so the items land within their reach.
                Vector3 fwd = infront.transform.position - r.transform.position;
                fwd.y = 0f;
                // With the player almost on top of him, the items land around his own position,
                // spread along his right.
                if (fwd.sqrMagnitude > 1e-3f)
                {
                    at += fwd.normalized * 0.6f;
                    // This is horizontal and perpendicular to the direction of the player, so the
                    // two items sit side by side as the player sees them.
                    across = Vector3.Cross(Vector3.up, fwd.normalized);
                }
            }

            for (int i = 0; i < _held.Count; i++)
            {
                GrabbableObject g = _held[i];
                if (g == null || g.NetworkObject == null) continue;
                // Two items are set down side by side.
                float side = _held.Count == 1 ? 0f : (i == 0 ? -0.35f : 0.35f);
                // The floor search starts 0.6 above the drop point.
                Vector3 drop = at + across * side + Vector3.up * 0.6f;
                Vector3 floor = g.GetItemFloorPosition(drop);
                Net.SendCarryDrop(g.NetworkObject.NetworkObjectId, floor);
            }
            _held.Clear();
            // Pending gives go too, so one arriving after the drop does not put an item straight
            // back.
            _gives.Clear();
            Plugin.Log.LogInfo("Rocky: puts his items down.");
        }

        /// <summary>Client side of the state channel: the ids of the items he carries.</summary>
        public static void OnState(ulong[] ids) => _stateIds = ids ?? new ulong[0];

        /// <summary>
        /// Client side of the drop channel. The id is remembered for a moment so that a state list that
        /// still names it doesn't put the item back on his shell.
        /// </summary>
        public static void ApplyDrop(ulong id, Vector3 floor)
        {
            // Stamped before the lookup, so the id is skipped even if the object isn't found here
            // yet.
            _released[id] = Time.time;
            GrabbableObject g = Find(id);
            if (g == null) return;
            _mine.Remove(g);
            // An item a player holds or something else parents is left alone.
            if (g.isHeld || (g.parentObject != null && !IsHolder(g.parentObject))) return;
            Release(g, floor);
        }

        // The host trusts its own list; a client trusts the host's id list. Everything after that is shared.
        static readonly List<GrabbableObject> _resolved = new List<GrabbableObject>();

        /// <summary>
        /// Hold each item he carries, except one a player holds or is grabbing right now. Then release
        /// anything still on his shell that hasn't been listed for a while.
        /// </summary>
        public static void LateTick(Rocky r)
        {
            _resolved.Clear();
            if (Net.IsHost)
            {
                _resolved.AddRange(_held);
            }
            else
            {
                foreach (ulong id in _stateIds)
                {
                    // Dropped within the last second: trust the drop over the list.
                    if (_released.TryGetValue(id, out float t) && Time.time - t < 1f) continue;
                    GrabbableObject g = Find(id);
                    if (g != null) _resolved.Add(g);
                }
            }

            var me = GameNetworkManager.Instance?.localPlayerController;
            int slot = 0, total = 0;
            // This is summed over everything listed, including items skipped below, and decides
            // whether two items sit apart.
            foreach (GrabbableObject g in _resolved) total += Cost(g);

            foreach (GrabbableObject g in _resolved)
            {
                if (g == null) continue;
                // The local player is in the middle of grabbing it: don't fight that.
                bool handedNow = me != null && GrabbingRef(me) == g && me.isGrabbingObjectAnimation;
                if (g.isHeld || handedNow || (g.parentObject != null && !IsHolder(g.parentObject)))
                {
                    // Someone else has it now, whatever this list still says.
                    if (g.isHeld) Forget(g);
                    continue;
                }
                Hold(r, g, slot, total);
                // Refreshed every frame it is held. An item not held for 1.2 seconds is released
                // below.
                _mine[g] = Time.time;
                // A two-handed item moves the slot to 2, and Holder clamps that to the second
                // holder.
                slot += Cost(g);
            }

            // What we held but that hasn't been listed for a while.
            _tmp.Clear();
            foreach (var kv in _mine) if (Time.time - kv.Value > 1.2f) _tmp.Add(kv.Key);
            foreach (GrabbableObject g in _tmp)
            {
                _mine.Remove(g);
                if (g == null) continue;
                if (g.isHeld) { Forget(g); continue; }
                if (g.parentObject != null && IsHolder(g.parentObject))
                    Release(g, g.GetItemFloorPosition(g.transform.position + Vector3.up * 0.2f));
            }

            // Past 16 entries, those older than the second they guard are pruned.
            if (_released.Count > 16)
                foreach (ulong id in new List<ulong>(_released.Keys))
                    if (Time.time - _released[id] >= 1f) _released.Remove(id);
        }

        public static void ResetAll()
        {
            // Nothing is left hanging on a holder: whatever is still on his shell drops to the floor.
            foreach (GrabbableObject g in new List<GrabbableObject>(_mine.Keys))
                if (g != null && g.parentObject != null && IsHolder(g.parentObject))
                    Release(g, g.GetItemFloorPosition(g.transform.position + Vector3.up * 0.2f));
            _mine.Clear();
            _held.Clear();
            _gives.Clear();
            _released.Clear();
            _stateIds = new ulong[0];
            // Holders are rebuilt under the next Rocky on first use.
            _holders = null;
        }

        // -- shared ----------------------------------------------------------------

        // Parents the item to a holder the way an enemy holds an item, then poses the holder on top of
        // his shell and keeps the item's factory and ship flags in step with where he is.
        static void Hold(Rocky r, GrabbableObject g, int slot, int total)
        {
            Transform h = Holder(r, slot);
            if (h == null) return;

            // The setup runs only when the parent changes, not every frame.
            if (g.parentObject != h) { g.parentObject = h; g.hasHitGround = false; g.isHeldByEnemy = true; g.reachedFloorTarget = false; g.EnablePhysics(enable: true); }

            // Two small items sit side by side across his shell; a single or two-handed one sits centred.
            float yaw = r.transform.eulerAngles.y;
            float sway = (total <= 1 || Cost(g) == Capacity) ? 0f : (slot == 0 ? -1f : 1f);
            // At Size 0.75 each item sits 0.17 to one side of the centre. At Size 1.5 it sits
            // 0.34.
            Vector3 top = r.ShellTop + r.transform.right * (sway * 0.17f * r.Size / 0.75f);

            // The item rests in its own resting rotation, turned with his heading. The holder is posed so
            // that the item's rotation and position offsets land it at that pose.
            Item p = g.itemProperties;
            Vector3 e = p.restingRotation;
            Quaternion rot = Quaternion.Euler(e.x, yaw + p.floorYOffset + 90f, e.z);
            Vector3 pos = top + Vector3.up * p.verticalOffset;
            // The holder takes the item's rotation and position offsets back out. Following the
            // holder with those offsets then reproduces rot and pos.
            Quaternion upright = rot * Quaternion.Inverse(Quaternion.Euler(p.rotationOffset));
            h.SetPositionAndRotation(pos - upright * p.positionOffset, upright);
            g.transform.SetPositionAndRotation(pos, rot);
            if (g.radarIcon != null) g.radarIcon.position = pos;

            // Anything below a height of -80 counts as inside the factory.
            bool factory = r.transform.position.y < -80f;
            if (g.isInFactory != factory) g.isInFactory = factory;

            bool inShip = r.InShip;
            // The elevator call is made only when a flag actually differs from where he is.
            if (g.isInShipRoom != inShip || g.isInElevator != inShip)
            {
                var me = GameNetworkManager.Instance?.localPlayerController;
                if (me != null) me.SetItemInElevator(inShip, inShip, g);
            }
        }

        // Lets go of the item and has it fall to the given floor point, under the ship when that point
        // is inside the ship and under the props container otherwise.
        static void Release(GrabbableObject g, Vector3 floor)
        {
            StartOfRound round = StartOfRound.Instance;
            g.parentObject = null;
            g.isHeldByEnemy = false;

            // Being inside the outer ship bounds decides the elevator flag and the parent. The
            // inner room bounds decide the ship room flag.
            bool ship = round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(floor);
            bool inner = round != null && round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(floor);

            Transform under = round == null ? null : (ship ? round.elevatorTransform : round.propsContainer);
            // The parent is set before the fall positions are computed, because those are
            // converted into its local space.
            if (under != null) g.transform.SetParent(under, true);
            g.EnablePhysics(enable: true);
            g.fallTime = 0f;
            g.hasHitGround = false;
            g.reachedFloorTarget = false;

            // Fall positions are local to the new parent.
            g.startFallingPosition = under != null ? under.InverseTransformPoint(g.transform.position) : g.transform.position;
            g.targetFloorPosition = under != null ? under.InverseTransformPoint(floor) : floor;
            g.floorYRot = -1;

            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me != null)
            {
                if (g.isInShipRoom != inner || g.isInElevator != ship)
                    me.SetItemInElevator(inner, ship, g);
            }
            // A throw is logged, so one bad item doesn't stop the rest of the tick or the reset.
            try { g.DiscardItemFromEnemy(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Rocky: {g.name} on release: {e.Message}"); }
        }

        static void Forget(GrabbableObject g)
        {
            _mine.Remove(g);
            g.isHeldByEnemy = false;
        }

        static Transform Holder(Rocky r, int i)
        {
            // Both holders are rebuilt if the first one was destroyed. They are children of Rocky,
            // so they go when he does.
            if (_holders == null || _holders[0] == null)
            {
                _holders = new Transform[2];
                for (int k = 0; k < 2; k++)
                {
                    var go = new GameObject("RockyCarry" + k);
                    go.transform.SetParent(r.transform, false);
                    _holders[k] = go.transform;
                }
            }
            return _holders[Mathf.Clamp(i, 0, 1)];
        }

        static bool IsHolder(Transform t)
        {
            if (_holders == null || t == null) return false;
            foreach (Transform h in _holders) if (h == t) return true;
            return false;
        }

        /// <summary>The grabbable object spawned under the given network id, or <c>null</c>.</summary>
        static GrabbableObject Find(ulong id)
        {
            var net = NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return null;
            // Unity's null check also catches an object that was destroyed but is still listed.
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null) return null;
            return obj.GetComponentInChildren<GrabbableObject>();
        }

        static readonly List<Give> _gives = new List<Give>();

        // The host's view: what he is holding.
        static readonly List<GrabbableObject> _held = new List<GrabbableObject>();
        // Client views.
        static ulong[] _stateIds = new ulong[0];
        static readonly Dictionary<GrabbableObject, float> _mine = new Dictionary<GrabbableObject, float>();
        static readonly Dictionary<ulong, float> _released = new Dictionary<ulong, float>();
        static readonly List<GrabbableObject> _tmp = new List<GrabbableObject>();

        struct Give { public ulong Id, From; public float Until; }

        static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> GrabbingRef =
            AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("currentlyGrabbingObject");
    }
}
