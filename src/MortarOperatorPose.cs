/*
 * Helpers for an attached player. Look builds a direction from the look yaw and the private look
 * pitch through MortarDirectBallistics.ViewDirection. For an attached player, Sync immediately
 * runs the player's private attach update and then its eye-rotation update.
 */
using HarmonyLib;
using UnityEngine;

namespace MortarMod;

internal static class MortarOperatorPose
{
    private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
    private static readonly System.Action<Player> UpdateAttach =
        AccessTools.MethodDelegate<System.Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAttach"));
    private static readonly System.Action<Player> UpdateEyes =
        AccessTools.MethodDelegate<System.Action<Player>>(AccessTools.Method(typeof(Player), "UpdateEyeRotation"));

    internal static Vector3 Look(Player player)
    {
        // Yaw is the Y Euler angle of GetLookYaw; pitch is read straight from m_lookPitch.
        return MortarDirectBallistics.ViewDirection(player.GetLookYaw().eulerAngles.y, LookPitch(player));
    }

    internal static void Sync(Player player)
    {
        if (!player || !player.IsAttached())
            return;
        UpdateAttach(player);
        UpdateEyes(player);
    }
}
