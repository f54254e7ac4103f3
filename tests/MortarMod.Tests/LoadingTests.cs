/*
 * Checks how rounds are loaded into a mortar's queue, stored in its ZDO as the string
 * "mortar_queue_v2", one line per round in the form prefab|quality|variant|worldLevel. Rounds come
 * from the player's bag with Use or Shift+Use, and from supply barrels nearby, which refill
 * nearest first. A barrel owned by another peer is asked by RPC and nothing is taken from it
 * locally.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MortarMod.Tests;

public class LoadingTests
{
    static Inventory Bag => TestGame.Player.GetInventory();
    /// <summary>
    /// Uses the first bag item whose drop prefab has this name; if none matches, a null item is
    /// passed.
    /// </summary>
    static void Use(string name) => TestGame.Player.UseItem(Bag, Bag.GetAllItems().Find(i => i.m_dropPrefab.name == name), false);

    static Container Barrel(float x, float z, int bombs)
    {
        Bag.AddItem("Wood", 10);
        var barrel = TestGame.Player.PlacePiece("piece_chest_barrel", new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Container>();
        // The bombs go straight into the barrel's inventory.
        barrel.GetInventory().AddItem("BombOoze", bombs);
        return barrel;
    }

    [Fact]
    public void ShiftUseAndUseLoadBombsIntoTheZdoQueueUpToFive()
    {
        var mortar = TestGame.BuildMortar(0f, 110f);
        var zdo = mortar.GetComponent<ZNetView>().GetZDO();
        // Every bomb is taken out first, so Shift+Use has nothing to load and reports no_bombs.
        Bag.GetAllItems().RemoveAll(i => i.m_dropPrefab.name.StartsWith("Bomb"));
        int said = TestGame.Messages.Count;
        Input.SetKey(KeyCode.LeftShift, true);
        TestGame.Press(KeyCode.E);
        Assert.Equal(MortarText.Get("no_bombs"), TestGame.Messages[said]);

        // Shift + Use takes the equipped bomb, not the first one, and keeps its quality, variant and world level.
        Bag.AddItem("BombOoze", 6);
        var dynamite = Bag.AddItem("BombDynamite", 1);
        (dynamite.m_quality, dynamite.m_variant, dynamite.m_worldLevel) = (2, 1, 3);
        TestGame.Player.EquipItem(dynamite);
        TestGame.Press(KeyCode.E);
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(MortarText.Get("loaded", "Dynamite", 1, 5), TestGame.Messages.Last());
        Assert.Equal("BombDynamite|2|1|3", zdo.GetString("mortar_queue_v2"));

        Bag.AddItem("Wood", 1);
        // Wood is not a bomb: using it loads nothing and the bag keeps it.
        Use("Wood");
        Assert.Equal(1, Bag.CountItems("$item_wood"));
        // Four uses fill the queue to 5; the fifth reports full and takes nothing, so 6 - 4 = 2
        // Ooze bombs are left.
        for (int i = 0; i < 5; i++) Use("BombOoze");
        Assert.Equal(MortarText.Get("full", 5, 5), TestGame.Messages.Last());
        Assert.Equal(2, Bag.CountItems("$item_bombooze"));
        Assert.Equal("BombDynamite|2|1|3" + string.Concat(Enumerable.Repeat("\nBombOoze|1|0|0", 4)), zdo.GetString("mortar_queue_v2"));
        Assert.Contains("5 / 5", mortar.GetHoverText());
        Bag.GetAllItems().RemoveAll(i => i.m_dropPrefab.name is "BombOoze" or "Wood");
        Object.Destroy(mortar.gameObject);
        TestGame.Run(TestGame.Frame);
    }

    [Fact]
    public void BarrelsWithinTenMetresRaiseTheCapacityAndRefillNearestFirst()
    {
        var mortar = TestGame.BuildMortar(0f, 140f);
        TestGame.Load(mortar, "BombOoze", 5);
        var far = Barrel(10.5f, 140f, 10);
        var mid = Barrel(-6f, 140f, 10);
        var near = Barrel(3f, 140f, 2);
        near.GetInventory().AddItem("Wood", 3);

        // A barrel owned by another peer is asked by RPC (once per 3 s) and nothing is taken here.
        var zdo = near.GetComponent<ZNetView>().GetZDO();
        // Given to peer 2, the barrel is handled by RPC; two requests in a row send one message,
        // because of the 3 s limit.
        zdo.SetOwner(2);
        var rpcs = new List<string>();
        ZNetView.RpcSent += rpcs.Add;
        for (int i = 0; i < 2; i++) near.GetComponent<MortarSupplyBarrel>().RequestSupply(mortar, TestGame.Player);
        ZNetView.RpcSent -= rpcs.Add;
        // Ownership comes back to the local session before the wait, so the refill below takes
        // bombs here.
        zdo.SetOwner(ZDOMan.GetSessionID());
        Assert.StartsWith($"RPC to peer 2: {near.name}.MortarSupplyRequest({mortar.CoordinateData.m_uid}, ", Assert.Single(rpcs));
        Assert.Equal(2, near.GetInventory().CountItems("$item_bombooze"));

        TestGame.Run(2f);
        Assert.Contains("8 / 8", mortar.GetHoverText());
        // Three rounds are added: both of near's (2 → 0), then one of mid's (10 → 9); far, at 10.5
        // m, is untouched. The wood in near stays.
        Assert.Equal(new[] { 0, 9, 10 }, new[] { near, mid, far }.Select(b => b.GetInventory().CountItems("$item_bombooze")));
        Assert.Equal(3, near.GetInventory().CountItems("$item_wood"));
        foreach (var piece in new Component[] { mortar, far, mid, near }) Object.Destroy(piece.gameObject);
        TestGame.Run(TestGame.Frame);
    }
}
