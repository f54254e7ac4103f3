/*
 * Drives a networked mortar rig by turning its yaw and pitch bones. The local owner aims with
 * AimAt or AimAlong and writes the angles to the ZDO; every other peer, and an owner that is not
 * aiming, follows the stored angles in Update. PreparePrefab must run on the prefab first, because
 * Awake needs the muzzle child it creates.
 */
using System;
using UnityEngine;

namespace MortarMod;

public sealed class MortarArticulation : MonoBehaviour
{
    /// <summary>
    /// ZDO key that holds the yaw (x) and pitch (y) shared between peers.
    /// </summary>
    private const string AnglesKey = "mortar_aim_angles_v2";
    private const float DegreesPerSecond = 240f;

    private ZNetView _view;
    private Transform _yaw, _pitch, _muzzle, _seat;
    private Vector3 _hinge, _pitchHingeOffset, _neutralMuzzleOffset;
    private Quaternion _yawRestRotation, _pitchRestRotation;
    private Vector3 _angles, _publishedAngles, _desiredAngles;
    private float _publishAt;
    private bool _bound;

    /// <summary>
    /// True once both current angles are within half a degree of the last solved target; the
    /// shortest wrap-around difference is used, so 359° and 1° count as 2° apart.
    /// </summary>
    public bool IsAligned =>
        Mathf.Abs(Mathf.DeltaAngle(_angles.x, _desiredAngles.x)) < 0.5f &&
        Mathf.Abs(Mathf.DeltaAngle(_angles.y, _desiredAngles.y)) < 0.5f;

    public Transform Muzzle => _muzzle;
    public Transform Seat => _seat;

    /// <summary>
    /// Checks the bone hierarchy and throws if it does not match. It then adds a muzzle point under
    /// the pitch bone, set 0.15 units ahead along the barrel axis and facing along it. Adding the
    /// component a second time is skipped.
    /// </summary>
    internal static void PreparePrefab(GameObject prefab)
    {
        Transform root = prefab.transform;
        Transform yaw = Find(root, "Empty.001");
        Transform pitch = Find(root, "Empty");
        Transform barrel = Find(root, "tip_1_metal");
        Transform seat = Find(root, "Cube");
        if (!seat || seat.parent != yaw || !seat.GetComponent<MeshFilter>())
        {
            throw new InvalidOperationException("mortar: ожидается сиденье Empty.001/Cube с MeshFilter.");
        }

        if (!pitch || !yaw || !barrel || pitch.parent != yaw || barrel.parent != pitch)
        {
            throw new InvalidOperationException("mortar: ожидается Empty.001/Empty/tip_1_metal");
        }

        MortarSeatMesh.Prepare(seat, Find(root, "base_wood"));
        Vector3 barrelAxis = barrel.TransformDirection(new Vector3(0.17364818f, 0.98480773f, 0f)).normalized;
        Transform muzzle = new GameObject("MortarMuzzle").transform;
        muzzle.SetParent(pitch, false);
        muzzle.position = barrel.TransformPoint(new Vector3(0.0069358056f, 0.021933345f, -3.0054245e-05f)) +
                          barrelAxis * 0.15f;
        muzzle.rotation = Quaternion.LookRotation(barrelAxis);
        if (!prefab.GetComponent<MortarArticulation>())
        {
            prefab.AddComponent<MortarArticulation>();
        }
    }

    /// <summary>
    /// Depth-first search that includes inactive children and returns the first name match, or
    /// null.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name == name)
            {
                return transform;
            }
        }

        return null;
    }

    /// <summary>
    /// Hinge and muzzle offsets are measured in root space while the bones are still at rest. They
    /// must be taken before Apply rotates them, or Muzzle would start from a rotated pose.
    /// </summary>
    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _yaw = transform.Find("Empty.001");
        _pitch = transform.Find("Empty.001/Empty");
        _seat = transform.Find("Empty.001/Cube");
        _muzzle = _pitch ? _pitch.Find("MortarMuzzle") : null;
        _bound = _yaw && _pitch && _muzzle;
        if (!_bound)
        {
            return;
        }

        _hinge = transform.InverseTransformPoint(_yaw.position);
        Vector3 pitchHingeMesh = transform.InverseTransformPoint(_pitch.position);
        _pitchHingeOffset = pitchHingeMesh - _hinge;
        _yawRestRotation = _yaw.localRotation;
        _pitchRestRotation = _pitch.localRotation;
        _neutralMuzzleOffset = transform.InverseTransformPoint(_muzzle.position) - pitchHingeMesh;
        if (_view && _view.IsValid())
        {
            _angles = _view.GetZDO().GetVec3(AnglesKey, Vector3.zero);
            Apply(_angles, true);
        }
    }

    /// <summary>
    /// The owner that is aiming this mortar drives it directly, so reading its own ZDO back here
    /// would fight AimAt.
    /// </summary>
    private void Update()
    {
        if (!_bound || !_view || !_view.IsValid())
        {
            return;
        }

        MortarLogic logic = GetComponent<MortarLogic>();
        if (MortarLogic.ActiveMortar == logic && _view.IsOwner())
        {
            return;
        }

        if (logic && logic.CoordinateBusy && _view.IsOwner())
        {
            return;
        }

        Apply(_view.GetZDO().GetVec3(AnglesKey, Vector3.zero), false);
    }

    /// <summary>
    /// Solves, slews toward the result and publishes. Writes are limited to one per 0.1 s and only
    /// when yaw or pitch moves by more than 0.15°, unless instant is set.
    /// </summary>
    internal void AimAt(Vector3 target, float gravity, bool instant = false)
    {
        if (!_bound || !_view || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }

        Vector3 angles = MortarAimSolver.Solve(new MortarAimFrame
        {
            Hinge = transform.TransformPoint(_hinge),
            PitchHingeOffset = _pitchHingeOffset,
            Offset = _neutralMuzzleOffset,
            Right = transform.right,
            Up = transform.up,
            Forward = transform.forward,
            ScaledRight = transform.TransformVector(Vector3.right),
            ScaledUp = transform.TransformVector(Vector3.up),
            ScaledForward = transform.TransformVector(Vector3.forward),
        }, _muzzle.position, target, gravity, _angles.x);
        _desiredAngles = angles;
        Apply(angles, instant);
        MortarLogic logic = GetComponent<MortarLogic>();
        // While a coordinate shot is busy, the current slewed angles are published rather than the
        // target, so the stored value follows the slow 12°/s turn.
        Vector3 publishedAngles = logic && logic.CoordinateBusy ? _angles : angles;
        if (instant ||
            Time.time >= _publishAt && (Mathf.Abs(Mathf.DeltaAngle(_publishedAngles.x, publishedAngles.x)) > 0.15f ||
                                        Mathf.Abs(Mathf.DeltaAngle(_publishedAngles.y, publishedAngles.y)) > 0.15f))
        {
            _view.GetZDO().Set(AnglesKey, publishedAngles);
            _publishedAngles = publishedAngles;
            _publishAt = Time.time + 0.1f;
        }
    }

    /// <summary>
    /// Aims without ballistics, using the raw direction in root space with the same -90° and -80°
    /// offsets as the solver. It publishes every 0.1 s even when nothing has changed.
    /// </summary>
    internal void AimAlong(Vector3 direction, bool instant = false)
    {
        if (!_bound || !_view || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }

        Vector3 local = transform.InverseTransformDirection(direction);
        float horizontal = Mathf.Sqrt(local.x * local.x + local.z * local.z);
        Vector3 angles = new(
            Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - 90f,
            Mathf.Atan2(local.y, horizontal) * Mathf.Rad2Deg - 80f,
            0f);
        Apply(angles, instant);
        if (instant || Time.time >= _publishAt)
        {
            _view.GetZDO().Set(AnglesKey, angles);
            _publishedAngles = angles;
            _publishAt = Time.time + 0.1f;
        }
    }

    /// <summary>
    /// MoveTowardsAngle takes the shortest way round. At 240°/s and a 0.02 s frame the step is
    /// 4.8°; while busy it drops to 0.24°.
    /// </summary>
    private void Apply(Vector3 target, bool instant)
    {
        MortarLogic logic = GetComponent<MortarLogic>();
        float maxStep = logic && logic.CoordinateBusy ? 12f : DegreesPerSecond;
        _angles.x = instant ? target.x : Mathf.MoveTowardsAngle(_angles.x, target.x, maxStep * Time.deltaTime);
        _angles.y = instant ? target.y : Mathf.MoveTowardsAngle(_angles.y, target.y, maxStep * Time.deltaTime);
        _yaw.localRotation = Quaternion.AngleAxis(_angles.x, Vector3.up) * _yawRestRotation;
        _pitch.localRotation = Quaternion.AngleAxis(_angles.y, Vector3.forward) * _pitchRestRotation;
    }
}
