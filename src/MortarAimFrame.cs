/*
 * Groups an aim hinge point, its offsets, a right/up/forward basis and scaled copies of those
 * axes.
 */
using UnityEngine;

namespace MortarMod;

internal struct MortarAimFrame
{
    internal Vector3 Hinge;
    internal Vector3 PitchHingeOffset;
    internal Vector3 Offset;
    internal Vector3 Right;
    internal Vector3 Up;
    internal Vector3 Forward;
    internal Vector3 ScaledRight;
    internal Vector3 ScaledUp;
    internal Vector3 ScaledForward;
}
