/*
 * Extends spawning, streaming and active-area rules to each player's mortar focus points, and
 * takes over camera, input, HUD and shell water hits while a mortar is in use. Prefixes on scene
 * creation, sync lists and ownership release install a thread-static scope for one body position
 * and its focuses, and finalizers restore the prior scope. The FindSectorObjects postfix reads
 * that scope to add objects near the focuses. Focus zones are loaded or generated before local and
 * ghost zones, and terrain modifiers lacking a heightmap are filtered from creation lists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MortarMod;

// Extend base-body spawn search to attached focus zones.
[HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
public static class MortarSpawnPointPatch
{
    /// <summary>
    /// Runs the original search when any player is inside this spawn system's zone; otherwise it
    /// searches only around focus points inside the zone and always skips the original, returning
    /// false when nothing fits.
    /// </summary>
    public static bool Prefix(
        SpawnSystem __instance,
        SpawnSystem.SpawnData spawn,
        List<Player> allPlayers,
        ref Vector3 spawnCenter,
        ref Player targetPlayer,
        ref bool __result)
    {
        foreach (Player player in allPlayers)
        {
            if (MortarStreaming.InsideZone(__instance, player.transform.position, 0f))
                return true;
        }

        foreach (Player player in allPlayers)
        {
            foreach (Vector3 focus in MortarStreaming.GetPlayerFocuses(player))
            {
                if (!MortarStreaming.InsideZone(__instance, focus, 0f))
                    continue;

                // Zero or negative radii fall back to 40 and 80, and the maximum is raised to the
                // minimum; e.g. min 100 with max 0 gives a ring of exactly 100.
                float minimum = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
                float maximum = Mathf.Max(minimum, spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f);
                // Up to 20 horizontal points per focus, uniform in angle and in distance, so they
                // cluster toward the inner edge of the ring.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    float angle = Random.Range(0f, Mathf.PI * 2f);
                    float distance = Random.Range(minimum, maximum);
                    Vector3 candidate = focus + new Vector3(
                        Mathf.Cos(angle),
                        0f,
                        Mathf.Sin(angle)) * distance;
                    // Points in unloaded zones are skipped; IsSpawnPointGood may adjust the
                    // candidate through ref, and the adjusted value becomes the spawn center.
                    if (!ZoneSystem.instance.IsZoneLoaded(candidate))
                        continue;
                    if (!MortarStreaming.IsSpawnPointGood(__instance, spawn, ref candidate))
                        continue;

                    spawnCenter = candidate;
                    targetPlayer = player;
                    __result = true;
                    return false;
                }
            }
        }

        // No focus produced a usable point, so failure is reported without running the original.
        __result = false;
        return false;
    }
}

// One scope belongs to one outer-loop body sector. Both Far
// and Network ownership choose against that body transaction,
// never focuses touched by earlier selectors.
public sealed class MortarSelectionScope
{
    /// <summary>
    /// Zone of the body position; Append and the active-area postfix act only when their sector
    /// equals this zone.
    /// </summary>
    internal Vector2s BodyZone;
    internal Vector3[] Focuses;
    /// <summary>
    /// True for ownership release, which lets Append run even with zero far distance and lets the
    /// active-area postfix decide with these focuses.
    /// </summary>
    internal bool Ownership;
}

internal static class MortarFocusSelection
{
    /// <summary>
    /// Thread-static so each thread sees only the scope its own patched call installed; prefixes
    /// save and finalizers restore it, so nested calls unwind correctly.
    /// </summary>
    [System.ThreadStatic] internal static MortarSelectionScope Scope;
    /// <summary>
    /// Re-entry guard: Append calls FindSectorObjects, whose postfix calls Append again.
    /// </summary>
    [System.ThreadStatic] private static bool _collecting;
    /// <summary>
    /// Set while IsInPeerActiveArea runs so the active-area postfix does not widen a peer check
    /// with local focuses.
    /// </summary>
    [System.ThreadStatic] internal static bool SuppressLocalActiveExtension;
    /// <summary>
    /// Replaces the current scope outright; callers restore the prior one afterwards.
    /// </summary>
    internal static void Select(Vector3 body, Vector3[] focuses, bool ownership = false)
    {
        Scope = new MortarSelectionScope
        {
            BodyZone = ZoneSystem.GetZone(body),
            Focuses = focuses,
            Ownership = ownership
        };
    }
    /// <summary>
    /// The local session gets the local focuses, any other uid the focuses of its peer; with no
    /// ZNet the list is empty.
    /// </summary>
    internal static Vector3[] ForPeer(long uid)
    {
        if (!ZNet.instance)
            return new Vector3[0];
        return uid == ZDOMan.GetSessionID()
            ? MortarStreaming.GetLocalFocuses()
            : MortarStreaming.GetPeerFocuses(ZNet.instance.GetPeer(uid));
    }
    /// <summary>
    /// A point matches when it lies within 1.5 zones on each horizontal axis of a focus's zone
    /// position and under 1.75 zones from it, trimming the square's corners; with 64-unit zones an
    /// offset of 96,0 passes and 90,90 (about 127) fails. Height is ignored.
    /// </summary>
    internal static bool Contains(Vector3 point, Vector3[] focuses)
    {
        // Null focuses or no zone system count as outside.
        if (focuses == null || !ZoneSystem.instance)
            return false;

        float zone = ZoneSystem.instance.m_zoneSize;
        float maximumSquared = zone * zone * 1.75f * 1.75f;
        foreach (Vector3 center in focuses)
        {
            Vector3 local = point -
                ZoneSystem.GetZonePos(ZoneSystem.GetZone(center));
            local.y = 0f;
            if (Mathf.Abs(local.x) <= zone * 1.5f &&
                Mathf.Abs(local.z) <= zone * 1.5f &&
                local.sqrMagnitude < maximumSquared)
                return true;
        }

        return false;
    }
    /// <summary>
    /// When the queried sector is the scope's body zone, adds objects around each distinct focus
    /// zone to the near list and removes them from the distant list.
    /// </summary>
    internal static void Append(
        ZDOMan manager,
        Vector2s sector,
        SimulationDistance distance,
        List<ZDO> near,
        List<ZDO> distant)
    {
        MortarSelectionScope body = Scope;
        // Skips nested calls, a missing scope or near list, other sectors, non-ownership scopes
        // queried with zero far distance, and empty focus lists.
        if (_collecting ||
            body == null ||
            near == null ||
            sector != body.BodyZone ||
            (!body.Ownership && distance.FarSimulationDistance == 0) ||
            body.Focuses.Length == 0)
            return;

        _collecting = true;
        try
        {
            // Seeded with the existing near objects so nothing is added twice; afterwards it also
            // marks what the distant list must drop.
            var seen = new HashSet<ZDO>(near);
            var zones = new HashSet<Vector2s>();
            var found = new List<ZDO>();
            foreach (Vector3 focus in body.Focuses)
            {
                Vector2s zone = ZoneSystem.GetZone(focus);
                // Several focuses in one zone are searched once.
                if (!zones.Add(zone))
                    continue;

                found.Clear();
                // Queried with a fixed SimulationDistance(2, 0, false) whatever the caller used;
                // the nested postfix returns at once because _collecting is set.
                manager.FindSectorObjects(zone,
                    new SimulationDistance(2, 0, false), found, null);
                foreach (ZDO candidate in found)
                {
                    if (seen.Add(candidate))
                        near.Add(candidate);
                }
            }

            if (distant == null) return;
            // An object now in the near list must not also be handled as distant.
            distant.RemoveAll(zdo => seen.Contains(zdo));
        }
        finally
        {
            // Cleared in finally so an exception cannot leave Append disabled on this thread.
            _collecting = false;
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
public static class MortarSceneSelectionPatch
{
    /// <summary>
    /// Scene creation selects with the local reference position and local focuses, without
    /// ownership.
    /// </summary>
    public static void Prefix(out MortarSelectionScope __state)
    {
        __state = MortarFocusSelection.Scope;
        if (ZNet.instance)
            MortarFocusSelection.Select(
                ZNet.instance.GetReferencePosition(),
                MortarStreaming.GetLocalFocuses());
    }

    /// <summary>
    /// A finalizer runs even if the original throws, so the scope never outlives this call.
    /// </summary>
    public static void Finalizer(MortarSelectionScope __state)
    {
        MortarFocusSelection.Scope = __state;
    }
}

[HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
public static class MortarSyncSelectionPatch
{
    /// <summary>
    /// m_peer of the nested ZDOPeer type, read by reflection because the argument arrives as
    /// object.
    /// </summary>
    private static readonly System.Reflection.FieldInfo PeerField =
        AccessTools.Field(AccessTools.Inner(typeof(ZDOMan), "ZDOPeer"), "m_peer");
    public static void Prefix(object peer, out MortarSelectionScope __state)
    {
        __state = MortarFocusSelection.Scope;
        // Only the server selects; elsewhere the previous scope stays in place during the call.
        if (!ZNet.instance || !ZNet.instance.IsServer())
            return;

        ZNetPeer zPeer = (ZNetPeer)PeerField.GetValue(peer);
        MortarFocusSelection.Select(zPeer.GetRefPos(),
            MortarStreaming.GetPeerFocuses(zPeer));
    }

    public static void Finalizer(MortarSelectionScope __state)
    {
        MortarFocusSelection.Scope = __state;
    }
}

[HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
public static class MortarOwnershipSelectionPatch
{
    /// <summary>
    /// Ownership release uses the releasing peer's focuses and sets Ownership so both Append and
    /// the active-area check apply.
    /// </summary>
    public static void Prefix(
        Vector3 refPosition,
        long uid,
        out MortarSelectionScope __state)
    {
        __state = MortarFocusSelection.Scope;
        MortarFocusSelection.Select(
            refPosition,
            MortarFocusSelection.ForPeer(uid), true);
    }

    public static void Finalizer(MortarSelectionScope __state)
    {
        MortarFocusSelection.Scope = __state;
    }
}

[HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
public static class MortarSectorObjectsPatch
{
    public static void Postfix(ZDOMan __instance, Vector2s sector,
        SimulationDistance simulationDistance,
        List<ZDO> sectorObjects,
        List<ZDO> distantSectorObjects)
    {
        MortarFocusSelection.Append(__instance, sector, simulationDistance,
            sectorObjects, distantSectorObjects);
    }
}

[HarmonyPatch(typeof(ZNetScene), "PointInsideActiveArea")]
public static class MortarFocusActiveAreaPatch
{
    /// <summary>
    /// Only widens a false result. An ownership scope whose body zone is the queried zone decides
    /// with its focuses; otherwise only the local reference zone is widened with local focuses.
    /// </summary>
    public static void Postfix(
        Vector2s zone,
        Vector3 point,
        ref bool __result)
    {
        if (__result || !ZNet.instance ||
            MortarFocusSelection.SuppressLocalActiveExtension)
            return;

        MortarSelectionScope body = MortarFocusSelection.Scope;
        if (body != null && body.Ownership && body.BodyZone == zone)
        {
            __result = MortarFocusSelection.Contains(point, body.Focuses);
            return;
        }

        Vector2s referenceZone = ZoneSystem.GetZone(
            ZNet.instance.GetReferencePosition());
        if (zone == referenceZone)
            __result = MortarFocusSelection.Contains(point,
                MortarStreaming.GetLocalFocuses());
    }
}

[HarmonyPatch(typeof(ZDOMan), "IsInPeerActiveArea")]
public static class MortarPeerActiveAreaPatch
{
    /// <summary>
    /// Saves the flag so a nested call restores the outer value rather than clearing it.
    /// </summary>
    public static void Prefix(out bool __state)
    {
        __state = MortarFocusSelection.SuppressLocalActiveExtension;
        MortarFocusSelection.SuppressLocalActiveExtension = true;
    }

    public static void Postfix(
        Vector3 point,
        long uid,
        ref bool __result)
    {
        // Widens a negative result to the peer's focus area.
        if (__result) return;

        __result = MortarFocusSelection.Contains(point,
            MortarFocusSelection.ForPeer(uid));
    }

    public static void Finalizer(bool __state)
    {
        MortarFocusSelection.SuppressLocalActiveExtension = __state;
    }
}

[HarmonyPatch(typeof(ZoneSystem), "CreateLocalZones")]
public static class MortarLocalZonesPatch
{
    /// <summary>
    /// Loads focus zones before the game creates its local zones.
    /// </summary>
    public static void Prefix(ZoneSystem __instance)
    {
        MortarStreaming.LoadFocusZones(__instance);
    }
}

[HarmonyPatch(typeof(ZoneSystem), "CreateGhostZones")]
public static class MortarGhostZonesPatch
{
    public static void Prefix(ZoneSystem __instance, Vector3 refPoint)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
            return;

        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Selects peers whose reference position matches the ghost-zone point within one unit,
            // and generates their focuses too.
            if ((peer.GetRefPos() - refPoint).sqrMagnitude >= 1f)
                continue;

            foreach (Vector3 focus in MortarStreaming.GetPeerFocuses(peer))
                MortarStreaming.GenerateFocus(__instance, focus);
        }
    }
}

// Defer creating terrain modifiers whose heightmap is not loaded yet;
// all other objects are still created in their original order.
internal static class MortarTerrainReadiness
{
    /// <summary>
    /// Returns the input list itself when nothing waits, else a copy without waiting objects that
    /// keeps the others in their order; null stays null.
    /// </summary>
    internal static List<ZDO> ReadyForCreation(
        ZNetScene scene,
        List<ZDO> objects)
    {
        if (objects == null)
            return null;

        List<ZDO> deferred = null;
        for (int index = 0; index < objects.Count; index++)
        {
            ZDO zdo = objects[index];
            bool waiting = false;
            // Only uncreated objects whose prefab has a TerrainComp and whose position has no
            // heightmap wait.
            if (!zdo.Created)
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                waiting = prefab &&
                    prefab.GetComponent<TerrainComp>() &&
                    !Heightmap.FindHeightmap(zdo.GetPosition());
            }

            if (waiting)
            {
                // The copy is made at the first waiting object; e.g. waiting at index 3 copies
                // items 0 to 2, and later non-waiting items are appended.
                if (deferred == null)
                    deferred = objects.GetRange(0, index);
            }
            else deferred?.Add(zdo);
        }

        return deferred ?? objects;
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
public static class MortarTerrainNearCreationPatch
{
    public static void Prefix(
        ZNetScene __instance,
        ref List<ZDO> currentNearObjects)
    {
        // The caller's list reference is replaced, so waiting objects are left out of this
        // creation pass.
        currentNearObjects = MortarTerrainReadiness.ReadyForCreation(
            __instance, currentNearObjects);
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
public static class MortarTerrainDistantCreationPatch
{
    public static void Prefix(
        ZNetScene __instance,
        ref List<ZDO> objects)
    {
        objects = MortarTerrainReadiness.ReadyForCreation(
            __instance, objects);
    }
}

[HarmonyPatch(typeof(DepthCamera), "RenderDepth")]
public static class MortarDepthCameraPatch
{
    public static bool Prefix(DepthCamera __instance)
    {
        // Only the overhead aim view is handled; first person or no mortar keeps the original
        // depth render.
        if (!MortarLogic.ActiveMortar || MortarLogic.ActiveMortar.FirstPerson)
            return true;

        Camera camera = __instance.GetComponent<Camera>();
        if (!camera || !Utils.GetMainCamera())
            return true;

        // The depth camera sits above the aim target by the component's offset, snapped to whole
        // units, e.g. x 12.6 becomes 13.
        Vector3 target = MortarLogic.ActiveMortar.GetTargetPosition() +
            Vector3.up * __instance.m_offset;
        target.x = Mathf.Round(target.x);
        target.y = Mathf.Round(target.y);
        target.z = Mathf.Round(target.z);
        __instance.transform.position = target;

        // Saved and restored in finally so the raised LOD bias cannot persist if rendering throws.
        float previous = QualitySettings.lodBias;
        try
        {
            // Keep every loaded mesh LOD eligible for the freecam footprint
            // instead of LOD selection referencing the ocean-coupled main camera.
            QualitySettings.lodBias = 10f;
            camera.RenderWithShader(__instance.m_depthShader, "RenderType");
        }
        finally
        {
            QualitySettings.lodBias = previous;
        }

        // Shaders get the depth texture and the snapped position it was rendered from; the
        // original render is skipped.
        Shader.SetGlobalTexture("_SkyAlphaTexture", __instance.m_texture);
        Shader.SetGlobalVector("_SkyAlphaPosition", target);
        return false;
    }
}

// Keep Valheim and environment ownership on the player. Only the
// camera pose is delegated to the mortar controller while aiming.
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
public static class GameCamera_UpdateCamera_Patch
{
    public static bool Prefix(GameCamera __instance)
    {
        // First person: the seat is synced and transforms pushed to physics before the player
        // camera setup, then the original update runs.
        MortarLogic mortar = MortarLogic.ActiveMortar;
        if (mortar && mortar.FirstPerson)
        {
            mortar.SyncOperatorSeat();
            Physics.SyncTransforms();
            MortarPlayerCamera.Begin(__instance);
            return true;
        }
        // Outside first person any saved player camera state is restored first, even with no
        // mortar.
        MortarPlayerCamera.Restore();
        if (!mortar)
            return true;

        Camera main = Utils.GetMainCamera();
        // MortarRenderFocus is added to the main camera once.
        if (main && !main.GetComponent<MortarRenderFocus>())
            main.gameObject.AddComponent<MortarRenderFocus>();

        Vector3 target = mortar.GetTargetPosition();
        Vector3 look = mortar.GetAimDirection();
        // Overhead view 28 back along the aim direction and 48 up from the target, looking at it.
        Vector3 position = target - look * 28f + Vector3.up * 48f;
        Quaternion rotation = Quaternion.LookRotation(
            target - position,
            Vector3.up);
        // Frame-rate independent smoothing: the remaining gap shrinks by exp(-10t), e.g. about
        // 0.15 of it closed per frame at 60 fps and 0.28 at 30 fps.
        float lerp = 1f - Mathf.Exp(-10f * Time.deltaTime);
        __instance.transform.position = Vector3.Lerp(
            __instance.transform.position,
            position,
            lerp);
        __instance.transform.rotation = Quaternion.Slerp(
            __instance.transform.rotation,
            rotation,
            lerp);
        // The original update is skipped so it does not overwrite this pose.
        return false;
    }
}

// Suppress the local player's movement and combat input while the
// mortar is in use, and face the mortar when not attached to it.
[HarmonyPatch(typeof(Player), "SetControls")]
public static class Player_SetControls_Patch
{
    public static void Prefix(
        Player __instance,
        ref Vector3 movedir,
        ref bool attack,
        ref bool attackHold,
        ref bool secondaryAttack,
        ref bool secondaryAttackHold,
        ref bool block,
        ref bool blockHold,
        ref bool jump,
        ref bool crouch,
        ref bool run,
        ref bool autoRun,
        ref bool dodge)
    {
        // Affects only the local player while a mortar is active.
        if (__instance != Player.m_localPlayer ||
            !MortarLogic.ActiveMortar)
            return;

        movedir = Vector3.zero;
        attack = attackHold =
            secondaryAttack = secondaryAttackHold = false;
        jump = crouch = run = autoRun = dodge = false;
        block = blockHold = false;
        // Attached players keep their rotation; others are turned on the horizontal plane to face
        // the mortar.
        if (__instance.IsAttached()) return;

        Vector3 toMortar =
            MortarLogic.ActiveMortar.transform.position -
            __instance.transform.position;
        toMortar.y = 0f;
        // Skipped within 0.1 units, where the direction would be near zero.
        if (toMortar.sqrMagnitude > 0.01f)
            __instance.transform.rotation =
                Quaternion.LookRotation(toMortar);
    }
}

[HarmonyPatch(typeof(Hud), "UpdateStealth")]
public static class Hud_UpdateStealth_Patch
{
    public static void Postfix(Hud __instance)
    {
        // The stealth bar shows cooldown: hidden at zero, otherwise filled as 1 minus the ratio,
        // e.g. 0.25 shows 0.75.
        if (!MortarLogic.ActiveMortar ||
            __instance.m_stealthBar == null)
            return;

        float cooldown = MortarLogic.ActiveMortar.GetCooldownRatio();
        __instance.m_stealthBar.gameObject.SetActive(cooldown > 0f);
        if (cooldown > 0f)
            __instance.m_stealthBar.SetValue(1f - cooldown);
    }
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
public static class MortarWaterImpactPatch
{
    public static bool Prefix(
        Projectile __instance,
        Collider collider,
        ref Vector3 hitPoint,
        bool water)
    {
        // Shells ignoring their launch collider skip the hit entirely.
        MortarShell shell = __instance.GetComponent<MortarShell>();
        if (shell && shell.IgnoreLaunchCollider(collider))
            return false;

        if (!water || !shell)
            return true;

        // A height below -9999 means no water was found, so the hit is left unchanged.
        float height = MortarSurface.GetWaterHeight(hitPoint, false);
        if (height < -9999f)
            return true;

        // The previous position is estimated one fixed step back along the velocity.
        Vector3 previous = hitPoint -
            __instance.GetVelocity() * Time.fixedDeltaTime;
        // If that step crossed the surface downward, the hit moves to the interpolated crossing;
        // e.g. previous y 2, hit y -1, surface 0 gives fraction 2/3.
        if (previous.y >= height && hitPoint.y < height)
        {
            float fraction = Mathf.Clamp01((previous.y - height) /
                Mathf.Max(0.0001f, previous.y - hitPoint.y));
            Vector3 crossing = Vector3.Lerp(previous, hitPoint, fraction);
            float crossingHeight = MortarSurface.GetWaterHeight(crossing, false);
            if (crossingHeight > -9999f)
            {
                hitPoint = crossing;
                height = crossingHeight;
            }
        }

        // The hit is placed 0.03 above the surface, the ground-only and static-only flags are
        // cleared, and the projectile moves there with no spawn offset before the original OnHit
        // runs with the new point.
        hitPoint.y = height + 0.03f;
        __instance.m_groundHitOnly = false;
        __instance.m_staticHitOnly = false;
        __instance.transform.position = hitPoint;
        __instance.m_spawnOffset = Vector3.zero;
        return true;
    }
}
