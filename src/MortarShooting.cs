/*
 * Models mortar ammunition as rounds in a bounded first-in-first-out queue that round-trips
 * through a text encoding, and maps rounds to game items and their projectiles. Each round is
 * encoded as four pipe-separated fields, and rounds are joined by newlines. Decode parses that
 * form back and throws on malformed or overlong input. AmmoCatalog rebuilds an item from a round
 * through ObjectDB and finds its projectile from the item's attacks or a fixed table. That
 * projectile decides which items count as bombs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MortarMod
{
    public sealed class AmmoRound
    {
        public AmmoRound(string prefab, int quality = 1, int variant = 0, int worldLevel = 0)
        {
            // Rejecting '|' and line breaks keeps Encode parseable: a pipe in the name would shift
            // the fields, and a newline would split the round in two.
            if (string.IsNullOrEmpty(prefab) || prefab.IndexOfAny(new[] { '|', '\n', '\r' }) >= 0)
            {
                throw new ArgumentException("Invalid ammo prefab", nameof(prefab));
            }
            Prefab = prefab;
            // Out-of-range values are clamped rather than rejected, so quality 0 becomes 1 and
            // variant -3 becomes 0.
            Quality = Math.Max(1, quality);
            Variant = Math.Max(0, variant);
            WorldLevel = Math.Max(0, worldLevel);
        }

        public string Prefab { get; }
        public int Quality { get; }
        public int Variant { get; }
        public int WorldLevel { get; }

        /// <summary>
        /// For example, prefab BombOoze with quality 2, variant 0 and world level 1 encodes as
        /// BombOoze|2|0|1. The invariant culture keeps the digits the same in every locale.
        /// </summary>
        public string Encode()
        {
            return string.Join("|", new[] {
                Prefab,
                Quality.ToString(CultureInfo.InvariantCulture),
                Variant.ToString(CultureInfo.InvariantCulture),
                WorldLevel.ToString(CultureInfo.InvariantCulture) });
        }
    }

    public sealed class AmmoQueue
    {
        /// <summary>
        /// Capacity is the default limit and MaxCapacity is the hard ceiling. Enqueue(r) stops at 5
        /// rounds, while Enqueue(r, 20) is cut down to 8.
        /// </summary>
        public const int Capacity = 5;
        public const int MaxCapacity = 8;
        private readonly List<AmmoRound> _rounds = new List<AmmoRound>();

        public int Count => _rounds.Count;
        public AmmoRound this[int index] => _rounds[index];

        /// <summary>
        /// Returns false instead of throwing when the round is null or the limit is reached, and
        /// leaves the queue unchanged.
        /// </summary>
        public bool Enqueue(AmmoRound round, int capacity = Capacity)
        {
            if (round == null || Count >= Math.Min(MaxCapacity, capacity))
            {
                return false;
            }

            _rounds.Add(round);
            return true;
        }

        /// <summary>
        /// Removes the oldest round; on an empty queue it does nothing.
        /// </summary>
        public void Dequeue()
        {
            if (Count > 0)
            {
                _rounds.RemoveAt(0);
            }
        }

        public string Encode()
        {
            // An empty queue encodes to an empty string, which Decode turns back into an empty
            // queue.
            return string.Join("\n", _rounds.ConvertAll(round => round.Encode()));
        }

        public static AmmoQueue Decode(string value)
        {
            AmmoQueue queue = new AmmoQueue();
            if (string.IsNullOrEmpty(value))
            {
                return queue;
            }
            // Empty segments are not skipped: a trailing newline produces a one-field segment, and
            // Decode throws FormatException.
            foreach (string encoded in value.Split('\n'))
            {
                string[] parts = encoded.Split('|');
                if (parts.Length != 4 ||
                    !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality) ||
                    !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int variant) ||
                    !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int worldLevel))
                {
                    throw new FormatException("Invalid mortar ammo queue");
                }
                // Decoding allows up to 8 rounds, so stored queues above the default 5 still load,
                // while a ninth line throws. An empty prefab field such as |1|0|0 throws
                // ArgumentException from AmmoRound, not FormatException.
                if (!queue.Enqueue(new AmmoRound(parts[0], quality, variant, worldLevel), MaxCapacity))
                {
                    throw new FormatException("Mortar ammo queue exceeds capacity");
                }
            }
            return queue;
        }
    }

    internal static class AmmoCatalog
    {
        /// <summary>
        /// Бомбы, у которых снаряд не задан в атаке, и имена их префабов снарядов.
        /// </summary>
        internal static readonly Dictionary<string, string> Legacy = new Dictionary<string, string>
        {
            { "BombOoze", "oozebomb_projectile" },
            { "BombSmoke", "smokebomb_projectile" },
            { "BombBlob_Poison", "blob_projectile_aoe" },
            { "BombBlob_PoisonElite", "BombBlob_PoisonElite_projectile" },
            { "BombBlob_Frost", "BombBlob_Frost_projectile" },
            { "BombBlob_Tar", "BombBlob_Tar_projectile" },
            { "BombBlob_Lava", "BombBlob_Lava_projectile" },
            { "BombBile", "siegebomb_projectile" },
            { "BombLava", "lavabomb_projectile" }
        };

        internal static ItemDrop.ItemData GetItem(AmmoRound round)
        {
            // Returns null when ObjectDB is not ready or the name is not an item prefab.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(round.Prefab) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                return null;
            }
            // Cloning keeps the prefab's shared item data unchanged, and the stack is forced to 1
            // because each round stands for one item.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = round.Quality;
            item.m_variant = round.Variant;
            item.m_worldLevel = round.WorldLevel;
            return item;
        }

        /// <summary>
        /// Снаряд основной или вторичной атаки предмета, иначе снаряд из таблицы Legacy;
        /// годится только префаб с компонентом Projectile.
        /// </summary>
        internal static GameObject GetProjectile(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return null;
            }
            // Candidates are tried in order: primary attack, then secondary attack, then the
            // Legacy table, which is consulted only when ZNetScene exists.
            GameObject projectile = item.m_shared.m_attack?.m_attackProjectile;
            if (!projectile)
            {
                projectile = item.m_shared.m_secondaryAttack?.m_attackProjectile;
            }
            if (!projectile && item.m_dropPrefab && ZNetScene.instance &&
                Legacy.TryGetValue(item.m_dropPrefab.name, out string legacyProjectile))
            {
                projectile = ZNetScene.instance.GetPrefab(legacyProjectile);
            }
            // Only the chosen candidate is checked. A primary-attack prefab without Projectile
            // gives null without trying the secondary attack or the table.
            if (!projectile || !projectile.GetComponent<Projectile>())
            {
                return null;
            }
            return projectile;
        }

        /// <summary>
        /// Бомба — предмет, чьё имя начинается с "Bomb" или есть в таблице Legacy,
        /// и у которого найден снаряд.
        /// </summary>
        internal static bool IsBomb(ItemDrop.ItemData item)
        {
            // The "Bomb" prefix test ignores case (for example, bombfoo passes), while the Legacy
            // lookup is exact; both paths also need a projectile.
            return item != null && item.m_dropPrefab && (item.m_dropPrefab.name.StartsWith("Bomb", StringComparison.OrdinalIgnoreCase) ||
                Legacy.ContainsKey(item.m_dropPrefab.name)) && GetProjectile(item);
        }

        /// <summary>
        /// Пишет в лог все бомбы из ObjectDB, пригодные для миномёта.
        /// </summary>
        internal static void LogAvailable()
        {
            if (!ObjectDB.instance)
            {
                return;
            }

            List<string> names = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop && IsBomb(drop.m_itemData))
                {
                    names.Add(prefab.name);
                }
            }
            // An ordinal sort gives the same log order on every machine.
            names.Sort(StringComparer.Ordinal);
            Jotunn.Logger.LogInfo("[Mortar] Доступные бомбы: " + string.Join(", ", names));
        }
    }
}
