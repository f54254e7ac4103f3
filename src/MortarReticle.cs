/*
 * Builds a ground-hugging reticle from pairs of line renderers. Initialize creates one shared
 * material, precomputes each arc's flat offsets and hides the object. Each Draw shows it again,
 * then places every point on the terrain around the target, lifted slightly toward the camera. The
 * Points arrays are reused buffers, and OnDestroy frees the material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MortarMod;

public sealed class MortarReticle : MonoBehaviour
{
    private readonly List<Arc> _arcs = new();
    private Material _material;

    internal void Initialize(float radius)
    {
        // If neither shader exists, no arcs are made, and Draw only activates an empty object.
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (!shader) return;
        // The material must exist before AddArc, because Renderer assigns it. Queue 4000 is
        // Unity's overlay range, drawn after ordinary geometry.
        _material = new Material(shader) { renderQueue = 4000 };
        // Each 39° arc starts 3° into its 45° sector, leaving 6° gaps.
        for (int i = 0; i < 8; i++) AddArc(radius, i * 45 + 3, 39, .20f, 16); // outer reference ring
        // Arcs of 54° every 90° leave 36° gaps.
        for (int i = 0; i < 4; i++) AddArc(radius * .6f, i * 90 + 18, 54, .055f, 16); // inner measuring ring
        // This circle has a fixed radius, independent of the radius argument.
        AddArc(.105f, 0, 360, .21f, 24); // prominent impact circle
        gameObject.SetActive(false);
    }

    private void AddArc(float radius, float start, float sweep, float width, int steps)
    {
        // steps + 1 points so both ends of the sweep are included.
        Arc arc = new Arc { Offsets = new Vector2[steps + 1], Points = new Vector3[steps + 1] };
        arc.Core = Renderer("Core", width, new Color(.22f, 1.8f, .035f, .98f)); // green outline
        // Drawn through the same points as the core, 2.5 times wider and mostly transparent.
        arc.Glow = Renderer("Glow", width * 2.5f, new Color(.12f, 1.4f, .02f, .14f));
        arc.Core.positionCount = arc.Glow.positionCount = steps + 1;
        for (int i = 0; i <= steps; i++)
        {
            // Example: start 3, sweep 39, 16 steps gives 22.5° at i = 8.
            float angle = (start + sweep * i / steps) * Mathf.Deg2Rad;
            // x becomes world x and y becomes world z in Draw.
            arc.Offsets[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        _arcs.Add(arc);
    }

    private LineRenderer Renderer(string name, float width, Color color)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        // World-space positions, so parenting does not move the points Draw computes.
        line.transform.SetParent(transform, false); line.sharedMaterial = _material; line.useWorldSpace = true;
        line.startWidth = line.endWidth = width; line.startColor = line.endColor = color;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        return line;
    }

    internal void Draw(Vector3 target, Camera camera)
    {
        // Missing camera or zone system leaves the reticle's visibility as it was.
        if (!camera || !ZoneSystem.instance) return;
        gameObject.SetActive(true);
        foreach (Arc arc in _arcs)
        {
            for (int i = 0; i < arc.Points.Length; i++)
            {
                Vector3 point = target + new Vector3(arc.Offsets[i].x, 0, arc.Offsets[i].y);
                point.y = MortarSurface.GetHeight(point, true);
                float depth = Mathf.Max(1, Vector3.Dot(point - camera.transform.position, camera.transform.forward));
                // World height of one pixel at that depth. Example: 60° FOV, depth 20, 1080 px
                // gives about 0.021 m.
                float pixel = 2 * depth * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) / Mathf.Max(1, camera.pixelHeight);
                // Lift the line about two pixels above the terrain, more when
                // the camera looks steeply down.
                float horizontal = Mathf.Max(.2f, Vector3.ProjectOnPlane(Vector3.up, camera.transform.forward).magnitude);
                // Example: looking level (horizontal 1) lifts 0.043 m at that depth. Looking
                // straight down the factor is floored at .2, a fivefold lift, and the lift never
                // drops below 0.03 m.
                point.y += Mathf.Max(.03f, pixel * 2f / horizontal);
                arc.Points[i] = point;
            }
            arc.Glow.SetPositions(arc.Points); arc.Core.SetPositions(arc.Points);
        }
    }

    /// <summary>
    /// The renderers share this material, so it is freed once with the reticle.
    /// </summary>
    private void OnDestroy() { if (_material) Destroy(_material); }

    private sealed class Arc
    {
        internal LineRenderer Core;
        internal LineRenderer Glow;
        internal Vector2[] Offsets;
        internal Vector3[] Points;
    }
}
