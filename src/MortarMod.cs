/*
 * Stops the local player's projectile attacks from passing through a nearby mortar operator, draws
 * the mortar sight reticle, and keeps distant aim points loaded, populated and drawn in detail.
 * MortarStreaming builds a per-frame list of focus points from the active mortar target, retained
 * shell flights, the aim retention window and coordinate mode. It publishes them through
 * server-synced player data and the player's ZDO, and other peers decode and validate them.
 * GetPlayerFocuses feeds the spawn-zone patch and the creature LOD override. Tick must run
 * regularly: it republishes every half second and clears state when the local player changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MortarMod
{
    static class MortarOperatorSafety
    {
        /// <summary>
        /// The ZDO value is a network-time second; the player is an operator while it is greater
        /// than the current network time.
        /// </summary>
        public const string LeaseKey = "mortar_operator_until_v1";
        /// <summary>
        /// Earliest Time.time for the next "operator_blocked" message, shared by every shot check.
        /// </summary>
        static float _messageAt;

        /// <summary>
        /// The local player counts at once while aiming an active mortar, without waiting for the
        /// lease; anyone else counts only through the lease stored on their ZDO, and a missing,
        /// dead or invalid player never counts.
        /// </summary>
        public static bool IsOperator(Player player)
        {
            if (!player || player.IsDead()) return false;
            if (player == Player.m_localPlayer && MortarLogic.ActiveMortar) return true;
            var view = player.GetComponent<ZNetView>();
            return view && view.IsValid() && ZNet.instance
                && view.GetZDO().GetLong(LeaseKey, 0L) > (long)ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// Checks each other operator within 3 m of the shooter and stops at the first one the line
        /// crosses. The message appears at most once per 0.7 s, but the shot is still blocked
        /// between messages.
        /// </summary>
        public static bool BlocksShot(Player shooter, Vector3 origin, Vector3 direction)
        {
            if (!shooter) return false;
            // IntersectsOperator reads the dot product as a distance along the ray, so the
            // direction has to be unit length.
            direction.Normalize();
            foreach (var operatorPlayer in Player.GetAllPlayers())
            {
                if (operatorPlayer == shooter || !IsOperator(operatorPlayer)) continue;
                if (Vector3.Distance(shooter.transform.position, operatorPlayer.transform.position) > 3f) continue;
                var feet = operatorPlayer.transform.position + Vector3.up * 0.4f;
                var head = operatorPlayer.GetEyePoint();
                if (!MortarDirectBallistics.IntersectsOperator(origin, direction, feet, head)) continue;
                if (Time.time >= _messageAt)
                {
                    shooter.Message(MessageHud.MessageType.Center, MortarText.Get("operator_blocked"));
                    _messageAt = Time.time + 0.7f;
                }
                return true;
            }
            return false;
        }
    }

    // Cancels a local projectile attack whose line passes through a nearby mortar operator.
    [HarmonyPatch(typeof(Attack), "Start")]
    public static class MortarOperatorShotPatch
    {
        /// <summary>
        /// Only the local player's projectile attacks are checked. Returning false skips the
        /// original Start, and __result false reports that the attack did not begin.
        /// </summary>
        public static bool Prefix(Attack __instance, Humanoid character, ref bool __result)
        {
            var shooter = character as Player;
            if (__instance.m_attackType != Attack.AttackType.Projectile
                || shooter != Player.m_localPlayer || !shooter) return true;
            if (!MortarOperatorSafety.BlocksShot(shooter, shooter.GetEyePoint(), shooter.GetLookDir())) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The reticle is built from flat white quads centred on the graphic's local origin; all sizes
    /// are in local UI units.
    /// </summary>
    public sealed class MortarSightGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Eight 39° arcs placed every 45° leave 6° gaps centred on the multiples of 45°: ring
            // 0 covers 3–42°, ring 1 covers 48–87°, so the gap spans 42–48°.
            for (var ring = 0; ring < 8; ring++) Arc(mesh, 30f, ring * 45f + 3f, 39f, 2.2f);
            // Four thinner 54° arcs at radius 18 are placed every 90° starting at 18°, each
            // covering 18–72° within its quarter.
            for (var ray = 0; ray < 4; ray++) Arc(mesh, 18f, ray * 90f + 18f, 54f, .9f);
            // With a width twice the radius, the inner edge sits at radius 0, so this draws a
            // filled dot rather than a ring.
            Arc(mesh, 1.4f, 0f, 360f, 2.8f);
        }

        /// <summary>
        /// Splits the sweep into 24 quads, each running between the inner and outer edge at two
        /// neighbouring angles. The vertex count is read before the quad is added, so the triangle
        /// indices point at this quad's four vertices. For example, radius 30 and width 2.2 give
        /// edges at 28.9 and 31.1.
        /// </summary>
        static void Arc(VertexHelper mesh, float radius, float start, float sweep, float width)
        {
            const int segments = 24;
            for (var i = 0; i < segments; i++)
            {
                var a0 = (start + sweep * i / segments) * Mathf.Deg2Rad;
                var a1 = (start + sweep * (i + 1) / segments) * Mathf.Deg2Rad;
                var d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                var d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                var vertex = mesh.currentVertCount;
                mesh.AddVert(d0 * (radius - width * .5f), Color.white, Vector2.zero);
                mesh.AddVert(d0 * (radius + width * .5f), Color.white, Vector2.zero);
                mesh.AddVert(d1 * (radius + width * .5f), Color.white, Vector2.zero);
                mesh.AddVert(d1 * (radius - width * .5f), Color.white, Vector2.zero);
                mesh.AddTriangle(vertex, vertex + 1, vertex + 2);
                mesh.AddTriangle(vertex, vertex + 2, vertex + 3);
            }
        }
    }

    static class MortarDirectBallistics
    {
        public const float Speed = 42f;
        public const float Gravity = 9.81f;

        /// <summary>
        /// At yaw 0 and pitch 0 the result is (0,0,1); at yaw 90 it is (1,0,0). The y component is
        /// negated, so positive pitch looks down: pitch 90 gives (0,-1,0). The result always has
        /// unit length.
        /// </summary>
        public static Vector3 ViewDirection(float yaw, float pitch)
        {
            yaw *= Mathf.Deg2Rad; pitch *= Mathf.Deg2Rad;
            var cosPitch = Mathf.Cos(pitch);
            return new Vector3(Mathf.Sin(yaw) * cosPitch, -Mathf.Sin(pitch), Mathf.Cos(yaw) * cosPitch);
        }

        /// <summary>
        /// Rejects any NaN or infinite component, a squared length that overflows to infinity, and
        /// vectors of length 0.01 or less (0.0001 squared).
        /// </summary>
        public static bool ValidLook(Vector3 value)
        {
            var squared = value.sqrMagnitude;
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z)
                && !float.IsInfinity(squared) && squared > .0001f;
        }

        /// <summary>
        /// Constant-acceleration position with gravity acting down. Example: velocity (0,10,0),
        /// gravity 9.81 and time 1 give start + (0, 10 − 4.905, 0) = start + (0, 5.095, 0).
        /// </summary>
        public static Vector3 Position(Vector3 start, Vector3 velocity, float gravity, float time)
        {
            return start + velocity * time - Vector3.up * (.5f * gravity * time * time);
        }

        /// <summary>
        /// Samples three points on the body: feet, the midpoint and the head. A point counts when
        /// it lies between 0.15 behind and 3.5 ahead of the origin along the ray and within 0.65 of
        /// the ray sideways. For the slightly-behind points, Max(0, along) measures the distance
        /// from the origin itself.
        /// </summary>
        public static bool IntersectsOperator(Vector3 origin, Vector3 direction, Vector3 feet, Vector3 head)
        {
            const float radius = .65f;
            for (var i = 0; i <= 2; i++)
            {
                var delta = Vector3.Lerp(feet, head, i * .5f) - origin;
                var along = Vector3.Dot(delta, direction);
                if (along < -.15f || along > 3.5f) continue;
                if ((delta - direction * Mathf.Max(0f, along)).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }

    static class MortarAmmoRecovery
    {
        /// <summary>
        /// Removes rounds from the front only while drop accepts them, and calls persist after each
        /// removal so saved state follows the queue. The first refused round stops the loop and
        /// keeps the rest in order; an empty queue calls nothing.
        /// </summary>
        public static void Drain(AmmoQueue queue, Func<AmmoRound, bool> drop, Action persist)
        {
            while (queue.Count > 0 && drop(queue[0])) { queue.Dequeue(); persist(); }
        }
    }

    // Keeps creatures near the mortar or its focuses rendered at full LOD while aiming.
    static class MortarCreatureVisibility
    {
        /// <summary>
        /// Reads the character's private LOD group field through Harmony.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, LODGroup> CharacterLod =
            AccessTools.FieldRefAccess<Character, LODGroup>("m_lodGroup");
        /// <summary>
        /// Thresholds and enabled state are captured the first time a group is changed, so
        /// restoring returns the values from before any override.
        /// </summary>
        static readonly Dictionary<LODGroup, OriginalLod> Originals = new Dictionary<LODGroup, OriginalLod>();
        /// <summary>
        /// Groups found in range during the current update.
        /// </summary>
        static readonly HashSet<LODGroup> Current = new HashSet<LODGroup>();
        /// <summary>
        /// Reused buffer, because Originals cannot be changed while it is being enumerated.
        /// </summary>
        static readonly List<LODGroup> Removed = new List<LODGroup>();
        sealed class OriginalLod { public float[] Thresholds; public bool Enabled; }
        static float _nextUpdate;
        static float _startedAt;
        static bool _logged;

        /// <summary>
        /// Runs at most every 0.1 s of unscaled time. When no mortar is active, it restores every
        /// group and resets the timers, so the next aiming session starts fresh.
        /// </summary>
        public static void Update()
        {
            var mortar = MortarLogic.ActiveMortar;
            if (!mortar) { RestoreAll(); _nextUpdate = 0f; _startedAt = 0f; _logged = false; return; }
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + .1f;
            if (_startedAt == 0f) _startedAt = Time.unscaledTime;
            Current.Clear();
            const float visibleRadius = 224f;
            var creatures = Character.GetAllCharacters();
            foreach (var character in creatures)
            {
                if (!character || character == Player.m_localPlayer) continue;
                // Only the horizontal distance counts. A creature beyond 224 m is still included
                // if it lies in one of the local focus areas.
                var delta = character.transform.position - mortar.transform.position;
                delta.y = 0f;
                if (delta.sqrMagnitude > visibleRadius * visibleRadius
                    && !MortarFocusSelection.Contains(character.transform.position, MortarStreaming.GetLocalFocuses())) continue;
                var group = CharacterLod.Invoke(character);
                if (!group) continue;
                var lods = group.GetLODs();
                if (lods.Length == 0) continue;
                Current.Add(group);
                if (!Originals.ContainsKey(group))
                {
                    var thresholds = new float[lods.Length];
                    for (var i = 0; i < lods.Length; i++) thresholds[i] = lods[i].screenRelativeTransitionHeight;
                    Originals.Add(group, new OriginalLod { Thresholds = thresholds, Enabled = group.enabled });
                }
                var last = lods.Length - 1;
                // Lowering the last LOD's threshold to 0.001 keeps the model drawn until it is
                // almost invisible on screen. SetLODs is called only when the value actually
                // changes.
                if (lods[last].screenRelativeTransitionHeight > .001f) { lods[last].screenRelativeTransitionHeight = .001f; group.SetLODs(lods); }
                group.enabled = true;
            }
            Removed.Clear();
            // Groups that were destroyed or have left the area get their saved values back and are
            // forgotten.
            foreach (var pair in Originals) if (!pair.Key || !Current.Contains(pair.Key)) Removed.Add(pair.Key);
            foreach (var group in Removed) { Restore(group, Originals[group]); Originals.Remove(group); }
            // Logs once, a second after aiming starts.
            if (!_logged && Time.unscaledTime - _startedAt >= 1f)
            {
                Jotunn.Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[Mortar] Видимость прицела: загружено персонажей={0}, LOD в области={1}.", creatures.Count, Current.Count));
                _logged = true;
            }
        }

        /// <summary>
        /// Copies back only as many thresholds as both arrays hold, in case the group's LOD count
        /// changed.
        /// </summary>
        static void Restore(LODGroup group, OriginalLod original)
        {
            if (!group) return;
            var lods = group.GetLODs();
            for (var i = 0; i < lods.Length && i < original.Thresholds.Length; i++) lods[i].screenRelativeTransitionHeight = original.Thresholds[i];
            group.SetLODs(lods);
            group.enabled = original.Enabled;
        }

        public static void RestoreAll()
        {
            foreach (var pair in Originals) Restore(pair.Key, pair.Value);
            Originals.Clear(); Current.Clear(); Removed.Clear();
        }
    }

    static class MortarStreaming
    {
        const string FocusKey = "MortarMod.Focus";
        const string CoordinateKey = MortarCoordinateMode.MissionKey;
        const string FocusPositionKey = "mortar_focus_position";
        const string FocusExpiryKey = "mortar_focus_expiry";
        /// <summary>
        /// A radius of 2 zones means a 5×5 block around a focus, used both for generation and for
        /// the temporary simulation distance.
        /// </summary>
        internal const int FocusNearZones = 2;
        /// <summary>
        /// Harmony accessors into private members of ZNet, ZoneSystem and SpawnSystem.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNet, Dictionary<string, string>> PlayerData =
            AccessTools.FieldRefAccess<ZNet, Dictionary<string, string>>("m_serverSyncedPlayerData");
        static readonly Action<ZNet, ZNetPeer> SendPlayerData =
            AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(AccessTools.Method(typeof(ZNet), "SendServerSyncPlayerData"));
        internal static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> ZoneDistance =
            AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance");
        internal static readonly Func<ZoneSystem, Vector2s, bool> PokeZone =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));
        static readonly Func<ZoneSystem, Vector3, bool> CreateLocalZones =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"));
        static readonly Func<ZoneSystem, Vector2s, bool> IsZoneGenerated =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated"));
        delegate bool SpawnZoneDelegate(ZoneSystem system, Vector2s zone, ZoneSystem.SpawnMode mode, out GameObject root);
        static readonly SpawnZoneDelegate SpawnZone = AccessTools.MethodDelegate<SpawnZoneDelegate>(AccessTools.Method(typeof(ZoneSystem), "SpawnZone"));
        internal static readonly Func<SpawnSystem, Vector3, float, bool> InsideZone =
            AccessTools.MethodDelegate<Func<SpawnSystem, Vector3, float, bool>>(AccessTools.Method(typeof(SpawnSystem), "InsideZone"));
        internal delegate bool SpawnPointTest(SpawnSystem system, SpawnSystem.SpawnData spawn, ref Vector3 point);
        internal static readonly SpawnPointTest IsSpawnPointGood =
            AccessTools.MethodDelegate<SpawnPointTest>(AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood"));
        /// <summary>
        /// End time and focus of the latest Retain call; this focus stays in Focus even after the
        /// time runs out.
        /// </summary>
        static float _retainedUntil;
        static Vector3 _retainedFocus;
        /// <summary>
        /// Aim focus held for 60 s by RetainAim and used when no mortar is active.
        /// </summary>
        static float _aimRetainedUntil;
        static Vector3 _aimRetainedFocus;
        sealed class FlightFocus { public Vector3 Position; public float Until; }
        static readonly List<FlightFocus> Flights = new List<FlightFocus>();
        static readonly Vector3[] NoFocuses = new Vector3[0];
        /// <summary>
        /// Snapshot cache, valid while _snapshotFrame equals the current frame.
        /// </summary>
        static Vector3[] _snapshot = NoFocuses;
        static int _snapshotFrame = -1;
        static float _publishAt;
        static bool _wasStreaming;
        static Player _publishedPlayer;
        /// <summary>
        /// Re-entry guard for LoadFocusZones; internal so other code can tell a focus load is in
        /// progress.
        /// </summary>
        internal static bool LoadingFocusZones;

        /// <summary>
        /// True only with a local player and an active mortar, a coordinate job, or an open
        /// retention window.
        /// </summary>
        internal static bool NeedsStreaming => Player.m_localPlayer && (MortarLogic.ActiveMortar
            || MortarCoordinateMode.HasJob || Time.time < _retainedUntil || Time.time < _aimRetainedUntil);
        /// <summary>
        /// Priority order: coordinate mission target, then the active mortar's target, then the aim
        /// focus while retained, then the last Retain focus.
        /// </summary>
        internal static Vector3 Focus => MortarCoordinateMode.HasJob ? MortarCoordinateMode.MissionTarget
            : (MortarLogic.ActiveMortar ? MortarLogic.ActiveMortar.GetTargetPosition() : (Time.time < _aimRetainedUntil ? _aimRetainedFocus : _retainedFocus));
        internal static void Invalidate() => _snapshotFrame = -1;

        // Frame-cached snapshot; every caller gets the same array per frame.
        internal static Vector3[] GetLocalFocuses()
        {
            if (!NeedsStreaming) return NoFocuses;
            if (_snapshotFrame == Time.frameCount) return _snapshot;
            Flights.RemoveAll(flight => flight.Until <= Time.time);
            var focuses = new List<Vector3>();
            if (MortarLogic.ActiveMortar) focuses.Add(MortarLogic.ActiveMortar.GetTargetPosition());
            else if (Time.time < _aimRetainedUntil) focuses.Add(_aimRetainedFocus);
            foreach (var flight in Flights) focuses.Add(flight.Position);
            var count = focuses.Count;
            // The count is fixed before the loop, so added midpoints are not processed again.
            // Example: with the player at the origin and a focus at (300,0,0), (150,0,0) is added;
            // a focus 500 m away adds nothing.
            for (var i = 0; i < count; i++) if (Vector3.Distance(Player.m_localPlayer.transform.position, focuses[i]) <= 420f) focuses.Add((Player.m_localPlayer.transform.position + focuses[i]) * .5f);
            focuses.AddRange(MortarCoordinateMode.LocalFocuses);
            _snapshotFrame = Time.frameCount;
            return _snapshot = focuses.ToArray();
        }

        /// <summary>
        /// Temporarily shrinks the simulation distance to the focus radius and creates local zones
        /// once for each distinct focus zone. The original distance and the guard are restored in
        /// finally, even if zone creation throws.
        /// </summary>
        internal static void LoadFocusZones(ZoneSystem system)
        {
            if (LoadingFocusZones || !NeedsStreaming) return;
            var distance = ZoneDistance.Invoke(system);
            LoadingFocusZones = true;
            try
            {
                ZoneDistance.Invoke(system) = new SimulationDistance(FocusNearZones, 0, false);
                var zones = new HashSet<Vector2s>();
                foreach (var focus in GetLocalFocuses())
                {
                    if (zones.Add(ZoneSystem.GetZone(focus))) CreateLocalZones.Invoke(system, focus);
                }
            }
            finally { ZoneDistance.Invoke(system) = distance; LoadingFocusZones = false; }
        }

        /// <summary>
        /// Mathf.Max means the window can only be extended, while each flight entry expires on its
        /// own. The snapshot is invalidated and the change is published at once.
        /// </summary>
        internal static void Retain(Vector3 focus, float seconds)
        {
            _retainedFocus = focus; _retainedUntil = Mathf.Max(_retainedUntil, Time.time + seconds);
            Flights.Add(new FlightFocus { Position = focus, Until = Time.time + seconds });
            _snapshotFrame = -1; Publish(true);
        }

        /// <summary>
        /// Replaces any previous aim focus and restarts its 60 s window; it does not publish.
        /// </summary>
        internal static void RetainAim(Vector3 focus) { _aimRetainedFocus = focus; _aimRetainedUntil = Time.time + 60f; _snapshotFrame = -1; }

        /// <summary>
        /// Drops all retention when there is no local player. If the published player has changed,
        /// it first zeroes that player's ZDO expiry. It publishes every 0.5 s, or at once when
        /// streaming turns on or off, and only that change counts as immediate.
        /// </summary>
        internal static void Tick()
        {
            if (!Player.m_localPlayer) { _retainedUntil = 0f; _aimRetainedUntil = 0f; Flights.Clear(); _snapshotFrame = -1; }
            if (_publishedPlayer && _publishedPlayer != Player.m_localPlayer)
            {
                ClearPlayerFocus(_publishedPlayer); _retainedUntil = 0f; _aimRetainedUntil = 0f; _snapshotFrame = -1; Flights.Clear(); _publishedPlayer = null;
            }
            if (Time.time >= _publishAt || _wasStreaming != NeedsStreaming) Publish(_wasStreaming != NeedsStreaming);
        }

        /// <summary>
        /// Each anchor is "x|y|z|expiry", using round-trip formatting and joined with ';', with at
        /// most 128 anchors. The expiry is network time plus 8 s. The ZDO receives only the main
        /// focus, and only when this client owns it. When not the server, it pushes the synced data
        /// to each ready peer, unless idle and not immediate.
        /// </summary>
        internal static void Publish(bool immediate)
        {
            if (!ZNet.instance) return;
            _publishAt = Time.time + .5f;
            var streaming = NeedsStreaming;
            var data = PlayerData.Invoke(ZNet.instance);
            var coordinate = MortarCoordinateMode.MissionIdentity;
            if (coordinate.Length > 0) data[CoordinateKey] = coordinate; else data.Remove(CoordinateKey);
            var local = Player.m_localPlayer;
            var localView = local ? local.GetComponent<ZNetView>() : null;
            if (streaming)
            {
                var validation = Focus;
                var expires = ZNet.instance.GetTimeSeconds() + 8d;
                var anchors = new List<string>();
                foreach (var candidate in GetLocalFocuses())
                {
                    if (anchors.Count >= 128) break;
                    anchors.Add(candidate.x.ToString("R", CultureInfo.InvariantCulture) + "|"
                        + candidate.y.ToString("R", CultureInfo.InvariantCulture) + "|"
                        + candidate.z.ToString("R", CultureInfo.InvariantCulture) + "|"
                        + expires.ToString("R", CultureInfo.InvariantCulture));
                }
                data[FocusKey] = string.Join(";", anchors);
                if (localView && localView.IsValid() && localView.IsOwner())
                {
                    localView.GetZDO().Set(FocusPositionKey, validation);
                    localView.GetZDO().Set(FocusExpiryKey, (float)expires);
                    _publishedPlayer = local;
                }
            }
            else
            {
                data.Remove(FocusKey);
                if (_publishedPlayer) ClearPlayerFocus(_publishedPlayer);
                _publishedPlayer = null;
            }
            _wasStreaming = streaming;
            if ((immediate | streaming) && !ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) SendPlayerData.Invoke(ZNet.instance, peer);
            }
        }

        /// <summary>
        /// A zero expiry is always in the past, so TryGetPlayerFocus rejects the stored focus.
        /// </summary>
        static void ClearPlayerFocus(Player player)
        {
            var view = player ? player.GetComponent<ZNetView>() : null;
            if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(FocusExpiryKey, 0f);
        }

        /// <summary>
        /// Zeroes every window, clears the published player's ZDO expiry and removes both synced
        /// entries.
        /// </summary>
        internal static void Clear()
        {
            _retainedUntil = 0f; _aimRetainedUntil = 0f; _snapshotFrame = -1; Flights.Clear();
            if (_publishedPlayer) ClearPlayerFocus(_publishedPlayer);
            if (ZNet.instance) PlayerData.Invoke(ZNet.instance).Remove(FocusKey);
            if (ZNet.instance) PlayerData.Invoke(ZNet.instance).Remove(CoordinateKey);
            _publishedPlayer = null; _wasStreaming = false;
        }

        /// <summary>
        /// Returns the first decoded focus, or zero and false when there is none.
        /// </summary>
        internal static bool TryGetPeerFocus(ZNetPeer peer, out Vector3 focus)
        {
            var focuses = GetPeerFocuses(peer);
            focus = focuses.Length > 0 ? focuses[0] : Vector3.zero;
            return focuses.Length > 0;
        }

        /// <summary>
        /// Ignores values longer than 16384 characters, decodes at most 128 parts and skips any
        /// that fail, then adds the coordinate-mode focuses.
        /// </summary>
        internal static Vector3[] GetPeerFocuses(ZNetPeer peer)
        {
            if (peer == null || !ZNet.instance) return new Vector3[0];
            var focuses = new List<Vector3>();
            if (peer.m_serverSyncedPlayerData.TryGetValue(FocusKey, out var value) && value.Length <= 16384)
            {
                foreach (var part in value.Split(';'))
                {
                    if (focuses.Count >= 128) break;
                    if (TryDecodeFocus(peer, part, out var decoded)) focuses.Add(decoded);
                }
            }
            focuses.AddRange(MortarCoordinateMode.PeerFocuses(peer));
            return focuses.ToArray();
        }

        /// <summary>
        /// Requires four finite numbers and an expiry between now and 15 s ahead. The focus must
        /// lie within 210 m horizontally of the peer's reference position (44100 = 210²) unless
        /// coordinate mode allows it. Example: a focus 300 m away is rejected without that
        /// permission.
        /// </summary>
        static bool TryDecodeFocus(ZNetPeer peer, string value, out Vector3 focus)
        {
            focus = Vector3.zero;
            var parts = value.Split('|');
            if (parts.Length != 4 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var expires)
                || double.IsNaN(expires) || double.IsInfinity(expires) || expires < ZNet.instance.GetTimeSeconds() || expires > ZNet.instance.GetTimeSeconds() + 15d
                || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            focus = new Vector3(x, y, z);
            var delta = focus - peer.GetRefPos();
            delta.y = 0f;
            return delta.sqrMagnitude <= 44100f || MortarCoordinateMode.AllowsPeerFocus(peer, focus);
        }

        /// <summary>
        /// If the focus zone is missing, it is spawned as a ghost. Otherwise the 5×5 block is
        /// scanned row by row, and the first missing zone is spawned before returning, so repeated
        /// calls fill the block over time.
        /// </summary>
        internal static void GenerateFocus(ZoneSystem system, Vector3 focus)
        {
            var zone = ZoneSystem.GetZone(focus);
            if (!IsZoneGenerated.Invoke(system, zone)) SpawnZone.Invoke(system, zone, ZoneSystem.SpawnMode.Ghost, out _);
            else
            {
                // At most one missing neighbour zone is generated per call.
                for (var dz = -FocusNearZones; dz <= FocusNearZones; dz++)
                {
                    for (var dx = -FocusNearZones; dx <= FocusNearZones; dx++)
                    {
                        var near = new Vector2s(zone.x + dx, zone.y + dz);
                        if (!IsZoneGenerated.Invoke(system, near)) { SpawnZone.Invoke(system, near, ZoneSystem.SpawnMode.Ghost, out _); return; }
                    }
                }
            }
        }

        /// <summary>
        /// The local player uses its own snapshot. A remote player uses their peer's synced list
        /// first, then falls back to the single focus in their ZDO.
        /// </summary>
        internal static Vector3[] GetPlayerFocuses(Player player)
        {
            if (!player || player.IsDead() || !ZNet.instance) return NoFocuses;
            if (player == Player.m_localPlayer) return GetLocalFocuses();
            var view = player.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                var peerFocuses = GetPeerFocuses(ZNet.instance.GetPeer(view.GetZDO().GetOwner()));
                if (peerFocuses.Length > 0) return peerFocuses;
            }
            return TryGetPlayerFocus(player, out var focus) ? new[] { focus } : NoFocuses;
        }

        /// <summary>
        /// The local player's live focus wins while streaming. Otherwise the ZDO expiry must fall
        /// within the next 15 s, and the focus must lie within 210 m of the player unless
        /// coordinate mode allows it. A missing position defaults to the player's own position.
        /// </summary>
        internal static bool TryGetPlayerFocus(Player player, out Vector3 focus)
        {
            focus = Vector3.zero;
            if (!player || player.IsDead() || !ZNet.instance) return false;
            if (player == Player.m_localPlayer && NeedsStreaming) { focus = Focus; return true; }
            var view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            var expires = zdo.GetFloat(FocusExpiryKey, 0f);
            if (expires < ZNet.instance.GetTimeSeconds() || expires > ZNet.instance.GetTimeSeconds() + 15d) return false;
            focus = zdo.GetVec3(FocusPositionKey, player.transform.position);
            var delta = focus - player.transform.position;
            delta.y = 0f;
            return !float.IsNaN(delta.sqrMagnitude) && (delta.sqrMagnitude <= 44100f
                || MortarCoordinateMode.AllowsPeerFocus(ZNet.instance.GetPeer(view.GetZDO().GetOwner()), focus));
        }
    }

    // Counts a player as present in a spawn zone when one of that player's mortar focuses lies inside it.
    [HarmonyPatch(typeof(SpawnSystem), "GetPlayersInZone")]
    public static class MortarSpawnPlayersPatch
    {
        /// <summary>
        /// Players already listed are skipped. A player is added once, on the first focus found
        /// inside this spawn system's zone.
        /// </summary>
        public static void Postfix(SpawnSystem __instance, List<Player> players)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (players.Contains(player)) continue;
                foreach (var focus in MortarStreaming.GetPlayerFocuses(player))
                {
                    if (!MortarStreaming.InsideZone.Invoke(__instance, focus, 0f)) continue;
                    players.Add(player);
                    break;
                }
            }
        }
    }
}
