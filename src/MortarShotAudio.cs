/*
 * Gives mortar shells a single launch sound taken from the dynamite fuse. Prepare clones that
 * sound, found either as its own prefab or as a child of the dynamite projectile, into a
 * non-persistent network prefab. On the shell's owner, Mark sets a ZDO flag and mutes the shell.
 * Both Harmony patches read that flag, muting a flagged projectile on Awake and skipping every
 * ZSFX.Play beneath it. Play spawns the cloned sound at a given position.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MortarMod;

internal static class MortarShotAudio
{
    internal const string MarkerKey = "mortar_shell_unified_audio";
    private static GameObject _shot;

    internal static void Prepare()
    {
        GameObject source = PrefabManager.Instance.GetPrefab("sfx_bombdynamite_fuse");
        if (!source)
        {
            GameObject dynamite = PrefabManager.Instance.GetPrefab("bombdynamite_projectile");
            if (dynamite)
                foreach (ZSFX sound in dynamite.GetComponentsInChildren<ZSFX>(true))
                    if (sound.gameObject.name == "sfx_bombdynamite_fuse")
                    {
                        source = sound.gameObject;
                        break;
                    }
        }
        if (!source)
        {
            Jotunn.Logger.LogWarning("[Mortar] Не найден звук выпуска угольного заряда; остаётся штатный звук боеприпаса.");
            return;
        }
        _shot = PrefabManager.Instance.CreateClonedPrefab("Mortar_CoalShot", source);
        ZNetView view = _shot.GetComponent<ZNetView>();
        if (!view)
            view = _shot.AddComponent<ZNetView>();
        // Non-persistent, so spawned sound objects are not saved with the world.
        view.m_persistent = false;
        PrefabManager.Instance.AddPrefab(_shot);
    }

    internal static void Mark(GameObject shell)
    {
        if (!_shot)
            return;
        ZNetView view = shell.GetComponent<ZNetView>();
        // Only the owner writes the flag; non-owners skip both the flag and the local mute.
        if (!view || !view.IsValid() || !view.IsOwner())
            return;
        view.GetZDO().Set(MarkerKey, true);
        MuteStartup(shell);
    }

    internal static bool IsMortarProjectile(Projectile projectile)
    {
        if (!projectile)
            return false;
        ZNetView view = projectile.GetComponent<ZNetView>();
        return view && view.IsValid() && view.GetZDO().GetBool(MarkerKey);
    }

    /// <summary>
    /// Stops every ZSFX and AudioSource under the shell and turns off their autoplay. The sources
    /// are also muted, so anything started later stays silent.
    /// </summary>
    internal static void MuteStartup(GameObject shell)
    {
        foreach (ZSFX sound in shell.GetComponentsInChildren<ZSFX>(true))
        {
            sound.m_playOnAwake = false;
            sound.Stop();
        }
        foreach (AudioSource source in shell.GetComponentsInChildren<AudioSource>(true))
        {
            source.playOnAwake = false;
            source.Stop();
            source.mute = true;
        }
    }

    internal static void Play(Vector3 position)
    {
        if (_shot)
            Object.Instantiate(_shot, position, Quaternion.identity);
    }
}

[HarmonyPatch(typeof(Projectile), "Awake")]
public static class MortarProjectileStartupAudioPatch
{
    public static void Postfix(Projectile __instance)
    {
        if (MortarShotAudio.IsMortarProjectile(__instance))
            MortarShotAudio.MuteStartup(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(ZSFX), "Play")]
public static class MortarProjectileSoundPatch
{
    /// <summary>
    /// Returning false skips the original Play for a sound under a flagged projectile. With no
    /// parent projectile, IsMortarProjectile returns false and the sound plays normally.
    /// </summary>
    public static bool Prefix(ZSFX __instance)
    {
        return !MortarShotAudio.IsMortarProjectile(__instance.GetComponentInParent<Projectile>());
    }
}
