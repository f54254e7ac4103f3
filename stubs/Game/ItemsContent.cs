// Stand-in for the game's content: its prefabs (items, pieces, projectiles, effects, sounds, the player, a creature)
// as plain placeholders with the components and fields the mod reads, and the start of a session (HUD, map, cameras,
// the local player, creatures near the spawn). Written from the mod's lookups by name.
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;
using Type = ItemDrop.ItemData.ItemType;

public static class GameContent
{
    static Transform s_root;
    static PieceTable s_hammer;

    // Builds the prefabs into ZNetScene and ObjectDB (made here if missing); ZNetScene must exist.
    public static void Create()
    {
        if (s_root) return;
        var root = new GameObject("_GamePrefabs");
        StubEngine.MakeAsset(root);
        root.SetActive(false);
        s_root = root.transform;
        if (!ObjectDB.instance) new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        foreach (var (key, text) in new[] { ("msg_missingrequirement", "Missing requirement"),
            ("msg_cantremovenow", "Can't remove now"), ("msg_cantuseon", "Can't use"), ("msg_outof", "Out of"),
            ("ammo_arrows", "arrows") })
            Localization.AddGameWord(key, text);

        var mixer = new AudioMixerGroup { name = "SFX" };
        GameObject Sound(string name, Transform parent = null, int clips = 1)
        {
            var go = Make(name, false, parent);
            go.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
            var clipList = new AudioClip[clips];
            // The clips are empty, named placeholders with a fixed length of 1.5 seconds, so
            // nothing audible plays, unlike the game's sound prefabs.
            for (int i = 0; i < clips; i++) clipList[i] = new AudioClip { name = name + (i > 0 ? "_" + i : ""), length = 1.5f };
            go.AddComponent<ZSFX>().m_audioClips = clipList;
            return go;
        }
        foreach (var name in new[] { "sfx_build_hammer_wood", "sfx_build_hammer_metal", "sfx_sledge_iron_hit" }) Sound(name);
        Sound("sfx_wood_destroyed").AddComponent<CamShaker>();
        Sound("sfx_catapult_charge", null, 2);
        Make("vfx_FireAddFuel", false).AddComponent<ParticleSystem>();

        GameObject Explosion(string name, float delay, float ttl)
        {
            var aoe = Make(name, true, null, false).AddComponent<Aoe>();
            aoe.m_activationDelay = delay;
            aoe.m_ttl = ttl;
            return aoe.gameObject;
        }
        GameObject Shot(string name, float gravity, GameObject spawn)
        {
            var p = Make(name, true, null, false).AddComponent<Projectile>();
            p.m_gravity = gravity;
            p.m_spawnOnHit = spawn;
            p.m_ttl = 10f;
            return p.gameObject;
        }
        Shot("oozebomb_projectile", 10f, Explosion("oozebomb_explosion", 0f, 4f));
        Shot("lavabomb_projectile", 10f, Explosion("lavabomb_explosion", 0f, 1f));
        var dynamite = Shot("bombdynamite_projectile", 10f, Explosion("bombdynamite_explosion", 3f, 4f));
        Sound("sfx_bombdynamite_fuse", dynamite.transform);
        var arrow = Shot("bow_projectile", 5f, null);

        var table = Make("_HammerPieceTable", false);
        s_hammer = table.AddComponent<PieceTable>();
        Item("Wood", "item_wood", "Wood", Type.Material, 50, null);
        // This hammer's table only ever gets the two pieces that the Build calls below add, the
        // barrel and the cartography table, far fewer than the game's hammer offers.
        Item("Hammer", "item_hammer", "Hammer", Type.Tool, 1, null).m_buildPieces = s_hammer;
        Item("BombOoze", "item_bombooze", "Ooze bomb", Type.OneHandedWeapon, 50, Throw(null, 20f));
        Item("BombLava", "item_bomblava", "Lava bomb", Type.OneHandedWeapon, 50, Throw(null, 20f));
        Item("BombDynamite", "item_bombdynamite", "Dynamite", Type.OneHandedWeapon, 50, Throw(dynamite, 20f));
        var bow = Item("Bow", "item_bow", "Crude bow", Type.Bow, 1, Throw(arrow, 50f));
        bow.m_ammoType = "$ammo_arrows";
        bow.m_skillType = Skills.SkillType.Bows;
        Item("ArrowWood", "item_arrowwooden", "Wood arrow", Type.Ammo, 100, Throw(arrow, 50f)).m_ammoType = "$ammo_arrows";

        Build("piece_chest_barrel", "Barrel", 10).gameObject.AddComponent<Container>().m_name = "$piece_chest_barrel";
        Build("piece_cartographytable", "Cartography table", 10);

        var player = Make("Player", true, null, false);
        player.AddComponent<Player>().m_eye = Make("EyePos", false, player.transform).transform;
        player.GetComponent<Player>().m_eye.localPosition = Vector3.up * 1.6f;
        Make("Hips", false, player.transform).transform.localPosition = Vector3.up;
        var boar = Make("Boar", true);
        boar.AddComponent<Character>();
        boar.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[0]), new LOD(0.05f, new Renderer[0]) });
    }

    // A placeholder prefab under the inactive root; networked ones get their ZNetView first, as ZDOs are made on it.
    static GameObject Make(string name, bool net, Transform parent = null, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ? parent : s_root, false);
        if (net) go.AddComponent<ZNetView>().m_persistent = persistent;
        if (!parent)
        {
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        }
        return go;
    }

    static Attack Throw(GameObject projectile, float speed) =>
        new() { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile, m_projectileVel = speed };

    static ItemDrop.ItemData.SharedData Item(string name, string token, string text, Type type, int stack, Attack attack)
    {
        var go = Make(name, true);
        var data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        var s = data.m_shared;
        s.m_name = "$" + token;
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        // Each icon is a blank 64 by 64 texture named after the item, rather than the game's item
        // art.
        s.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        if (attack != null) s.m_attack = attack;
        ObjectDB.instance.m_items.Add(go);
        Localization.AddGameWord(token, text);
        return s;
    }

    static Piece Build(string name, string text, int wood)
    {
        var go = Make(name, true);
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = wood } };
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab("sfx_build_hammer_wood") } };
        go.AddComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab("sfx_wood_destroyed") } };
        s_hammer.m_pieces.Add(go);
        Localization.AddGameWord(name, text);
        return piece;
    }

    // Starts a session at the spawn: HUD canvas (hover label, stealth bar, messages, small map with a pin at the spawn),
    // InventoryGui, Chat, the main camera with GameCamera, the depth camera, the local player (with a Hammer) and
    // three boars near the spawn. Returns the local player.
    public static Player Start(Vector3 spawn)
    {
        Create();
        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var hud = gui.AddComponent<Hud>();
        hud.m_hoverName = Text(gui.transform, "HoverName", new Vector2(0f, -60f));
        hud.m_stealthBar = Ui(gui.transform, "StealthBar", new Vector2(0f, -120f), new Vector2(100f, 8f)).gameObject.AddComponent<GuiBar>();
        hud.m_stealthBar.m_bar = Ui(hud.m_stealthBar.transform, "bar", Vector2.zero, new Vector2(100f, 8f)).gameObject.AddComponent<Image>().rectTransform;
        gui.AddComponent<MessageHud>().m_messageText = Text(gui.transform, "Message", new Vector2(0f, 200f));
        var map = gui.AddComponent<Minimap>();
        map.m_mapImageSmall = Ui(gui.transform, "small map", new Vector2(840f, 420f), new Vector2(200f, 200f)).gameObject.AddComponent<RawImage>();
        var texture = new Texture2D(map.m_textureSize, map.m_textureSize) { name = "minimap" };
        map.m_mapImageSmall.material = new Material(Shader.Find("Custom/Minimap")) { name = "minimap_small" };
        map.m_mapImageSmall.material.SetTexture("_MainTex", texture);
        map.m_mapImageSmall.texture = texture;
        map.AddPin(spawn, Minimap.PinType.Icon3, "Spawn", false, false);
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Chat>();

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        var depth = new GameObject("DepthCamera");
        depth.AddComponent<Camera>().enabled = false;
        depth.AddComponent<DepthCamera>();

        spawn.y = ZoneSystem.instance.GetGroundHeight(spawn);
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.GetInventory().AddItem("Hammer", 1);
        for (int i = 0; i < 3; i++)
        {
            var at = spawn + Quaternion.Euler(0f, 120f * i + 30f, 0f) * Vector3.forward * 25f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity);
        }
        return player;
    }

    static RectTransform Ui(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    static TMP_Text Text(Transform parent, string name, Vector2 position)
    {
        var text = Ui(parent, name, position, new Vector2(600f, 120f)).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
        text.fontSize = 18f;
        return text;
    }
}
