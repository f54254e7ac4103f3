/*
 * Drives the mortar's scope aim through simulated key presses and checks where the target goes,
 * how the camera follows it, what the HUD ammo queue shows, and how firing, reload and dismounting
 * behave. It also checks the rendering changes made while aiming. Aim builds a mortar, loads it
 * and mounts it. Hold keeps keys down for a time. Remove dismounts and destroys the mortar, so the
 * next test starts with no active mortar. The shared event lists (Launches, Hits, Messages) keep
 * growing across tests, so each test compares against counts taken just before it fires.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static MortarMod.Tests.TestGame;

namespace MortarMod.Tests;

// Scope fire (issue 5), with mortars at z 200-299.
public class ScopeTests
{
    // Builds a mortar, loads Ooze bombs and taps Use, as the player does.
    internal static MortarLogic Aim(float x, float z, int bombs = 2, string bomb = "BombOoze")
    {
        // A test that failed while aiming leaves the player attached there.
        if (MortarLogic.ActiveMortar) Press(KeyCode.Space);
        var mortar = BuildMortar(x, z);
        Load(mortar, bomb, bombs);
        // E is Use. Mounting must make this mortar the active one, otherwise the assert stops the
        // test before any aiming.
        Press(KeyCode.E);
        Assert.Equal(mortar, MortarLogic.ActiveMortar);
        return mortar;
    }

    /// <summary>
    /// Holds key, plus an optional second key, for the given simulated time. It then releases both
    /// and runs one more frame so the mortar sees the release.
    /// </summary>
    internal static void Hold(KeyCode key, float seconds, KeyCode also = KeyCode.None)
    {
        Input.SetKey(key, true); Input.SetKey(also, true);
        Run(seconds);
        Input.SetKey(key, false); Input.SetKey(also, false);
        Run(Frame);
    }

    /// <summary>
    /// Horizontal distance that ignores height. For example, (0,5,0) and (3,0,4) give 5.
    /// </summary>
    internal static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

    internal static void Remove(MortarLogic mortar)
    {
        // Dismounts first if the player is still mounted. The extra frame after Destroy lets the
        // destruction take effect.
        if (MortarLogic.ActiveMortar) Press(KeyCode.E);
        Object.Destroy(mortar.gameObject);
        Run(Frame);
    }

    [Fact]
    public void AScopeShotLandsNearTheMovedTargetAndTheQueueAndReloadFollow()
    {
        var mortar = Aim(0f, 210f);
        // On mounting, the target starts 15 m from the mortar horizontally.
        Assert.Equal(15f, Flat(mortar.GetTargetPosition(), mortar.transform.position), 2);
        Hold(KeyCode.W, 2f);
        var target = mortar.GetTargetPosition();
        // After 2 s of W the target ends 55 m north of the mortar, to the nearest metre.
        Assert.Equal(55f, target.z - 210f, 0);
        var camera = Camera.main.transform;
        // The camera sits more than 40 m above the target and south of it. It looks at the target
        // to within about 8 degrees, since the cosine is 0.99.
        Assert.True(camera.position.y > target.y + 40f && camera.position.z < target.z);
        Assert.True(Vector3.Dot(camera.forward, (target - camera.position).normalized) > 0.99f);
        var ui = UIDump.Describe();
        // "2 / 5" is the two loaded bombs out of five places. Exactly two slot images carry the
        // Ooze sprite.
        Assert.Contains(ui, l => l.StartsWith("MortarHud/AmmoQueue/Count") && l.Contains("\"2 / 5\""));
        Assert.Equal(2, ui.Count(l => l.StartsWith("MortarHud/AmmoQueue/Slot") && l.Contains("sprite BombOoze")));

        int launches = Launches.Count, hits = Hits.Count;
        Press(KeyCode.Mouse0);
        // Two quick clicks give a single launch because the second falls inside the reload, so the
        // queue drops from 2 to 1.
        Press(KeyCode.Mouse0);
        Assert.Equal(launches + 1, Launches.Count);
        Assert.Equal(1, mortar.GetQueue().Count);
        // The stealth bar is shown while the shell is in flight and hidden again once it has
        // landed.
        Assert.True(Hud.instance.m_stealthBar.gameObject.activeSelf);
        Run(4f);
        Assert.Equal(hits + 1, Hits.Count);
        // 2.5 m scatter, plus the stand-in's 0.02 s integration step.
        Assert.InRange(Flat(Hits[^1].point, target), 0f, 2.8f);
        Assert.False(Hud.instance.m_stealthBar.gameObject.activeSelf);

        Press(KeyCode.Mouse0);
        Run(2f);
        // By this press the last bomb has been fired. With the queue empty the mortar reports
        // no_ammo but keeps the player mounted.
        Press(KeyCode.Mouse0);
        Assert.Equal(launches + 2, Launches.Count);
        Assert.Equal(MortarText.Get("no_ammo"), Messages[^1]);
        Assert.Equal(mortar, MortarLogic.ActiveMortar);
        Run(2f);
        // Space dismounts. E on the empty mortar then shows the "empty" message instead of
        // mounting.
        Press(KeyCode.Space);
        Assert.Null(MortarLogic.ActiveMortar);
        Press(KeyCode.E);
        Assert.Equal(MortarText.Get("empty"), Messages[^1]);
        Assert.Null(MortarLogic.ActiveMortar);
        Remove(mortar);
    }

    [Fact]
    public void TheTargetMovesAtMost20MetresASecondAndStopsAt200Metres()
    {
        var mortar = Aim(40f, 230f);
        var start = mortar.GetTargetPosition();
        // Holding W and D together for 1 s still moves the target only 19 to 20.5 m, so combining
        // keys does not exceed the speed cap.
        Hold(KeyCode.W, 1f, KeyCode.D);
        Assert.InRange(Vector3.Distance(start, mortar.GetTargetPosition()), 19f, 20.5f);
        // Ten more seconds of W would carry the target far past the limit, so it is clamped to
        // exactly 200 m from the mortar.
        Hold(KeyCode.W, 10f);
        Assert.Equal(200f, Flat(mortar.GetTargetPosition(), mortar.transform.position), 2);
        Remove(mortar);
    }

    [Fact]
    public void WhileAimingTheViewAidsCentreOnTheTargetAndAreRestoredAfter()
    {
        var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(110f, 32f, 250f), Quaternion.identity);
        var lod = boar.GetComponent<LODGroup>();
        // Water whose visible distance is in its material only, not in a property block.
        var water = new GameObject("Water", typeof(MeshRenderer), typeof(Water)).GetComponent<MeshRenderer>();
        water.sharedMaterial = new Material(Shader.Find("Water"));
        water.sharedMaterial.SetFloat("_VisibleMaxDistance", 300f);
        var block = new MaterialPropertyBlock();
        var mortar = Aim(80f, 250f);
        Run(0.3f);
        // While aiming, the boar's last LOD transition drops to 0.001 so it stays drawn at
        // distance. After dismounting it returns to 0.05.
        Assert.Equal(0.001f, lod.GetLODs()[^1].screenRelativeTransitionHeight);
        var target = mortar.GetTargetPosition();
        var before = new Vector4(1f, 2f, 3f, 0f);
        // A known value, so the test can prove it is restored after rendering.
        Shader.SetGlobalVector("_NetRefPos", before);
        var camera = Camera.main.gameObject;
        // OnPreCull is sent by hand. During the render, _NetRefPos holds the target and the
        // water's visible distance is overridden through its property block to twice the zone
        // size. OnPostRender puts both back.
        camera.SendMessage("OnPreCull");
        Assert.Equal((Vector4)target, Shader.GetGlobalVector("_NetRefPos"));
        water.GetPropertyBlock(block);
        Assert.Equal(2f * ZoneSystem.instance.m_zoneSize, block.GetFloat(Shader.PropertyToID("_VisibleMaxDistance")));
        camera.SendMessage("OnPostRender");
        Assert.Equal(before, Shader.GetGlobalVector("_NetRefPos"));
        water.GetPropertyBlock(block);
        Assert.Equal(300f, block.GetFloat(Shader.PropertyToID("_VisibleMaxDistance")));
        // The depth camera is moved to within 1 m of the target horizontally.
        Assert.InRange(Flat(Object.FindObjectOfType<DepthCamera>().transform.position, target), 0f, 1f);

        Press(KeyCode.E);
        Run(0.2f);
        // After dismounting, OnPreCull leaves _NetRefPos alone.
        camera.SendMessage("OnPreCull");
        Assert.Equal(before, Shader.GetGlobalVector("_NetRefPos"));
        Assert.Equal(0.05f, lod.GetLODs()[^1].screenRelativeTransitionHeight);
        Object.Destroy(boar);
        Object.Destroy(water.gameObject);
        Remove(mortar);
    }
}
