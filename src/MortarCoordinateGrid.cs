/*
 * Works on a square grid of 10 m cells, 100 or 150 cells across, centred on an origin. East
 * offsets map to columns counted from the west edge, north offsets to rows counted from the north
 * edge. Center inverts TryCell. TryCell and Contains reject any other cell count. Spread and
 * Focuses are independent helpers for aim offset and path sampling.
 */
using System;
using UnityEngine;

namespace MortarMod;

/// <summary>
/// Lettered 10 m target grid around an origin, with the aim spread and
/// the intermediate focus points between mortar and target.
/// </summary>
internal static class MortarCoordinateGrid
{
    /// <summary>
    /// 100 cells of 10 m give a 1000 m square, matching Span.
    /// </summary>
    internal const int Cells = 100;
    internal const int ExtendedCells = 150;
    internal const float CellSize = 10.0f;
    internal const float SpreadHalfExtent = 4.99f;

    /// <summary>
    /// Samples are clamped to [0, 1] and mapped linearly onto [-half, half]. Example: 0.75 with
    /// high precision gives 0.5 × 4.99 = 2.495, which always stays within half a cell.
    /// </summary>
    internal static Vector2 Spread(float sampleX, float sampleZ, bool highPrecision = true)
    {
        double x = Math.Max(0.0, Math.Min(1.0, sampleX));
        double z = Math.Max(0.0, Math.Min(1.0, sampleZ));
        float half = highPrecision ? SpreadHalfExtent : 9.99f;
        return new Vector2((float)(x * 2.0 - 1.0) * half,
            (float)(z * 2.0 - 1.0) * half);
    }

    internal const float Span = 1000.0f;

    /// <summary>
    /// Bijective base-26 letters: 0 gives A, 25 gives Z, 26 gives AA (n = 27 yields A, then n = 1
    /// yields A). Negative input returns an empty string.
    /// </summary>
    internal static string Column(int column)
    {
        string result = "";
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
            result = (char)('A' + (n - 1) % 26) + result;
        return result;
    }

    internal static bool TryCell(float east, float north, out int column, out int row,
        int cells = Cells)
    {
        column = row = -1;
        float half = cells * CellSize * 0.5f;
        // East is half-open at the east edge and north at the south edge, so every point inside
        // maps to exactly one cell.
        if ((cells != Cells && cells != ExtendedCells) || float.IsNaN(east) || float.IsNaN(north) || east < -half || east >= half ||
            north <= -half || north > half) return false;
        column = (int)Math.Floor((east + half) / CellSize);
        // Example with 100 cells: east -500 gives column 0, north 500 gives row 0, north -499.9
        // gives row 99.
        row = (int)Math.Floor((half - north) / CellSize);
        return column >= 0 && column < cells && row >= 0 && row < cells;
    }

    /// <summary>
    /// Does not validate cells. Example: column 0, row 0 of 100 cells lies at origin.x - 495,
    /// origin.z + 495, with the origin's height.
    /// </summary>
    internal static Vector3 Center(Vector3 origin, int column, int row, int cells = Cells)
        => new Vector3(origin.x - cells * CellSize * .5f + CellSize * .5f + column * CellSize,
            origin.y, origin.z + cells * CellSize * .5f - CellSize * .5f - row * CellSize);

    /// <summary>
    /// All edges are inclusive here, so a target exactly on the east or south edge is contained yet
    /// has no cell in TryCell.
    /// </summary>
    internal static bool Contains(Vector3 origin, Vector3 target, int cells = Cells) =>
        (cells == Cells || cells == ExtendedCells) &&
        MortarViewMath.IsFinite(origin) && MortarViewMath.IsFinite(target) &&
        Mathf.Abs(target.x - origin.x) <= cells * CellSize * .5f &&
        Mathf.Abs(target.z - origin.z) <= cells * CellSize * .5f;

    internal static Vector3[] Focuses(Vector3 mortar, Vector3 target)
    {
        // One segment per started 96 m, capped at 16. Example: 250 m gives 3 segments and points
        // at 0, 1/3, 2/3 and 1. Equal points still give 2 entries.
        int segments = Math.Max(1, (int)Math.Ceiling(Vector3.Distance(mortar, target) / 96f));
        segments = Math.Min(segments, 16);
        Vector3[] focuses = new Vector3[segments + 1];
        for (int i = 0; i <= segments; i++)
            focuses[i] = Vector3.Lerp(mortar, target, (float)i / segments);
        return focuses;
    }
}
