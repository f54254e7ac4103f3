// The shared test world: one stand-in game with the plug-in, started as the example starts it. Tests run one at a
// time and each builds its own mortar away from the others.
using System.Collections.Generic;
using MortarMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MortarMod.Tests;

public static class TestGame
{
    /// <summary>
    /// Fixed simulated step: Run advances in these steps, and Press lasts two of them.
    /// </summary>
    public const float Frame = 0.02f;
    public static Player Player { get; private set; }
    public static readonly List<string> Messages = new();
    public static readonly List<(Vector3 from, Vector3 velocity)> Launches = new();
    public static readonly List<(Vector3 point, bool water, GameObject spawned)> Hits = new();
    public static readonly List<ItemDrop> Drops = new();
    public static readonly List<string> Sounds = new();

    public static void Start()
    {
        // Only the first call builds the world. Handlers are attached once, so the recorded lists
        // accumulate across all tests.
        if (Player) return;
        MessageHud.Message += (_, text) => Messages.Add(text);
        Projectile.Launched += (_, from, velocity) => Launches.Add((from, velocity));
        Projectile.Hit += (_, point, water, spawned) => Hits.Add((point, water, spawned));
        ItemDrop.Dropped += Drops.Add;
        // Sounds from muted sources are not recorded.
        AudioSource.Played += (source, clip) => { if (!source.mute) Sounds.Add(clip.name); };
        new GameObject("_NetSceneRoot", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem));
        GameContent.Create();
        new GameObject("BepInEx_Manager").AddComponent<MortarPlugin>();
        Player = GameContent.Start(Vector3.zero);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Run(0.1f);
    }

    public static void Run(float seconds)
    {
        // The 1e-4 tolerance stops float drift from adding a step. Run(0.1) takes 5 steps, and
        // Run(0) takes none.
        for (float t = 0f; t < seconds - 1e-4f; t += Frame) StubEngine.Step(Frame);
    }

    public static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Run(Frame);
        Input.SetKey(key, false);
        Run(Frame);
    }

    public static void Goto(float x, float z)
    {
        var to = new Vector3(x, 0f, z);
        // Places the player on the ground at that spot.
        to.y = ZoneSystem.instance.GetGroundHeight(to);
        Player.transform.position = to;
        Run(Frame);
    }

    /// <summary>Builds a mortar at x, z (paying its Wood), puts the player 2 m south of it and hovers it.</summary>
    public static MortarLogic BuildMortar(float x, float z)
    {
        Start();
        // The one Wood the mortar costs, so building leaves the inventory with no Wood.
        Player.GetInventory().AddItem("Wood", 1);
        var built = Player.PlacePiece("Mortar_Prefab", new Vector3(x, 0f, z), Quaternion.identity);
        Goto(x, z - 2f);
        Player.HoverNearest();
        Run(Frame);
        return built.GetComponent<MortarLogic>();
    }

    public static void Load(MortarLogic mortar, string bomb, int count)
    {
        var inventory = Player.GetInventory();
        inventory.AddItem(bomb, count);
        // Calls UseItem once per bomb, each time finding the first inventory item whose drop
        // prefab has that name.
        for (int i = 0; i < count; i++) mortar.UseItem(Player, inventory.GetAllItems().Find(item => item.m_dropPrefab.name == bomb));
    }
}
