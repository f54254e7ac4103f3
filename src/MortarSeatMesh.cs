/*
 * Turns a seat object into a plain wooden box. Build makes a 24-vertex cube from the seat's mesh
 * bounds, with separate corners per face for flat normals. Its UVs cover a small patch around a
 * fixed texture point, sized by each face's world size. Prepare swaps in that mesh, then gives the
 * seat a copy of the wood renderer's material with point-filtered texture copies. It also sets the
 * piece layer and a solid collider matching the same bounds.
 */
using UnityEngine;

namespace MortarMod;

internal static class MortarSeatMesh
{
    internal static Mesh Build(Bounds bounds, Vector3 worldScale)
    {
        Vector3[] vertices = new Vector3[24], normals = new Vector3[24];
        Vector2[] uvs = new Vector2[24];
        int[] triangles = new int[36];
        float longestLocal = Mathf.Max(bounds.size.x * worldScale.x, Mathf.Max(bounds.size.y * worldScale.y, bounds.size.z * worldScale.z));
        // The longest world edge spans 0.06 in UV, so texel density per metre is equal on all
        // faces. The .001 floor guards zero-size bounds.
        float localWorldSize = .06f / Mathf.Max(.001f, longestLocal);
        Vector2 uvCenter = new Vector2(.235f, .66f);
        // Each face gets its own normal and two in-plane axes; index 0 to 5 fixes its slots in the
        // arrays.
        Face(0, Vector3.forward, Vector3.right, Vector3.up, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Face(1, Vector3.back, Vector3.left, Vector3.up, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Face(2, Vector3.right, Vector3.back, Vector3.up, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Face(3, Vector3.left, Vector3.forward, Vector3.up, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Face(4, Vector3.up, Vector3.right, Vector3.back, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Face(5, Vector3.down, Vector3.right, Vector3.forward, bounds, worldScale, localWorldSize, uvCenter, vertices, normals, uvs, triangles);
        Mesh mesh = new Mesh { name = "MortarSeatWood", vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
        mesh.RecalculateBounds(); mesh.RecalculateTangents();
        return mesh;
    }

    private static void Face(int face, Vector3 normal, Vector3 u, Vector3 v, Bounds bounds, Vector3 scale, float density, Vector2 uvCenter, Vector3[] vertices, Vector3[] normals, Vector2[] uv, int[] triangles)
    {
        // Half extents along the face's axes; Abs of the dot picks the matching bounds component.
        float sizeU = Mathf.Abs(Vector3.Dot(u, bounds.extents)), sizeV = Mathf.Abs(Vector3.Dot(v, bounds.extents));
        // The face centre is pushed out from the box centre by the half extent along its normal.
        Vector3 center = bounds.center + normal * Mathf.Abs(Vector3.Dot(normal, bounds.extents));
        // Example: density .12 and a face 0.5 m wide in world give a UV half-size of .25 × .12 =
        // .03.
        float scaleU = sizeU * Mathf.Abs(Vector3.Dot(u, scale)) * density;
        float scaleV = sizeV * Mathf.Abs(Vector3.Dot(v, scale)) * density;
        // 4 vertices and 6 triangle indices per face, filling 24 and 36 slots over the six faces.
        int start = face * 4;
        vertices[start] = center - u * sizeU - v * sizeV;
        vertices[start + 1] = center + u * sizeU - v * sizeV;
        vertices[start + 2] = center + u * sizeU + v * sizeV;
        vertices[start + 3] = center - u * sizeU + v * sizeV;
        uv[start] = uvCenter + new Vector2(-scaleU, -scaleV); uv[start + 1] = uvCenter + new Vector2(scaleU, -scaleV);
        uv[start + 2] = uvCenter + new Vector2(scaleU, scaleV); uv[start + 3] = uvCenter + new Vector2(-scaleU, scaleV);
        for (int i = 0; i < 4; i++) normals[start + i] = normal;
        int tri = face * 6;
        triangles[tri] = start; triangles[tri + 1] = start + 1; triangles[tri + 2] = start + 2;
        triangles[tri + 3] = start; triangles[tri + 4] = start + 2; triangles[tri + 5] = start + 3;
    }

    /// <summary>
    /// The seat must have a MeshFilter with a mesh and a MeshRenderer, and wood a MeshRenderer.
    /// </summary>
    internal static void Prepare(Transform seat, Transform wood)
    {
        MeshFilter filter = seat.GetComponent<MeshFilter>();
        // Read before the mesh is replaced; the collider below reuses these bounds.
        Bounds bounds = filter.sharedMesh.bounds;
        // Lengths of transformed unit axes give the full world scale, parents included.
        Vector3 worldScale = new Vector3(seat.TransformVector(Vector3.right).magnitude, seat.TransformVector(Vector3.up).magnitude, seat.TransformVector(Vector3.forward).magnitude);
        filter.sharedMesh = Build(bounds, worldScale);

        // A copy, so the wood renderer's own material is untouched.
        Material material = new Material(wood.GetComponent<MeshRenderer>().sharedMaterial) { name = "MortarSeatWood" };
        foreach (string property in material.GetTexturePropertyNames())
        {
            // Skipped textures stay shared with the source material.
            if (material.GetTexture(property) is not Texture2D source || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) == 0) continue;
            // Same size, format and mip count, with a linear flag matching the source's colour
            // space. Point filtering shows the small UV patch as sharp texels.
            Texture2D copy = new Texture2D(source.width, source.height, source.format, source.mipmapCount, !source.isDataSRGB)
            {
                name = source.name + "_MortarSeat",
                filterMode = FilterMode.Point,
                anisoLevel = 0,
                wrapModeU = source.wrapModeU,
                wrapModeV = source.wrapModeV,
                wrapModeW = source.wrapModeW
            };
            // Copies on the GPU side, which needs basic CopyTexture support checked above.
            Graphics.CopyTexture(source, copy);
            material.SetTexture(property, copy);
        }
        seat.GetComponent<MeshRenderer>().sharedMaterial = material;
        seat.gameObject.layer = LayerMask.NameToLayer("piece");
        BoxCollider collider = seat.GetComponent<BoxCollider>();
        if (!collider) collider = seat.gameObject.AddComponent<BoxCollider>();
        // Local bounds in seat space, matching the box mesh.
        collider.center = bounds.center; collider.size = bounds.size; collider.isTrigger = false;
    }
}
