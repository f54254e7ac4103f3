/*
 * Checks first-person fire from the seat: taking the seat by holding Use, the camera pull-in,
 * firing along the look, the pitch clamp, and refusals for no ammo, out of range, and an operator
 * standing in the line of fire. The operator mark is a long named "mortar_operator_until_v1" on a
 * player's ZDO, holding a network time in seconds. Peer builds another peer's player with that
 * mark set, and Clear takes it away again. Launches, Hits and Messages are checked against counts
 * taken just before each action.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static MortarMod.Tests.TestGame;

namespace MortarMod.Tests;

// First-person fire from the seat and operator safety; mortars at z 300..399.
public class DirectFireTests
{
    /// <summary>
    /// Player is the local player.
    /// </summary>
    static Player Me => TestGame.Player;
    /// <summary>
    /// Pitch is negated because a positive rotation about x tips forward downward in Unity.
    /// Look(30, 40) points 40 degrees above the horizon, turned 30 degrees from +z toward +x.
    /// </summary>
    static Vector3 Look(float yaw, float up) => Quaternion.Euler(-up, yaw, 0f) * Vector3.forward;

    // Builds a mortar, loads it and holds Use for 0.6 s to take the seat.
    static MortarLogic Seat(float x, float z, int rounds)
    {
        var mortar = BuildMortar(x, z);
        if (rounds > 0) Load(mortar, "BombOoze", rounds);
        // Use must be held for 0.6 s; the frame after release lets the seating finish.
        Input.SetKey(KeyCode.E, true);
        Run(0.6f);
        Input.SetKey(KeyCode.E, false);
        Run(Frame);
        return mortar;
    }

    static void Leave(MortarLogic mortar)
    {
        // Leave the seat first, then destroy the mortar.
        Press(KeyCode.Space);
        Object.Destroy(mortar.gameObject);
        Run(Frame);
    }

    /// <summary>
    /// Zero means no mark; the seat sets it to a time in the future.
    /// </summary>
    static long Lease(Player player) => player.GetComponent<ZNetView>().GetZDO().GetLong("mortar_operator_until_v1");

    [Fact]
    public void HoldingUseSeatsThePlayerAndFiresAlongTheLook()
    {
        Start();
        // The camera's distance from the eye before seating; the seat pulls it in to 0.85 of this,
        // and leaving puts it back.
        float before = Vector3.Distance(Camera.main.transform.position, Me.GetEyePoint());
        var mortar = Seat(0f, 306f, 2);
        Assert.True(mortar.FirstPerson && Me.IsAttached());
        Assert.Equal(MortarText.Get("direct_help"), Messages.Last());
        Assert.True(Lease(Me) > (long)ZNet.instance.GetTimeSeconds());
        var ui = string.Join("\n", UIDump.Describe());
        Assert.Contains("DirectSight", ui);
        Assert.DoesNotContain("AimMap", ui);
        Assert.Equal(0.85f * before, Vector3.Distance(Camera.main.transform.position, Me.GetEyePoint()), 2);
        // The first seated look is 15 degrees up: sin 15° ≈ 0.259.
        Assert.Equal(Mathf.Sin(15f * Mathf.Deg2Rad), Me.GetLookDir().y, 2);

        Me.SetLookDir(Look(30f, 40f));
        Run(1f);
        var target = mortar.GetTargetPosition();
        int launches = Launches.Count, hits = Hits.Count;
        Press(KeyCode.Mouse0);
        Assert.Equal(launches + 1, Launches.Count);
        // Shells leave at 42 m/s, within half a degree of the look direction.
        Assert.Equal(42f, Launches.Last().velocity.magnitude, 2);
        Assert.True(Vector3.Angle(Look(30f, 40f), Launches.Last().velocity) < 0.5f);
        Run(9f);
        Assert.Equal(hits + 1, Hits.Count);
        // After 9 s the single shell has landed within 1 m of the target the mortar predicted
        // before firing.
        Assert.True(Vector3.Distance(target, Hits.Last().point) < 1f);

        // Leaving saves the look; taking the seat again restores it.
        Me.SetLookDir(Look(-20f, 10f));
        Run(Frame);
        Press(KeyCode.Space);
        Assert.False(Me.IsAttached() || MortarLogic.ActiveMortar);
        // Leaving clears the mark to 0.
        Assert.Equal(0L, Lease(Me));
        Assert.Equal(before, Vector3.Distance(Camera.main.transform.position, Me.GetEyePoint()), 2);
        // A different look is set before reseating, so restoring the saved look is a real change.
        Me.SetLookDir(Vector3.right);
        Input.SetKey(KeyCode.E, true);
        Run(0.6f);
        Input.SetKey(KeyCode.E, false);
        Run(Frame);
        Assert.True(Vector3.Angle(Look(-20f, 10f), Me.GetLookDir()) < 0.5f);
        Leave(mortar);
    }

    [Fact]
    public void PitchIsClampedAndRangeAndAmmoAreChecked()
    {
        Start();
        var mortar = Seat(20f, 320f, 1);
        // Looking 60° down aims the barrel only 15° down; the impact lies in front of the mortar.
        Me.SetLookDir(Look(0f, -60f));
        Run(1.6f);
        Assert.InRange(mortar.GetTargetPosition().z - mortar.transform.position.z, 0.5f, 10f);
        Press(KeyCode.Mouse0);
        Assert.Equal(-42f * Mathf.Sin(15f * Mathf.Deg2Rad), Launches.Last().velocity.y, 1);
        // The only round has gone, so the second shot is refused with no_ammo.
        Run(2f);
        Press(KeyCode.Mouse0);
        Assert.Equal(MortarText.Get("no_ammo"), Messages.Last());
        Leave(mortar);

        // On a 150 m tower a 40° shot would land past 200 m: refused, the round stays loaded.
        mortar = BuildMortar(40f, 340f);
        Load(mortar, "BombOoze", 1);
        // The mortar and the player are both lifted 150 m; HoverNearest points the player at the
        // moved mortar again.
        mortar.transform.position += Vector3.up * 150f;
        Me.transform.position += Vector3.up * 150f;
        Me.HoverNearest();
        Input.SetKey(KeyCode.E, true);
        Run(0.6f);
        Input.SetKey(KeyCode.E, false);
        Run(Frame);
        Me.SetLookDir(Look(0f, 40f));
        Run(1f);
        int launches = Launches.Count;
        Press(KeyCode.Mouse0);
        Assert.Equal(MortarText.Get("out_of_range"), Messages.Last());
        Assert.Equal(launches, Launches.Count);
        // The refused round is still in the queue.
        Assert.Equal(1, mortar.GetQueue().Count);
        Leave(mortar);
    }

    /// <summary>
    /// One peer with id 7, shared by every call; Clear takes it out of the list, and Peer adds it
    /// back.
    /// </summary>
    static ZNetPeer s_peer;

    // Another peer's player at `at` whose ZDO marks them as operating a mortar until the given network time.
    static Player Peer(Vector3 at, long until)
    {
        // The peer's player is placed on the ground.
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        s_peer ??= ZNet.instance.AddPeer(7, at);
        if (!ZNet.instance.GetPeers().Contains(s_peer)) ZNet.instance.GetPeers().Add(s_peer);
        s_peer.m_refPos = at;
        var other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        var zdo = other.GetComponent<ZNetView>().GetZDO();
        // Owned by peer 7, so the mark comes from a ZDO the local session does not own, as the
        // test below checks.
        zdo.SetOwner(7);
        zdo.Set("mortar_operator_until_v1", until);
        Run(Frame);
        return other;
    }

    static void Clear(Player other)
    {
        Object.Destroy(other.gameObject);
        // The peer leaves: out of the peer list, its reference point far from every test.
        ZNet.instance.GetPeers().Remove(s_peer);
        s_peer.m_refPos = Vector3.one * 1e5f;
        Run(Frame);
    }

    [Fact]
    public void ShotsThroughANearbyOperatorAreRefused()
    {
        Start();
        var inventory = Me.GetInventory();
        inventory.AddItem("Bow", 1);
        inventory.AddItem("ArrowWood", 3);
        Me.EquipItem(inventory.GetAllItems().Find(i => i.m_dropPrefab.name == "Bow"));
        Goto(60f, 360f);
        Me.SetLookDir(Vector3.forward);
        long now = (long)ZNet.instance.GetTimeSeconds();
        // The operator stands 2 m north of the shooter, who looks north, with a mark valid for 60
        // more seconds.
        var other = Peer(new Vector3(60f, 0f, 362f), now + 60);
        Assert.NotEqual(ZDOMan.GetSessionID(), other.GetComponent<ZNetView>().GetZDO().GetOwner());
        int launches = Launches.Count, arrows = inventory.CountItems("$item_arrowwooden");
        Press(KeyCode.Mouse0);
        Assert.Equal(MortarText.Get("operator_blocked"), Messages.Last());
        Assert.Equal(launches, Launches.Count);
        // The refused bow shot uses no arrow.
        Assert.Equal(arrows, inventory.CountItems("$item_arrowwooden"));
        // Beyond 3 m, or with the mark run out, the arrow flies.
        other.transform.position += Vector3.forward * 1.2f;
        Press(KeyCode.Mouse0);
        other.transform.position -= Vector3.forward * 1.2f;
        other.GetComponent<ZNetView>().GetZDO().Set("mortar_operator_until_v1", now);
        Press(KeyCode.Mouse0);
        Assert.Equal(launches + 2, Launches.Count);
        inventory.RemoveItem("$item_bow", 1);
        inventory.RemoveItem("$item_arrowwooden", 1);
        Clear(other);

        // A mortar shot from the seat straight through an operator standing in front is refused too.
        var mortar = Seat(80f, 380f, 1);
        // An operator 1.5 m in front of the seated mortar, with the look 10° up, blocks the shot;
        // no launch happens and the round stays queued.
        other = Peer(new Vector3(80f, 0f, 381.5f), now + 60);
        Me.SetLookDir(Look(0f, 10f));
        Run(1f);
        Press(KeyCode.Mouse0);
        Assert.Equal(MortarText.Get("operator_blocked"), Messages.Last());
        Assert.Equal(launches + 2, Launches.Count);
        Assert.Equal(1, mortar.GetQueue().Count);
        Clear(other);
        Leave(mortar);
    }
}
