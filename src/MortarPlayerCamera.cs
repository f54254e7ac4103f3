using HarmonyLib;
using UnityEngine;

namespace MortarMod;

/// <summary>
/// While operating the mortar, the camera is pulled in to 85% of the
/// player's own distance; Restore puts the player's distance back.
/// </summary>
internal static class MortarPlayerCamera
{
    /// <summary>
    /// Harmony field reference to the camera's private m_distance.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameCamera, float> Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
    private static GameCamera _camera;
    private static float _originalDistance;

    internal static void Begin(GameCamera camera)
    {
        // Repeating Begin for the same camera keeps the saved distance instead of saving the
        // already shortened one.
        if (_camera == camera) return;
        // Any previous camera gets its distance back before the switch.
        Restore();
        if (!camera) return;
        _camera = camera; _originalDistance = Distance(camera);
        // Never closer than the camera's minimum. For example, 10 becomes 8.5.
        Distance(camera) = Mathf.Max(camera.m_minDistance, _originalDistance * .85f);
    }

    internal static void Restore()
    {
        if (_camera) Distance(_camera) = _originalDistance;
        _camera = null;
    }
}
