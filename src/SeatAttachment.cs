/*
 * Seats a player on the mortar in two steps. Initialize parents this object to the seat, faces it
 * along forward flattened onto the mortar's plane, parks it 0.4 m below the seat top and finds the
 * hip bone. LateUpdate waits for the sitting pose, then shifts the object once so the measured hip
 * offset lands just above the seat. Surface is recomputed from the seat transform on each access,
 * and MortarSeatMath does the geometry.
 */
using System;
using UnityEngine;

namespace MortarMod;

internal static class MortarSeatMath
{
    /// <summary>
    /// How far an oriented box reaches along up. Example: half axes (0.3,0,0), (0,0.2,0), (0,0,0.1)
    /// with up (0,1,0) give 0.2.
    /// </summary>
    internal static Vector3 SurfaceCenter(Vector3 center, Vector3 halfX, Vector3 halfY, Vector3 halfZ, Vector3 up)
    {
        float radius = Mathf.Abs(Vector3.Dot(halfX, up)) + Mathf.Abs(Vector3.Dot(halfY, up)) + Mathf.Abs(Vector3.Dot(halfZ, up));
        return center + up * radius;
    }

    internal static Vector3 RootPosition(Vector3 surface, Vector3 up, Vector3 hipOffset)
        => surface + up * .1f - hipOffset;
}

/// <summary>
/// Places the player on the mortar seat: first just below the seat's top
/// surface, then, once the sitting pose has settled, so that the hip joint
/// rests 0.1 m above that surface.
/// </summary>
public sealed class MortarSeatAttachment : MonoBehaviour
{
    private MortarLogic _mortar;
    private Player _player;
    private Transform _seat, _hips;
    private Animator _animator;
    private Bounds _bounds;
    private float _startedAt;
    private bool _calibrated;

    internal void Initialize(MortarLogic mortar, Player player, Transform seat, Vector3 forward)
    {
        _mortar = mortar; _player = player; _seat = seat;
        _bounds = seat.GetComponent<MeshFilter>().sharedMesh.bounds;
        _startedAt = Time.time;
        // World pose is kept on parenting, then overwritten below.
        transform.SetParent(seat, true);
        transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, mortar.transform.up), mortar.transform.up);
        transform.position = Surface - mortar.transform.up * .4f;
        _animator = player.GetComponentInChildren<Animator>();
        // A humanoid rig's hip bone is preferred; otherwise the first transform named Hips or
        // ending in :Hips, inactive ones included.
        if (_animator && _animator.isHuman) _hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
        if (!_hips) foreach (Transform child in player.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.Equals("Hips", StringComparison.OrdinalIgnoreCase) || child.name.EndsWith(":Hips", StringComparison.OrdinalIgnoreCase)) { _hips = child; break; }
            }
    }

    private Vector3 Surface
        => MortarSeatMath.SurfaceCenter(
            _seat.TransformPoint(_bounds.center),
            _seat.TransformVector(Vector3.right * _bounds.extents.x),
            _seat.TransformVector(Vector3.up * _bounds.extents.y),
            _seat.TransformVector(Vector3.forward * _bounds.extents.z),
            _mortar.transform.up);

    private void LateUpdate()
    {
        // Runs once at most, and only while this mortar is the active one in first person.
        if (_calibrated || !_seat || !_player || !_hips || MortarLogic.ActiveMortar != _mortar || !_mortar.FirstPerson) return;
        float age = Time.time - _startedAt;
        if (age < .6f) return;
        // Until 3 s it waits for the SitChair state with no transition; after 3 s, or with no
        // animator, it calibrates anyway.
        if (_animator && age < 3f && (_animator.IsInTransition(0) || !_animator.GetCurrentAnimatorStateInfo(0).IsName("SitChair"))) return;
        // The hip offset is taken in the player's rotation, then re-expressed with this object's
        // rotation.
        Vector3 hips = _player.transform.InverseTransformDirection(_hips.position - _player.transform.position);
        transform.position = MortarSeatMath.RootPosition(Surface, _mortar.transform.up, transform.TransformDirection(hips));
        _calibrated = true;
    }
}
