// The start: does BepInEx's part (creates the plug-in in the stand-in game) and lets a player drive the game with
// typed commands, one a line on standard input (see the README).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    const float Frame = 0.02f;
    static Player s_player;
    static GameObject s_lastBuilt;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main()
    {
        MessageHud.Message += (type, text) => Say($"message ({type}): {text}");
        Projectile.Launched += (p, from, v) => Say($"launched {p.name} from {V(from)} velocity {V(v)} ({v.magnitude:0.0} m/s)");
        Projectile.Hit += (p, point, water, spawned) => Say($"hit {p.name} at {V(point)} on {(water ? "water" : "ground")}{(spawned ? ", spawned " + spawned.name : "")}");
        ItemDrop.Dropped += d => Say($"dropped {d.m_itemData.m_dropPrefab?.name} x{d.m_itemData.m_stack} at {V(d.transform.position)}");
        AudioSource.Played += (source, clip) => { if (!source.mute) Say($"sound {clip.name} at {V(source.transform.position)}"); };
        ZNetView.RpcSent += Say;

        new GameObject("_NetSceneRoot", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem));
        GameContent.Create();
        new GameObject("BepInEx_Manager").AddComponent<MortarMod.MortarPlugin>();
        s_player = GameContent.Start(Vector3.zero);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Run(0.1f);
        Say("ready: type commands (see the README), quit to leave");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            if (a[0] == "quit") break;
            try { Command(a); }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { Say("usage error: " + line); }
        }
    }

    static void Command(string[] a)
    {
        var inventory = s_player.GetInventory();
        switch (a[0])
        {
            case "wait": Run(F(a[1])); break;
            case "give": inventory.AddItem(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); Say($"{a[1]}: {Count(a[1])}"); break;
            case "equip": if (Item(a[1]) is { } item) s_player.EquipItem(item); else Say("no " + a[1]); break;
            case "build":
                var built = s_player.PlacePiece(a[1], new Vector3(F(a[2]), 0f, F(a[3])), Quaternion.identity);
                if (built) { s_lastBuilt = built; Say($"built {a[1]} at {V(built.transform.position)}"); }
                Run(Frame);
                break;
            case "store":
                var container = s_lastBuilt ? s_lastBuilt.GetComponent<Container>() : null;
                if (container) { container.GetInventory().AddItem(a[1], int.Parse(a[2])); Say($"stored {a[2]} {a[1]}"); } else Say("the last piece built is no container");
                break;
            case "goto":
                var to = new Vector3(F(a[1]), 0f, F(a[2]));
                to.y = ZoneSystem.instance.GetGroundHeight(to);
                s_player.transform.position = to;
                Run(Frame);
                break;
            case "hover":
                var hovered = s_player.HoverNearest();
                Run(Frame);
                Say(hovered ? $"hover {hovered.GetComponent<Hoverable>()?.GetHoverName()}: {Hud.instance.m_hoverName.text}" : "nothing to hover");
                break;
            case "down": Input.SetKey(Key(a[1]), true); Run(Frame); break;
            case "up": Input.SetKey(Key(a[1]), false); Run(Frame); break;
            case "press": Input.SetKey(Key(a[1]), true); Run(Frame); Input.SetKey(Key(a[1]), false); Run(Frame); break;
            case "use": if (Item(a[1]) is { } use) s_player.UseItem(inventory, use, false); else Say("no " + a[1]); Run(Frame); break;
            case "look": s_player.SetLookDir(Quaternion.Euler(F(a[2]), F(a[1]), 0f) * Vector3.forward); Run(Frame); break;
            case "move": EventSystem.Pointer(P(a)); Run(Frame); break;
            case "click": Pointer(a, 3, b => EventSystem.Click(P(a), b)); break;
            case "scroll": EventSystem.Scroll(P(a), F(a[3])); Run(Frame); break;
            case "drag": Pointer(a, 5, b => EventSystem.Drag(P(a), new Vector2(F(a[3]), F(a[4])), b)); break;
            case "screen": Screen(); break;
            case "zones":
                foreach (var zone in ZoneSystem.instance.m_zones.OrderBy(z => z.Key.x).ThenBy(z => z.Key.y))
                    Say($"zone {zone.Key} {zone.Value.m_mode}");
                break;
            case "destroy": Hovered<WearNTear>()?.Destroy(); Run(Frame); break;
            case "remove": if (Hovered<Piece>() is { } piece) Say(s_player.RemovePiece(piece) ? "removed" : "cannot remove"); Run(Frame); break;
            case "lang": Localization.instance.SetLanguage(a[1]); Say("language " + Localization.instance.GetSelectedLanguage()); break;
            case "inventory": foreach (var i in inventory.GetAllItems()) Say($"{i.m_dropPrefab.name} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"); break;
            default: Say("unknown command: " + a[0]); break;
        }
    }

    static void Screen()
    {
        var camera = Camera.main.transform;
        Say($"camera at {V(camera.position)} looking {V(camera.forward)}");
        foreach (var line in UIDump.Describe()) Say("ui " + line);
        foreach (var lines in Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled && l.positionCount > 0))
            Say($"drawn {lines.name}: {lines.positionCount} points around {V(Enumerable.Range(0, lines.positionCount).Aggregate(Vector3.zero, (s, i) => s + lines.GetPosition(i)) / lines.positionCount)}");
    }

    static void Pointer(string[] a, int buttonAt, Func<PointerEventData.InputButton, GameObject> send)
    {
        send(a.Length > buttonAt && a[buttonAt] == "middle" ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left);
        Run(Frame);
    }

    static T Hovered<T>() where T : Component
    {
        var hovered = s_player.GetHoverObject();
        var found = hovered ? hovered.GetComponentInParent<T>() : null;
        if (!found) Say("nothing hovered: use hover first");
        return found;
    }

    static ItemDrop.ItemData Item(string name) => s_player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == name);
    static int Count(string name) => s_player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    static Vector2 P(string[] a) => new(F(a[1]), F(a[2]));
    static float F(string s) => float.Parse(s, Inv);
    static string V(Vector3 v) => string.Format(Inv, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    static void Say(string text) => System.Console.WriteLine(text);

    static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += Frame) StubEngine.Step(Frame);
    }
}
