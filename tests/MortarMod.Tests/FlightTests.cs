/*
 * Checks shell flight end to end: a shell over the sea bursts on the water's surface, the mortar
 * plays its build, turning and shot sounds, the muzzle fire follows the barrel, and a dynamite
 * impact acts and vanishes at once. The last test shows that a shell ignores hits on its own
 * mortar only during its first 0.3 s. Shared helpers such as Aim, Hold, Flat and Remove come from
 * TestGame and ScopeTests, and each test removes its mortar when it ends.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static MortarMod.Tests.TestGame;
using static MortarMod.Tests.ScopeTests;

namespace MortarMod.Tests;

// Shell flight, impacts and the mortar's sounds (issue 9), with mortars at z 200-299.
public class FlightTests
{
    [Fact]
    public void AShellFiredIntoTheSeaBurstsOnItsSurface()
    {
        Start();
        // A seat still held by an earlier test is left first.
        if (MortarLogic.ActiveMortar) Press(KeyCode.Space);
        TestGame.Player.GetInventory().AddItem("Wood", 1);
        // Built facing west: the target starts 15 m out, at x = -115, and W moves it over the sea.
        var mortar = TestGame.Player.PlacePiece("Mortar_Prefab", new Vector3(-100f, 0f, 280f), Quaternion.Euler(0f, -90f, 0f)).GetComponent<MortarLogic>();
        Goto(-98f, 280f);
        TestGame.Player.HoverNearest();
        Load(mortar, "BombOoze", 1);
        Press(KeyCode.E);
        Hold(KeyCode.W, 1f);
        var target = mortar.GetTargetPosition();
        // The target sits on the sea's surface at y = 30.
        Assert.Equal(30f, target.y);
        int hits = Hits.Count;
        Press(KeyCode.Mouse0);
        Run(4f);
        Assert.Equal(hits + 1, Hits.Count);
        var (point, water, _) = Hits[^1];
        Assert.True(water);
        // The burst is on the water, 3 cm above the surface, and within 2.8 m of the target on the
        // horizontal plane.
        Assert.Equal(30.03f, point.y, 3);
        Assert.InRange(Flat(point, target), 0f, 2.8f);
        Remove(mortar);
    }

    [Fact]
    public void TheMortarSoundsItsBuildShotAndTurningAndItsDynamiteBurstsAtOnce()
    {
        Start();
        var played = new List<AudioSource>();
        // Records every source that plays; it is unsubscribed at the end so later tests do not
        // keep adding to this list.
        System.Action<AudioSource, AudioClip> listen = (source, _) => played.Add(source);
        AudioSource.Played += listen;
        var mortar = Aim(0f, 240f, 1, "BombDynamite");
        Assert.Contains(played, s => s.name == "Mortar_PlaceWood(Clone)");
        Assert.Contains(played, s => s.name == "Mortar_PlaceMetal(Clone)");

        var mechanism = mortar.GetComponentsInChildren<AudioSource>().Where(s => s.name == "MortarMechanismAudio").ToList();
        Hold(KeyCode.D, 0.5f);
        // Holding D turns the barrel, so a mechanism source plays at a volume above zero; half a
        // second after release all of them have stopped.
        Assert.Contains(mechanism, s => s.isPlaying && s.volume > 0f);
        Run(0.5f);
        Assert.DoesNotContain(mechanism, s => s.isPlaying);

        played.Clear();
        int hits = Hits.Count;
        Press(KeyCode.Mouse0);
        var from = Launches[^1].from;
        var muzzle = mortar.GetComponent<MortarArticulation>().Muzzle;
        // The shot leaves within 0.3 m of the muzzle, and its sound plays, unmuted, at that exact
        // point.
        Assert.InRange(Vector3.Distance(from, muzzle.position), 0f, 0.3f);
        Assert.Contains(played, s => s.name == "Mortar_CoalShot(Clone)" && !s.mute && s.transform.position == from);
        var fire = muzzle.GetComponentInChildren<ParticleSystem>();
        Assert.Equal("Mortar_FireAddFuel(Clone)", fire.name);
        // The muzzle fire is simulated in local space, so it moves with the barrel.
        Assert.Equal(ParticleSystemSimulationSpace.Local, fire.main.simulationSpace);
        // The bomb's own fuse neither starts with the shell nor plays when asked to.
        MortarShell.Flying[^1].GetComponentInChildren<ZSFX>(true).Play();
        Run(Frame);
        Assert.DoesNotContain(played, s => s.GetComponentInParent<Projectile>());
        Run(4f);
        var spawned = Hits[^1].spawned;
        Assert.Equal(hits + 1, Hits.Count);
        Assert.Equal("Mortar_DynamiteImpact(Clone)", spawned.name);
        // Its Aoe acts without delay and is gone at once.
        Assert.True(spawned == null);
        var aoe = MortarPlugin.DynamiteImpact.GetComponent<Aoe>();
        Assert.True(aoe.m_activationDelay == 0f && aoe.m_ttl <= 0.001f);
        AudioSource.Played -= listen;
        Remove(mortar);
    }

    [Fact]
    public void HitsOnTheFiringMortarAreIgnoredOnlyInTheFirstThreeTenthsOfASecond()
    {
        var mortar = Aim(-40f, 260f, 1);
        Press(KeyCode.Mouse0);
        var shell = MortarShell.Flying[^1];
        var own = mortar.GetComponent<Collider>();
        var part = mortar.GetComponent<MortarArticulation>().Muzzle.gameObject.AddComponent<BoxCollider>();
        var other = new GameObject("OtherCollider").AddComponent<BoxCollider>();
        // The firing mortar's own collider and a collider on one of its parts are ignored; an
        // unrelated collider and null are not.
        Assert.True(shell.IgnoreLaunchCollider(own) && shell.IgnoreLaunchCollider(part));
        Assert.False(shell.IgnoreLaunchCollider(other) || shell.IgnoreLaunchCollider(null));
        // OnHit is not public, so it is called by reflection with a collider, a point, false for
        // water, and a normal.
        var onHit = AccessTools.Method(typeof(Projectile), "OnHit");
        int hits = Hits.Count;
        onHit.Invoke(shell.GetComponent<Projectile>(), new object[] { own, shell.transform.position, false, Vector3.up });
        Assert.Equal(hits, Hits.Count);
        Run(0.3f);
        // After 0.3 s the mortar's own collider counts again, and the same call now records a hit.
        Assert.False(shell.IgnoreLaunchCollider(own));
        onHit.Invoke(shell.GetComponent<Projectile>(), new object[] { own, shell.transform.position, false, Vector3.up });
        Assert.Equal(hits + 1, Hits.Count);
        Object.Destroy(other.gameObject);
        Remove(mortar);
    }
}
