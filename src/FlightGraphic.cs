/*
 * Draws mortar overlays into UI meshes built only from quads: each segment becomes a thin
 * rectangle and each marker a diamond. MortarFlightGraphic rebuilds its mesh from
 * MortarShell.Flying whenever SetView marks it dirty, and draws only the shells whose Source is
 * the viewed mortar's transform. MortarRangeGraphic fills the rect with a translucent band,
 * leaving out a span per row worked out from a circle of MaxRange around the mortar. It skips the
 * rebuild when neither center nor radius changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MortarMod;

public sealed class MortarFlightGraphic : MaskableGraphic
{
    private MortarLogic _mortar;
    private Vector3 _center;
    private float _scale;

    /// <summary>
    /// Unlike MortarRangeGraphic, this marks the mesh dirty on every call, so calling it each frame
    /// rebuilds all paths each frame.
    /// </summary>
    internal void SetView(MortarLogic mortar, Vector3 center, float scale) { _mortar = mortar; _center = center; _scale = scale; SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Unity's null test also treats a destroyed mortar as missing, so the mesh stays empty.
        if (!_mortar) return;
        foreach (MortarShell shell in MortarShell.Flying)
        {
            if (!shell || shell.Source != _mortar.transform) continue;
            // The 0.01 floor keeps elapsed / flight below finite. Example: flight 4 s launched 5 s
            // ago gives elapsed 4, the full path.
            float flight = Mathf.Max(.01f, shell.FlightTime), elapsed = Mathf.Clamp(Time.time - shell.LaunchedAt, 0, flight);
            // Both polylines start from the same launch point.
            Vector2 previous = MortarViewMath.MapPoint(shell.Start, _center, shell.Start.y, _scale), previousShadow = previous;
            // The path is sampled at 64 points evenly spaced in time, not in distance.
            for (int step = 1; step <= 64; step++)
            {
                // Example: step 16 of a 4 s flight gives fraction .25 and t = 1 s.
                float fraction = step / 64f, t = flight * fraction;
                Vector3 point = shell.PositionAt(t);
                // The main path passes MapPoint a height running linearly from start y to impact
                // y, while the second polyline passes the sample's own y; that argument is the
                // only difference between them.
                float height = Mathf.Lerp(shell.Start.y, shell.Impact.y, fraction);
                Vector2 map = MortarViewMath.MapPoint(point, _center, height, _scale);
                Vector2 shadow = MortarViewMath.MapPoint(point, _center, point.y, _scale);
                Line(mesh, previousShadow, shadow, 1f, new Color(.1f, 0, 0, .45f));
                // Segments whose end time is already reached are nearly opaque, the rest faint.
                // Example: elapsed 1 s of 4 s brightens the first 16 segments.
                Line(mesh, previous, map, 2f, new Color(1, .12f, .08f, t <= elapsed ? .95f : .25f));
                previous = map; previousShadow = shadow;
            }
            // The marker uses the shell's actual transform, not PositionAt(elapsed).
            Vector3 current = shell.transform.position;
            Vector2 shell2D = MortarViewMath.MapPoint(current, _center, current.y, _scale);
            // elapsed / flight lies in [0, 1] thanks to both clamps.
            Vector2 shadow2D = MortarViewMath.MapPoint(current, _center, Mathf.Lerp(shell.Start.y, shell.Impact.y, elapsed / flight), _scale);
            Line(mesh, shell2D, shadow2D, 1f, new Color(1, .15f, .1f, .5f));
            Diamond(mesh, shell2D, 2.5f, new Color(.1f, 0, 0, .65f));
            Diamond(mesh, shadow2D, 4.5f, new Color(1, .12f, .08f, 1));
            Diamond(mesh, shadow2D, 1.7f, new Color(1, .9f, .8f, 1));
        }
    }

    private static void Line(VertexHelper mesh, Vector2 start, Vector2 end, float width, Color color)
    {
        Vector2 delta = end - start;
        // A near-zero segment would have no usable normal, so it is dropped.
        if (delta.sqrMagnitude < .0001f) return;
        // The perpendicular is scaled to half the width on each side. Example: width 2 offsets
        // each edge by 1.
        Vector2 normal = new Vector2(-delta.y, delta.x).normalized * (width * .5f);
        Quad(mesh, start - normal, start + normal, end + normal, end - normal, color);
    }

    private static void Diamond(VertexHelper mesh, Vector2 center, float radius, Color color)
        => Quad(mesh, center + Vector2.left * radius, center + Vector2.up * radius, center + Vector2.right * radius, center + Vector2.down * radius, color);

    /// <summary>
    /// The corners must go around the quad in order, since it is split into triangles (a,b,c) and
    /// (a,c,d).
    /// </summary>
    private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        int v = mesh.currentVertCount;
        mesh.AddVert(a, color, Vector2.zero); mesh.AddVert(b, color, Vector2.zero); mesh.AddVert(c, color, Vector2.zero); mesh.AddVert(d, color, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }
}

public sealed class MortarRangeGraphic : MaskableGraphic
{
    private Vector2 _center;
    private float _radius;

    internal void SetView(Vector3 mortar, Vector3 target, float scale)
    {
        // Horizontal offset from target to mortar, scaled into graphic units.
        Vector2 point = new Vector2(mortar.x - target.x, mortar.z - target.z) * scale;
        float radius = MortarLogic.MaxRange * scale;
        // Exact comparison: an unchanged view costs no mesh rebuild.
        if (_center == point && _radius == radius) return;
        _center = point; _radius = radius; SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (_radius <= 0) return;
        // The rect is cut into 176 horizontal rows, each filled with two quads.
        const int rows = 176;
        Rect rect = rectTransform.rect;
        Color band = new Color(.62f, .84f, 1, .27f);
        for (int row = 0; row < rows; row++)
        {
            float bottom = Mathf.Lerp(rect.yMin, rect.yMax, row / (float)rows), top = Mathf.Lerp(rect.yMin, rect.yMax, (row + 1f) / rows);
            // Each row's band runs from the rect edges inward to the x values RangeSpan returns
            // for the row's bottom and top. What lies between those values stays uncovered.
            MortarViewMath.RangeSpan(bottom, _center, _radius, rect.xMin, rect.xMax, out float bottomLeft, out float bottomRight);
            MortarViewMath.RangeSpan(top, _center, _radius, rect.xMin, rect.xMax, out float topLeft, out float topRight);
            Quad(mesh, new Vector2(rect.xMin, bottom), new Vector2(rect.xMin, top), new Vector2(topLeft, top), new Vector2(bottomLeft, bottom), band);
            Quad(mesh, new Vector2(bottomRight, bottom), new Vector2(topRight, top), new Vector2(rect.xMax, top), new Vector2(rect.xMax, bottom), band);
        }
    }

    private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        int v = mesh.currentVertCount;
        mesh.AddVert(a, color, Vector2.zero); mesh.AddVert(b, color, Vector2.zero); mesh.AddVert(c, color, Vector2.zero); mesh.AddVert(d, color, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }
}
