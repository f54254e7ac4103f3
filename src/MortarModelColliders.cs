/*
 * Gives a prefab two fixed solid box colliders, adding each one only when the prefab lacks a
 * matching non-trigger BoxCollider.
 */
using UnityEngine;

namespace MortarMod;

internal static class MortarModelColliders
{
    // Добавляются только недостающие коллайдеры; уже совпадающие Box не дублируются.
    internal static void Prepare(GameObject prefab)
    {
        Ensure(prefab, new Vector3(0.00877738f, 0.28938985f, -0.01093781f), new Vector3(1.9947321f, 0.67617023f, 2.3166502f));
        Ensure(prefab, new Vector3(0f, 1.1872069f, 0f), new Vector3(1f, 2.1280816f, 1f));
    }

    /// <summary>
    /// Two boxes match when their center and size vectors each differ by a squared length under
    /// 1e-6, i.e. by less than 0.001. A trigger box with the same shape does not count, so a solid
    /// box is still added.
    /// </summary>
    private static void Ensure(GameObject prefab, Vector3 center, Vector3 size)
    {
        foreach (BoxCollider existing in prefab.GetComponents<BoxCollider>())
            if ((existing.center - center).sqrMagnitude < 0.000001f && (existing.size - size).sqrMagnitude < 0.000001f && !existing.isTrigger)
                return;
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
        collider.isTrigger = false;
    }
}
