/*
 * Runs coordinate fire missions for mortars. Update reads keys: Y opens a grid map for a nearby
 * mortar, and Select turns the chosen cell into a Job. Each frame UpdateJob refreshes, aims and,
 * for automatic jobs, fires through TryVolley. J launches deferred jobs and U cancels pending
 * ones. The static Instance exposes this state to the Harmony patches below. Those patches
 * suppress the native minimap while the grid map is open or has just closed, and stop a busy
 * mortar from being removed. PeerFocuses rebuilds and checks another peer's missions from its
 * synced identity string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MortarMod
{
    public sealed class MortarCoordinateMode : MonoBehaviour
    {
        /// <summary>
        /// Key into a peer's server-synced player data; PeerFocuses reads the MissionIdentity
        /// string stored under it.
        /// </summary>
        internal const string MissionKey = "MortarMod.Coordinate";
        internal static MortarCoordinateMode Instance;
        private MortarCoordinateMap _map;
        /// <summary>
        /// Caps how many ';'-separated entries PeerFocuses examines from one peer's string.
        /// </summary>
        private const int MaxNetworkMissions = 128;
        private readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Starts at -10 so that BlocksMapInput's frame test (frameCount &lt;= -9) is false until
        /// MapClosed has run once.
        /// </summary>
        private static int _closedFrame = -10;
        internal static bool MapOpen => Instance && Instance._map && Instance._map.IsOpen;
        /// <summary>
        /// Stays true for the frame the map closed and the one after, so the patched native
        /// Minimap.Update is still skipped on that next frame.
        /// </summary>
        internal static bool BlocksMapInput => MapOpen || Time.frameCount <= _closedFrame + 1; internal static void MapClosed() => _closedFrame = Time.frameCount;
        internal static bool HasJob => Instance && Instance._jobs.Exists(job => job.Mortar && job.Mortar.CoordinateData != null);
        /// <summary>
        /// Returns the target of the first job that still has coordinate data, or Vector3.zero when
        /// there is none.
        /// </summary>
        internal static Vector3 MissionTarget { get { if (Instance) foreach (var job in Instance._jobs) if (job.Mortar && job.Mortar.CoordinateData != null) return job.Mortar.CoordinateData.GetVec3(MortarLogic.CoordinateTargetKey, Vector3.zero); return Vector3.zero; } }
        internal static string MissionIdentity
        {
            get
            {
                var identities = new List<string>();
                if (Instance)
                    foreach (var job in Instance._jobs)
                    {
                        var zdo = job.Mortar ? job.Mortar.CoordinateData : null;
                        if (zdo != null)
                            identities.Add(zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + "|" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture));
                    }
                // Produces "UserID|ID" pairs joined by ';', for example "12|7;12|9", which is
                // exactly the format PeerFocuses parses. It is an empty string when there are no
                // live jobs.
                return string.Join(";", identities);
            }
        }
        /// <summary>
        /// Concatenates the focus points of every live job, taken from each mortar's current
        /// position and stored target.
        /// </summary>
        internal static Vector3[] LocalFocuses { get { var result = new List<Vector3>(); if (Instance) foreach (var job in Instance._jobs) if (job.Mortar && job.Mortar.CoordinateData != null) result.AddRange(MortarCoordinateGrid.Focuses(job.Mortar.transform.position, job.Mortar.CoordinateData.GetVec3(MortarLogic.CoordinateTargetKey, Vector3.zero))); return result.ToArray(); } }
        private void Awake() => Instance = this;

        /// <summary>
        /// The !MapOpen guard is needed because the IsOpen patch reports the minimap as open while
        /// the grid map is shown, which would otherwise block the grid map's own input.
        /// </summary>
        private bool Blocked() => InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || (!MapOpen && Minimap.IsOpen());

        private void Update()
        {
            var player = Player.m_localPlayer;
            if (!player || player.IsDead() || !ZNet.instance)
            {
                // With no live player or network, every job is dropped, completed ones included.
                Cancel(false, true);
                CloseMap();
                return;
            }

            // U only cancels jobs that have not completed. Completed jobs stay so their flight can
            // finish.
            if (_jobs.Count > 0 && !MapOpen && !Blocked() && ZInput.GetKeyDown(KeyCode.U))
            {
                Cancel(true, false);
                return;
            }

            // Iterates backwards so RemoveAt does not skip the next job. A false result from
            // UpdateJob means the job is finished or invalid.
            for (var i = _jobs.Count - 1; i >= 0; i--)
                if (!UpdateJob(_jobs[i], player))
                {
                    _jobs.RemoveAt(i);
                    MortarStreaming.Invalidate();
                }

            // Jobs are still updated while teleporting; only the map is shut.
            if (player.IsTeleporting())
            {
                CloseMap();
                return;
            }

            if (MapOpen)
            {
                // Y or U toggles the map closed. J still launches deferred jobs while the map is
                // open.
                if (Blocked() || !_map.Mortar || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Y) || ZInput.GetKeyDown(KeyCode.U))
                {
                    CloseMap();
                    return;
                }
                if (ZInput.GetKeyDown(KeyCode.J)) LaunchPrepared(player);
                return;
            }

            if (Blocked()) return;
            if (ZInput.GetKeyDown(KeyCode.J)) { LaunchPrepared(player); return; }
            if (!ZInput.GetKeyDown(KeyCode.Y)) return;

            var mortar = MortarLogic.ActiveMortar;
            if (!mortar)
            {
                var hovered = player.GetHoverObject();
                mortar = hovered ? hovered.GetComponentInParent<MortarLogic>() : null;
            }
            // A mortar qualifies only if it is not busy, has no job from this client, and is
            // within 5 units of the player.
            if (!mortar || mortar.CoordinateBusy || _jobs.Exists(pending => pending.Mortar == mortar) ||
                Vector3.Distance(mortar.transform.position, player.transform.position) > 5f)
            {
                Say(MortarText.Get("choose_mortar"));
                return;
            }

            // The map component is created once on first use and reused afterwards.
            if (!_map) _map = gameObject.AddComponent<MortarCoordinateMap>();
            _map.Open(mortar);
        }

        /// <summary>
        /// column and row are zero-based. The map settings are copied before CloseMap runs, and the
        /// cell label adds one to the row, so row 2 appears as 3.
        /// </summary>
        internal void Select(int column, int row)
        {
            if (!MapOpen) return;
            var mortar = _map.Mortar;
            if (_jobs.Exists(pending => pending.Mortar == mortar)) return;
            var deferred = _map.Deferred;
            var highPrecision = _map.HighPrecision;
            var origin = _map.Origin;
            var target = MortarCoordinateGrid.Center(origin, column, row, _map.Cells);
            // If BeginCoordinates fails, no job is recorded.
            if (!mortar.BeginCoordinates(Player.m_localPlayer, origin, target, _map.Cells, highPrecision)) { Say(MortarText.Get("begin_failed")); return; }
            var job = new Job { Mortar = mortar, Cell = MortarCoordinateGrid.Column(column) + (row + 1), Schedule = new MortarCoordinateSchedule(ZNet.instance.GetTimeSeconds(), deferred, highPrecision) };
            _jobs.Add(job);
            CloseMap();
            MortarStreaming.Invalidate();
            MortarStreaming.Publish(true);
            Say(deferred ? MortarText.Get("aim_delayed", job.Cell) : MortarText.Get("aim_auto", job.Cell, job.Schedule.PreparationSeconds));
        }

        private bool UpdateJob(Job job, Player player)
        {
            if (!job.Mortar) { Say(MortarText.Get("destroyed", job.Cell)); return false; }
            var zdo = job.Mortar.CoordinateData;
            // When another session becomes controller, or the data disappears, the job is dropped
            // without a message.
            if (zdo == null || zdo.GetLong(MortarLogic.CoordinateControllerKey, 0L) != ZDOMan.GetSessionID()) return false;
            if (Time.time >= job.HeartbeatAt)
            {
                // A failed refresh keeps the job. Because HeartbeatAt is not advanced, the refresh
                // is retried next frame.
                if (!job.Mortar.RefreshCoordinates()) return true;
                MortarStreaming.Invalidate();
                job.HeartbeatAt = Time.time + 0.5f;
            }
            if (job.Schedule.Completed)
            {
                // A completed job waits until its shells' flight time ends before it releases the
                // mortar.
                if (Time.time < job.Mortar.CoordinateFlightUntil) return true;
                job.Mortar.CancelCoordinates();
                return false;
            }
            if (!job.Mortar.CoordinateBusy) { job.Mortar.CancelCoordinates(); Say(MortarText.Get("canceled", job.Cell)); return false; }
            var aligned = job.Mortar.AimCoordinates(out var loaded);
            var ready = job.Schedule.Ready(ZNet.instance.GetTimeSeconds(), loaded, aligned);
            // Announced holds the previous frame's readiness, so "ready" is shown only when a
            // deferred job turns ready. If readiness is lost and regained, the message shows
            // again.
            if (ready && !job.Announced && job.Schedule.Deferred) Say(MortarText.Get("ready", job.Cell));
            job.Announced = ready;
            // Automatic jobs fire here with trigger false and no extra messages beyond fired or
            // paused.
            if (!job.Schedule.Deferred && ready) TryVolley(job, player, false, true);
            return true;
        }

        private void LaunchPrepared(Player player)
        {
            var launched = 0;
            var paused = 0;
            // Only deferred, unfinished jobs count. Each one either launches or is counted as
            // paused for the summary message.
            foreach (var job in _jobs)
                if (job.Mortar && !job.Schedule.Completed && job.Schedule.Deferred)
                    if (TryVolley(job, player, true, false)) launched++;
                    else paused++;
            Say(launched == 0 && paused == 0 ? MortarText.Get("no_delayed") : MortarText.Get("battery", launched, paused));
        }

        /// <summary>
        /// trigger marks a manual launch for the schedule's ShouldFire check. notify controls the
        /// per-job fired and paused messages.
        /// </summary>
        private bool TryVolley(Job job, Player player, bool trigger, bool notify)
        {
            if (!job.Mortar.RefreshCoordinates())
                return false;
            var aligned = job.Mortar.AimCoordinates(out var loaded);
            if (!job.Schedule.ShouldFire(ZNet.instance.GetTimeSeconds(), loaded, aligned, trigger))
                return false;
            try
            {
                if (!job.Mortar.CoordinateVolley(player))
                {
                    // A refused volley, like an exception, turns the job into a deferred one, so
                    // it stops firing automatically and waits for J.
                    job.Schedule.Deferred = true;
                    if (notify) Say(MortarText.Get("paused", job.Cell));
                    return false;
                }
                job.Schedule.Completed = true;
                if (notify) Say(MortarText.Get("fired", job.Cell));
                return true;
            }
            catch (Exception ex)
            {
                job.Schedule.Deferred = true;
                Jotunn.Logger.LogError("[Mortar] Координатный залп: " + ex);
                Say(MortarText.Get("salvo_error", job.Cell));
                return false;
            }
        }

        /// <summary>
        /// includeCompleted also drops completed jobs whose flight has not ended. message reports
        /// how many were canceled.
        /// </summary>
        private void Cancel(bool message, bool includeCompleted)
        {
            var canceled = 0;
            for (var i = _jobs.Count - 1; i >= 0; i--)
            {
                var job = _jobs[i];
                if (!includeCompleted && job.Schedule.Completed) continue;
                if (job.Mortar) job.Mortar.CancelCoordinates();
                _jobs.RemoveAt(i);
                canceled++;
            }
            // Republishing updates the synced mission identity after jobs are removed.
            if (canceled > 0) { MortarStreaming.Invalidate(); MortarStreaming.Publish(true); }
            if (message) Say(canceled > 0 ? MortarText.Get("orders_canceled", canceled) : MortarText.Get("no_orders"));
        }

        private void CloseMap() { if (_map) _map.Close(); }
        private static void Say(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
        private void OnDestroy() { Cancel(false, true); CloseMap(); if (Instance == this) Instance = null; }

        private static readonly Vector3[] Empty = new Vector3[0];
        internal static Vector3[] PeerFocuses(ZNetPeer peer)
        {
            // A missing key, or a string longer than 16384 characters, yields the shared empty
            // array.
            if (peer == null || !ZNet.instance || ZDOMan.instance == null ||
                !peer.m_serverSyncedPlayerData.TryGetValue(MissionKey, out var data) || data.Length > 16384) return Empty;
            var result = new List<Vector3>();
            var ids = new HashSet<ZDOID>();
            var count = 0;
            foreach (var entry in data.Split(';'))
            {
                // The count also includes malformed and duplicate entries, so at most 128 entries
                // are looked at.
                if (++count > MaxNetworkMissions) break;
                var parts = entry.Split('|');
                if (parts.Length != 2 || !long.TryParse(parts[0], out var user) || !uint.TryParse(parts[1], out var id)) continue;
                var uid = new ZDOID(user, id);
                if (!ids.Add(uid)) continue;
                var zdo = ZDOMan.instance.GetZDO(uid);
                var now = ZNet.instance.GetTimeSeconds();
                var lease = zdo == null ? 0f : zdo.GetFloat(MortarLogic.CoordinateLeaseKey, 0f);
                // An entry is accepted only if its ZDO exists and is a mortar prefab controlled by
                // this peer. Its lease must be finite, still in the future, and no more than 20
                // seconds ahead.
                if (zdo == null || zdo.GetPrefab() != "Mortar_Prefab".GetStableHashCode() || zdo.GetLong(MortarLogic.CoordinateControllerKey, 0L) != peer.m_uid ||
                    float.IsNaN(lease) || float.IsInfinity(lease) || lease <= now || lease > now + 20d)
                    continue;
                var origin = zdo.GetVec3(MortarLogic.CoordinateOriginKey, Vector3.zero);
                var target = zdo.GetVec3(MortarLogic.CoordinateTargetKey, Vector3.zero);
                // When the ZDO stores no cell count, the grid's default is used.
                if (!MortarCoordinateGrid.Contains(origin, target, zdo.GetInt(MortarLogic.CoordinateCellsKey,
                    MortarCoordinateGrid.Cells)))
                    continue;
                // Focuses come from the mortar's networked position and target, not from the
                // stored origin.
                result.AddRange(MortarCoordinateGrid.Focuses(zdo.GetPosition(), target));
            }
            return result.ToArray();
        }

        internal static bool AllowsPeerFocus(ZNetPeer peer, Vector3 point)
        {
            foreach (var focus in PeerFocuses(peer))
            {
                var delta = point - focus;
                delta.y = 0f;
                // 16384 is 128 squared, so the point must lie within 128 units of a focus
                // horizontally. Height is ignored.
                if (delta.sqrMagnitude <= 16384f)
                    return true;
            }
            return false;
        }

        private sealed class Job { internal MortarLogic Mortar; internal MortarCoordinateSchedule Schedule; internal float HeartbeatAt; internal string Cell; internal bool Announced; }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.IsOpen))]
    public static class MortarCoordinateMapInputPatch
    {
        /// <summary>
        /// While blocking, Minimap.IsOpen reports true and the original method is skipped.
        /// </summary>
        public static bool Prefix(ref bool __result)
        {
            if (!MortarCoordinateMode.BlocksMapInput) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class MortarCoordinateNativeMapPatch
    {
        /// <summary>
        /// Skips the native minimap update while blocking. Dynamic pins are still advanced when the
        /// grid map itself is open.
        /// </summary>
        public static bool Prefix(Minimap __instance)
        {
            if (!MortarCoordinateMode.BlocksMapInput) return true;
            if (MortarCoordinateMode.MapOpen && Player.m_localPlayer && Chat.instance && ZNet.instance)
                MortarCoordinatePins.UpdateDynamicPins(__instance, Time.deltaTime);
            return false;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    public static class MortarCoordinateRemovalPatch
    {
        /// <summary>
        /// A mortar with a coordinate mission in progress cannot be removed. Any other piece falls
        /// through to the original check.
        /// </summary>
        public static bool Prefix(Piece __instance, ref bool __result)
        {
            var mortar = __instance.GetComponent<MortarLogic>();
            if (!mortar || !mortar.CoordinateBusy) return true;
            __result = false;
            return false;
        }
    }
}
