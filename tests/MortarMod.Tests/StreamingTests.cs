// Streaming (issue 10): the aimed area stays loaded and active, focuses are published, peers' anchors are honoured.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MortarMod.Tests;

public class StreamingTests
{
    /// <summary>
    /// Reads ZNet's private server-synced player data, where local focus anchors are published
    /// under "MortarMod.Focus".
    /// </summary>
    static readonly AccessTools.FieldRef<ZNet, Dictionary<string, string>> Published =
        AccessTools.FieldRefAccess<ZNet, Dictionary<string, string>>("m_serverSyncedPlayerData");
    static ZoneSystem Zones => ZoneSystem.instance;
    /// <summary>
    /// Network time in seconds, used to check the expiry stamps on anchors.
    /// </summary>
    static double Now => ZNet.instance.GetTimeSeconds();

    // Builds and loads a mortar, scope-aims and holds W for the given seconds; returns the target.
    static Vector3 Aim(float x, float z, float seconds, out MortarLogic mortar)
    {
        mortar = TestGame.BuildMortar(x, z);
        TestGame.Load(mortar, "BombOoze", 1);
        TestGame.Press(KeyCode.E);
        Assert.Same(mortar, MortarLogic.ActiveMortar);
        // W is held for the given time, then released, with one extra frame. Passing 0 seconds
        // leaves the target at its starting point.
        Input.SetKey(KeyCode.W, true);
        TestGame.Run(seconds);
        Input.SetKey(KeyCode.W, false);
        TestGame.Run(TestGame.Frame);
        return mortar.GetTargetPosition();
    }

    static void Stop(MortarLogic mortar)
    {
        if (MortarLogic.ActiveMortar) TestGame.Press(KeyCode.E);
        // Clears retained streaming state so a focus kept after dismounting does not carry over
        // into the next test. The single 5 s step then runs the unloading.
        MortarStreaming.Clear();
        Object.Destroy(mortar.gameObject);
        StubEngine.Step(5f);
    }

    /// <summary>
    /// Creates a persistent object at height 32 with the given owner. Owner 0 marks an object the
    /// test expects to be claimed.
    /// </summary>
    static ZDO Place(string prefab, float x, float z, long owner = 1)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 32f, z), prefab.GetStableHashCode());
        zdo.Persistent = true;
        zdo.SetOwner(owner);
        return zdo;
    }

    /// <summary>
    /// Checks the 5 by 5 block of 64 m zones centred on the point, offsets -2 to 2. For a centre at
    /// 0,0 it covers -128 to +128 on both axes.
    /// </summary>
    static bool AreaLoaded(Vector3 center) => Enumerable.Range(-2, 5).All(dz => Enumerable.Range(-2, 5).All(dx =>
        Zones.IsZoneLoaded(center + new Vector3(dx * 64f, 0f, dz * 64f))));

    [Fact]
    public void AimingStreamsTheTargetAreaAndPublishesIt()
    {
        // At 20 m a second, 8.2 s of W would pass 200 m, so the target ends at the clamp. The
        // assert accepts 170 to 200 m.
        Aim(0f, 606f, 8.2f, out var mortar);
        TestGame.Run(0.6f);
        var target = mortar.GetTargetPosition();
        var player = TestGame.Player;
        Assert.InRange(target.z - 606f, 170f, 200f);
        Assert.True(AreaLoaded(target) && AreaLoaded(player.transform.position));
        // An object two zones beyond the target (five from the player) is brought in, one 90 m beyond it is active.
        var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(target));
        var far = Place("Wood", 0f, center.z + 150f);
        var active = Place("Wood", 0f, center.z + 90f, 0);
        TestGame.Run(0.1f);
        Assert.NotNull(ZNetScene.instance.FindInstance(far));
        // The unowned object in the active range is claimed and ends with owner 1.
        Assert.Equal(1, active.GetOwner());

        // The published value holds anchors separated by ';'. Each anchor is x|y|z|expiry, parsed
        // with the invariant culture so '.' is the decimal mark.
        var anchors = Published(ZNet.instance)["MortarMod.Focus"].Split(';').Select(a => a.Split('|')
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        Assert.Equal(2, anchors.Count);
        Assert.Equal(new[] { target.x, target.y, target.z }, anchors[0].Take(3).Select(v => (float)v));
        // The first anchor is the target and expires about 7.4 to 8.1 s from now. The player's own
        // ZDO carries the same position and expiry.
        Assert.InRange(anchors[0][3] - Now, 7.4, 8.1);
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(target, zdo.GetVec3("mortar_focus_position", Vector3.zero));
        Assert.InRange(zdo.GetFloat("mortar_focus_expiry") - Now, 7.4, 8.1);

        TestGame.Press(KeyCode.E);
        Assert.Null(MortarLogic.ActiveMortar);
        // Long frames: nothing moves while the aim is retained.
        StubEngine.Step(55f);
        Assert.True(AreaLoaded(target));
        Assert.True(Published(ZNet.instance).ContainsKey("MortarMod.Focus"));
        // The 55 s step keeps everything, and 6 s more drops it. So retention after dismounting
        // ends between 55 and 61 s, and when it ends the zones, objects, published key and ZDO
        // expiry are all cleared.
        StubEngine.Step(6f);
        Assert.False(Zones.IsZoneLoaded(target));
        Assert.Null(ZNetScene.instance.FindInstance(far));
        Assert.False(Published(ZNet.instance).ContainsKey("MortarMod.Focus"));
        Assert.Equal(0f, zdo.GetFloat("mortar_focus_expiry"));
        ZDOMan.instance.DestroyZDO(far);
        ZDOMan.instance.DestroyZDO(active);
        Stop(mortar);
    }

    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    /// <summary>
    /// Returns the SpawnSystem on the root of the zone that contains the point.
    /// </summary>
    static SpawnSystem Spawner(Vector3 point) => Zones.m_zones[ZoneSystem.GetZone(point)].m_root.GetComponent<SpawnSystem>();

    [Fact]
    public void SpawnSystemsCountTheFocusAsThePlayer()
    {
        // Four seconds of W moves the target north of a mortar at x 320, away from where the
        // player stands.
        var target = Aim(320f, 606f, 4f, out var mortar);
        var player = TestGame.Player;
        var focus = Spawner(target);
        focus.UpdateSpawning();
        Assert.Equal(new[] { player }, focus.m_nearPlayers);
        Assert.Same(player, focus.m_spawnTarget);
        // The spawner in the focus zone counts the player as near and as the spawn target. With
        // the default radii its spawn point falls 40 to 80 m from the aimed point.
        Assert.InRange(Flat(focus.m_spawnPoint.Value - target), 40f, 80f);
        // The spawn's own radii apply around the focus; the body's zone keeps the game's search around the body.
        focus.m_spawnList[0].m_spawnRadiusMin = 10f;
        focus.m_spawnList[0].m_spawnRadiusMax = 20f;
        focus.UpdateSpawning();
        Assert.InRange(Flat(focus.m_spawnPoint.Value - target), 10f, 20f);
        var own = Spawner(player.transform.position);
        own.UpdateSpawning();
        Assert.InRange(Flat(own.m_spawnPoint.Value - player.transform.position), 40f, 80f);
        // A zone 128 m east of the target, two zones over, has no near players and no spawn point.
        var none = Spawner(target + new Vector3(128f, 0f, 0f));
        none.UpdateSpawning();
        Assert.Empty(none.m_nearPlayers);
        Assert.Null(none.m_spawnPoint);
        Stop(mortar);
    }

    [Fact]
    public void TerrainModifiersWaitForTheirHeightmap()
    {
        TestGame.Start();
        var prefab = new GameObject("StreamingTerrainMod");
        // Registers a prefab with a TerrainComp so the test can place a terrain modifier.
        StubEngine.MakeAsset(prefab);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<TerrainComp>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        TestGame.Goto(960f, 700f);
        StubEngine.Step(4.2f);
        // Three zones north of the player: created as a distant object, but its zone isn't loaded.
        Assert.False(Zones.IsZoneLoaded(new Vector3(960f, 0f, 896f)));
        var terrain = Place(prefab.name, 960f, 896f);
        var wood = Place("Wood", 964f, 896f);
        TestGame.Run(0.1f);
        Assert.NotNull(ZNetScene.instance.FindInstance(wood));
        // The Wood at the same spot is created, but the terrain modifier waits. It appears only
        // once the player moves to z 800 and that zone loads.
        Assert.Null(ZNetScene.instance.FindInstance(terrain));
        TestGame.Goto(960f, 800f);
        TestGame.Run(TestGame.Frame);
        var created = ZNetScene.instance.FindInstance(terrain);
        Assert.NotNull(created);
        ZNetScene.instance.Destroy(created);
        ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(wood));
        TestGame.Run(TestGame.Frame);
    }

    /// <summary>
    /// Formats an anchor as "x|32|z|expires" with the invariant culture.
    /// </summary>
    static string Anchor(float x, float z, double expires) => string.Format(CultureInfo.InvariantCulture, "{0}|32|{1}|{2}", x, z, expires);

    [Fact]
    public void TheServerHonoursAPeersValidAnchors()
    {
        TestGame.Start();
        var peer = ZNet.instance.AddPeer(610, new Vector3(3030f, 32f, 800f));
        TestGame.Run(1f);
        // The ghost zones that already exist, so later asserts count only the zones added for this
        // peer.
        var ghosts = Zones.m_ghostZones.Count;
        var focus = new Vector3(3180f, 32f, 800f);
        var zone = ZoneSystem.GetZone(focus);
        var held = Place("Wood", focus.x, focus.z, 0);
        var beyond = Place("Wood", focus.x + 150f, focus.z);
        // One valid anchor 150 m away; an expired one, one expiring too far ahead, a malformed one and one 300 m away.
        peer.m_serverSyncedPlayerData["MortarMod.Focus"] = string.Join(";", Anchor(focus.x, focus.z, Now + 10),
            Anchor(3030f, 620f, Now - 1), Anchor(3030f, 1000f, Now + 20), "3030|32|x|" + (Now + 10), Anchor(3030f, 500f, Now + 10));
        TestGame.Run(TestGame.Frame);
        // Honoured zones are added a few at a time: the focus zone alone after one frame, three
        // after two more, and the full 5 by 5 after 1 s.
        Assert.Equal(new[] { zone }, Zones.m_ghostZones.Skip(ghosts));
        TestGame.Run(2 * TestGame.Frame);
        Assert.Equal(3, Zones.m_ghostZones.Count - ghosts);
        TestGame.Run(1f);
        Assert.True(Enumerable.Range(-2, 5).All(dz => Enumerable.Range(-2, 5).All(dx => Zones.m_ghostZones.Contains(new Vector2s(zone.x + dx, zone.y + dz)))));
        // The other anchors map to zone x 47 with y 10, 16 and 8. For example, 620 + 32 = 652 and
        // 652 / 64 rounds down to 10. None of them become ghost zones.
        Assert.DoesNotContain(Zones.m_ghostZones, z => z.x == 47 && (z.y == 10 || z.y == 16 || z.y == 8));
        Assert.Contains(beyond, ZDOMan.instance.GetSyncList(610));
        // The unowned object at the focus is claimed by the peer, and the object 150 m beyond it
        // is synced to the peer.
        Assert.Equal(610, held.GetOwner());
        // Near its coordinate order (a mortar it controls, aimed 200 m south of it) an anchor 408 m away counts too.
        var order = Place("Mortar_Prefab", 3030f, 700f);
        order.Set("mortar_coordinate_controller", 610L);
        order.Set("mortar_coordinate_lease", (float)Now + 10f);
        order.Set("mortar_coordinate_origin", order.GetPosition());
        order.Set("mortar_coordinate_target", new Vector3(3030f, 32f, 500f));
        var south = Place("Wood", 3030f, 256f);
        peer.m_serverSyncedPlayerData["MortarMod.Coordinate"] = order.m_uid.UserID + "|" + order.m_uid.ID;
        // The peer names its order by the ZDO's user id and id. The anchor at z 392 is 408 m from
        // the peer's body at z 800, yet it is honoured because it lies near the order's target at
        // z 500.
        peer.m_serverSyncedPlayerData["MortarMod.Focus"] = Anchor(3030f, 392f, Now + 10);
        TestGame.Run(TestGame.Frame);
        Assert.Contains(south, ZDOMan.instance.GetSyncList(610));
        ZDOMan.instance.DestroyZDO(order);
        ZDOMan.instance.DestroyZDO(south);

        // The first 128 anchors count; a 129th isn't honoured.
        peer.m_serverSyncedPlayerData["MortarMod.Focus"] = string.Join(";", Enumerable.Repeat(Anchor(focus.x, focus.z, Now + 10), 128)) + ";" + Anchor(2830f, 800f, Now + 10);
        TestGame.Run(1f);
        Assert.DoesNotContain(new Vector2s(44, 13), Zones.m_ghostZones);
        // The local player next to it leaves the peer its object; without anchors the peer no longer syncs it.
        TestGame.Goto(focus.x, focus.z - 30f);
        TestGame.Run(0.1f);
        // Standing 30 m away, the local player does not take the object from the peer.
        Assert.Equal(610, held.GetOwner());
        peer.m_serverSyncedPlayerData.Clear();
        TestGame.Run(TestGame.Frame);
        // Once the peer's data is cleared, the object 150 m beyond the focus leaves its sync list
        // within a frame.
        Assert.DoesNotContain(beyond, ZDOMan.instance.GetSyncList(610));
        ZNet.instance.GetPeers().Remove(peer);
        ZDOMan.instance.DestroyZDO(held);
        ZDOMan.instance.DestroyZDO(beyond);
    }

    [Fact]
    public void AClientPushesItsFocusesToPeersUntilStreamingStops()
    {
        TestGame.Start();
        var sent = new List<string>();
        System.Action<string> record = line => { if (line.StartsWith("RPC to peer 611: ServerSyncedPlayerData")) sent.Add(line); };
        var peer = ZNet.instance.AddPeer(611, new Vector3(3030f, 32f, -3000f));
        ZNetView.RpcSent += record;
        // Runs as a client, so anchors are pushed to peers by RPC, and every send to peer 611 is
        // recorded.
        ZNet.instance.m_isServer = false;
        try
        {
            Aim(640f, 906f, 0f, out var mortar);
            TestGame.Run(2f);
            // Four to six pushes in 2 s, so the focus is resent repeatedly rather than once, and
            // each push carries the key.
            Assert.InRange(sent.Count, 4, 6);
            Assert.All(sent, line => Assert.Contains("MortarMod.Focus=", line));
            TestGame.Press(KeyCode.E);
            StubEngine.Step(61f);
            // When retention ends, one last push drops the key. After that nothing more is sent.
            Assert.DoesNotContain("MortarMod.Focus", sent.Last());
            var count = sent.Count;
            TestGame.Run(2f);
            Assert.Equal(count, sent.Count);
            Stop(mortar);
        }
        finally
        {
            // Restores server mode, the listener and the peer list so later tests see the usual
            // world.
            ZNet.instance.m_isServer = true;
            ZNetView.RpcSent -= record;
            ZNet.instance.GetPeers().Remove(peer);
        }
    }
}
