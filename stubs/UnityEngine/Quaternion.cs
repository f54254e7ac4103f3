// Stand-in for UnityEngine's Quaternion: unit-quaternion rotations in Unity's conventions (left-handed, Y up,
// Z forward; Euler angles applied Z, then X, then Y), written from the mod's callers.
using System;

namespace UnityEngine;

public struct Quaternion : IEquatable<Quaternion>
{
    public const float kEpsilon = 1e-6f;
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n > 0 ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity; }
    public static Quaternion Normalize(Quaternion q)
    {
        float m = (float)Math.Sqrt(Dot(q, q));
        return m < Mathf.Epsilon ? identity : new(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
        return d > 1f - kEpsilon ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized;
        if (axis.sqrMagnitude == 0) return identity;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
        return new(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
    }

    // q = qY * qX * qZ: Z is applied first, then X, then Y.
    public static Quaternion Euler(float x, float y, float z)
    {
        float k = Mathf.Deg2Rad * 0.5f;
        return new Quaternion(0, Mathf.Sin(y * k), 0, Mathf.Cos(y * k)) * new Quaternion(Mathf.Sin(x * k), 0, 0, Mathf.Cos(x * k))
            * new Quaternion(0, 0, Mathf.Sin(z * k), Mathf.Cos(z * k));
    }
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

    // Read from the rotation matrix R = Ry * Rx * Rz; each angle in [0, 360).
    public Vector3 eulerAngles
    {
        get
        {
            double x = this.x, y = this.y, z = this.z, w = this.w, n = Math.Sqrt(x * x + y * y + z * z + w * w);
            x /= n; y /= n; z /= n; w /= n; // double: precise near gimbal lock
            double m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y), cx = Math.Sqrt(m02 * m02 + m22 * m22);
            double ex = Math.Atan2(-2 * (y * z - w * x), cx), ey, ez = 0;
            if (cx > 1e-7) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z)); }
            else ey = Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z)); // gimbal lock: z folds into y
            return new(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }
    static float Wrap(double r) { float a = (float)(r * 180 / Math.PI % 360); if (a < 0) a += 360f; return a >= 360f ? 0 : a; }

    // The rotation that turns Vector3.forward to 'forward' and Vector3.up as near 'upwards' as it can.
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        // A zero forward returns identity silently in this stub. Unity returns identity too, but
        // also logs that the look rotation viewing vector is zero.
        if (f.sqrMagnitude == 0) return identity;
        Vector3 r = Vector3.Cross(upwards, f).normalized;
        if (r.sqrMagnitude == 0) return FromToRotation(Vector3.forward, f);
        Vector3 u = Vector3.Cross(f, r);
        return FromBasis(r, u, f);
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    // Rotation matrix with columns r, u, f to a quaternion.
    static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
    {
        float m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, t = m00 + m11 + m22, s;
        if (t > 0) { s = (float)Math.Sqrt(t + 1f) * 2f; return new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4f); }
        if (m00 > m11 && m00 > m22) { s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; return new(s / 4f, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
        if (m11 > m22) { s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; return new((m01 + m10) / s, s / 4f, (m12 + m21) / s, (m02 - m20) / s); }
        s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; return new((m02 + m20) / s, (m12 + m21) / s, s / 4f, (m10 - m01) / s);
    }

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 a = from.normalized, b = to.normalized;
        if (a.sqrMagnitude == 0 || b.sqrMagnitude == 0) return identity;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            return AngleAxis(180f, axis);
        }
        Vector3 c = Vector3.Cross(a, b);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float d = Dot(a, b);
        if (d < 0) { d = -d; b = new(-b.x, -b.y, -b.z, -b.w); }
        float wa = 1f - t, wb = t;
        if (d < 0.9995f)
        {
            double th = Math.Acos(d), s = Math.Sin(th);
            wa = (float)(Math.Sin((1 - t) * th) / s); wb = (float)(Math.Sin(t * th) / s);
        }
        return Normalize(new(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is Quaternion q && Equals(q);
    public override int GetHashCode() => (x, y, z, w).GetHashCode();
    public override string ToString() => Mathf.Format("F5", x, y, z, w);
}
