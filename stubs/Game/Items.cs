// Stand-in for the game's items and buildings: ItemDrop (+ItemData, SharedData), Inventory, Container, Piece
// (+Requirement), PieceTable, WearNTear, PrivateArea, ObjectDB. Plain behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    // Host-facing: every item dropped into the world.
    public static event Action<ItemDrop> Dropped;
    public ItemData m_itemData = new();

    void Awake()
    {
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", ""));
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        Dropped?.Invoke(drop);
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material = 1, OneHandedWeapon = 3, Bow, Ammo = 9, Tool = 19 }
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_ammoType = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_toolTier;
            public Attack m_attack = new(), m_secondaryAttack = new();
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public float m_attackForce, m_backstabBonus = 1f, m_attackStatusEffectChance = 1f;
            public bool m_blockable, m_dodgeable;
            public Skills.SkillType m_skillType;
            public StatusEffect m_attackStatusEffect;
        }
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    // Tops up stacks of the same item first; the rest becomes a stack of its own.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var i in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (i == item || i.m_dropPrefab != item.m_dropPrefab || i.m_quality != item.m_quality || i.m_stack >= i.m_shared.m_maxStackSize) continue;
            int n = Math.Min(item.m_stack, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack > 0 && !m_inventory.Contains(item)) m_inventory.Add(item);
        // Every call reports success because this stub's inventory has no grid or size limit, so
        // nothing is ever left over; the game's inventory returns false when the item does not
        // fit.
        return true;
    }

    // Adds amount of the ObjectDB item with this prefab name, in stacks of at most its stack size.
    public ItemDrop.ItemData AddItem(string name, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData item = null;
        for (int left = amount; left > 0; left -= item.m_shared.m_maxStackSize)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            AddItem(item);
        }
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.ToArray())
            if (amount > 0 && i.m_shared.m_name == name)
            {
                int n = Math.Min(amount, i.m_stack);
                RemoveItem(i, n);
                amount -= n;
            }
    }
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public bool m_checkGuardStone = true;
    ZNetView m_nview;
    Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only the name is shown here, while the game's container adds its use prompts to the hover
    /// text.
    /// </summary>
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false in this stub, while the game's container reports whether a player has it open.
    /// </summary>
    public bool IsInUse() => false;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    /// <summary>
    /// Every player gets access in this stub; the game's container refuses players other than the
    /// owner of a private container.
    /// </summary>
    bool CheckAccess(long playerID) => true;
    // The contents live on this component (one game here, no peer writes them), so there is nothing to read back.
    bool Load() => true;
}

public class Piece : MonoBehaviour
{
    internal static readonly List<Piece> s_allPieces = new();
    public enum PieceCategory { Misc }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public PieceCategory m_category;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new();

    void Awake() => s_allPieces.Add(this);
    void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces) if (piece && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    // The recoverable cost, dropped as items where the piece stood.
    public void DropResources()
    {
        foreach (var r in m_resources)
            if (r.m_recover && r.m_resItem)
            {
                var item = r.m_resItem.m_itemData.Clone();
                item.m_dropPrefab = r.m_resItem.gameObject;
                ItemDrop.DropItem(item, r.m_amount, transform.position + Vector3.up, Quaternion.identity);
            }
    }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public Action m_onDestroyed;
    public EffectList m_destroyedEffect = new();

    // Dismantled with the hammer: the cost comes back, then the piece is destroyed.
    public void Remove()
    {
        if (GetComponent<Piece>() is Piece piece) piece.DropResources();
        Destroy();
    }

    // Destroyed as damage does it: m_onDestroyed runs, the destroy effects play, the piece leaves the scene.
    public void Destroy(HitData hitData = null)
    {
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// Every point is open in this stub, while the game returns false inside an active ward the
    /// player is not permitted on.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
}
