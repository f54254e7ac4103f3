/*
 * Checks how loaded rounds are recovered. Destroying a mortar drops every queued round whose item
 * exists, one per stack at the same point, and a mortar that is empty or owned by another peer
 * drops nothing. When the owner first updates a mortar, the older per-type ammo counts move into
 * the queue; anything over capacity is dropped.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MortarMod.Tests;

public class RecoveryTests
{
    /// <summary>
    /// Destroys only the drops recorded after the index given, then runs a frame.
    /// </summary>
    static void Clear(int drops)
    {
        foreach (var drop in TestGame.Drops.Skip(drops)) Object.Destroy(drop.gameObject);
        TestGame.Run(TestGame.Frame);
    }

    [Fact]
    public void ADestroyedMortarDropsItsLoadedRounds()
    {
        var mortar = TestGame.BuildMortar(-20f, 170f);
        var bomb = TestGame.Player.GetInventory().AddItem("BombOoze", 1);
        (bomb.m_quality, bomb.m_variant, bomb.m_worldLevel) = (2, 1, 3);
        // This bomb is loaded first, so the first drop must carry quality 2, variant 1 and world
        // level 3.
        mortar.UseItem(TestGame.Player, bomb);
        TestGame.Load(mortar, "BombOoze", 1);
        TestGame.Load(mortar, "BombDynamite", 1);
        // A round whose item no longer exists is left behind.
        var zdo = mortar.GetComponent<ZNetView>().GetZDO();
        // An entry whose prefab does not exist is added by hand at the end of the queue.
        zdo.Set("mortar_queue_v2", zdo.GetString("mortar_queue_v2") + "\nBombGone|1|0|0");
        int drops = TestGame.Drops.Count, sounds = TestGame.Sounds.Count;
        var at = mortar.transform.position + Vector3.up * 0.8f;
        mortar.GetComponent<WearNTear>().Destroy();
        TestGame.Run(TestGame.Frame);

        var dropped = TestGame.Drops.Skip(drops).ToList();
        // Drops follow queue order, and the unknown entry yields nothing.
        Assert.Equal(new[] { "BombOoze", "BombOoze", "BombDynamite" }, dropped.Select(d => d.m_itemData.m_dropPrefab.name));
        // Each drop is a single item placed exactly 0.8 m above the mortar's base.
        Assert.All(dropped, d => Assert.Equal((1, 0f), (d.m_itemData.m_stack, Vector3.Distance(at, d.transform.position))));
        Assert.Equal((2, 1, 3), (dropped[0].m_itemData.m_quality, dropped[0].m_itemData.m_variant, dropped[0].m_itemData.m_worldLevel));
        // The two destruction sounds play in this order.
        Assert.Equal(new[] { "sfx_wood_destroyed", "sfx_sledge_iron_hit" }, TestGame.Sounds.Skip(sounds));
        Assert.True(mortar == null);
        Clear(drops);
        drops = TestGame.Drops.Count;

        // An empty mortar, and a loaded one owned by another peer, drop nothing here.
        var empty = TestGame.BuildMortar(-20f, 170f);
        var other = TestGame.BuildMortar(20f, 170f);
        TestGame.Load(other, "BombOoze", 1);
        // Given to peer 2, this mortar drops nothing here.
        other.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        empty.GetComponent<WearNTear>().Destroy();
        other.GetComponent<WearNTear>().Destroy();
        TestGame.Run(TestGame.Frame);
        Assert.Equal(drops, TestGame.Drops.Count);
    }

    [Fact]
    public void OldAmmoCountsMoveIntoTheQueueOnTheOwnersFirstUpdate()
    {
        TestGame.Start();
        TestGame.Goto(0f, 190f);
        TestGame.Player.GetInventory().AddItem("Wood", 1);
        var mortar = TestGame.Player.PlacePiece("Mortar_Prefab", new Vector3(0f, 0f, 192f), Quaternion.identity);
        var zdo = mortar.GetComponent<ZNetView>().GetZDO();
        zdo.Set("ammo_BombOoze", 7);
        zdo.Set("ammo_BombSmoke", 3);
        int drops = TestGame.Drops.Count;
        TestGame.Run(TestGame.Frame);

        // The 7 old Ooze rounds fill the queue to its 5 rounds, and the 2 left over drop as one
        // stack 1.5 m above the mortar.
        Assert.Equal(string.Join("\n", Enumerable.Repeat("BombOoze|1|0|0", 5)), zdo.GetString("mortar_queue_v2"));
        var drop = Assert.Single(TestGame.Drops.Skip(drops));
        Assert.Equal(("BombOoze", 2), (drop.m_itemData.m_dropPrefab.name, drop.m_itemData.m_stack));
        Assert.Equal(1.5f, drop.transform.position.y - mortar.transform.position.y, 3);
        // The counts go to 0; one whose item doesn't exist here stays for later.
        Assert.Equal((0, 3), (zdo.GetInt("ammo_BombOoze"), zdo.GetInt("ammo_BombSmoke")));
        Object.Destroy(mortar);
        Clear(drops);
    }
}
