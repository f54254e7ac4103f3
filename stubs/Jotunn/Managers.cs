// Stand-in for Jötunn.Managers: cloned and added prefabs, pieces in the game's piece tables, icons, translations.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    public static PrefabManager Instance { get; } = new();

    // Raised by the host once the game's prefabs exist (RaiseVanillaPrefabsAvailable).
    public static event Action OnVanillaPrefabsAvailable;
    public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

    private readonly Dictionary<string, GameObject> _prefabs = new();
    private Transform _container;

    // Templates live under an inactive container outside the scene: they never run and aren't found.
    public GameObject CreateClonedPrefab(string name, GameObject prefab)
    {
        if (!_container)
        {
            GameObject container = new("_JotunnPrefabContainer");
            StubEngine.MakeAsset(container);
            container.SetActive(false);
            _container = container.transform;
        }
        GameObject clone = Object.Instantiate(prefab, _container);
        clone.name = name;
        clone.SetActive(true);
        return clone;
    }

    public GameObject GetPrefab(string name)
    {
        if (_prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
        prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        return prefab ? prefab : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    // Registers the prefab by name so ZNetScene can instantiate it.
    public void AddPrefab(GameObject prefab)
    {
        _prefabs[prefab.name] = prefab;
        ZNetScene scene = ZNetScene.instance;
        if (!scene || scene.m_prefabs.Contains(prefab)) return;
        scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class PieceManager
{
    public static PieceManager Instance { get; } = new();

    // Applies the config (cost from ObjectDB items, category), adds the piece to its table and to ZNetScene.
    public void AddPiece(CustomPiece customPiece)
    {
        var config = customPiece.Config;
        GameObject prefab = customPiece.PiecePrefab;
        Piece piece = customPiece.Piece;
        List<Piece.Requirement> resources = [];
        foreach (var req in config.Requirements)
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(req.Item)?.GetComponent<ItemDrop>();
            if (!item) { Logger.LogWarning($"Item {req.Item} for piece {prefab.name} not found"); continue; }
            resources.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
        }
        piece.m_resources = resources.ToArray();
        if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        PieceTable table = Table(config.PieceTable);
        if (!table) Logger.LogWarning($"Piece table {config.PieceTable} for piece {prefab.name} not found");
        else if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        PrefabManager.Instance.AddPrefab(prefab);
    }

    // A table by the name of its tool item ("Hammer") or of its own prefab ("_HammerPieceTable").
    private static PieceTable Table(string name)
    {
        GameObject go = PrefabManager.Instance.GetPrefab(name);
        if (!go) return null;
        ItemDrop tool = go.GetComponent<ItemDrop>();
        return tool ? tool.m_itemData.m_shared.m_buildPieces : go.GetComponent<PieceTable>();
    }
}

public class RenderManager
{
    public static RenderManager Instance { get; } = new();
    public static Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

    // No renderer here: a blank 64x64 sprite stands in for the icon.
    public Sprite Render(GameObject target, Quaternion rotation)
    {
        Texture2D texture = new(64, 64) { name = target.name + "_icon" };
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }
}

public class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();
    private CustomLocalization _localization;

    public CustomLocalization GetLocalization() => _localization ??= new();
}
