// The start: does BepInEx's part (creates the plug-in in the stand-in game) and lets a player drive the game with
// typed commands, one a line on standard input (see the README).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Prints the host-facing static events to the console from the start, builds the network root, the
/// game content and the mod's plug-in, spawns the local player and calls Jotunn's PrefabManager
/// before the first frames run. Each later input line goes through Command, which acts through the
/// player, ZNet, Input or the event system and then usually advances the world with Run in fixed
/// 0.02 s frames. Commands share three pieces of state: the local player, the peer player that
/// operator creates once and moves afterwards, and the last piece built, which store fills. A bad
/// argument only prints a usage error, and reading goes on.
/// </summary>
static class Program
{
    /// <summary>
    /// This is the fixed step passed to StubEngine.Step for every simulated frame, and also the
    /// time that single-frame commands run.
    /// </summary>
    const float Frame = 0.02f;
    static Player s_player, s_peer;
    static GameObject s_lastBuilt;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main()
    {
        // The handlers are attached before any object exists, so messages, launches and sounds
        // raised during setup are printed too.
        MessageHud.Message += (type, text) => Say($"message ({type}): {text}");
        Projectile.Launched += (p, from, v) => Say($"launched {p.name} from {V(from)} velocity {V(v)} ({v.magnitude:0.0} m/s)");
        Projectile.Hit += (p, point, water, spawned) => Say($"hit {p.name} at {V(point)} on {(water ? "water" : "ground")}{(spawned ? ", spawned " + spawned.name : "")}");
        ItemDrop.Dropped += d => Say($"dropped {d.m_itemData.m_dropPrefab?.name} x{d.m_itemData.m_stack} at {V(d.transform.position)}");
        // Muted sources are not reported.
        AudioSource.Played += (source, clip) => { if (!source.mute) Say($"sound {clip.name} ({source.name}) at {V(source.transform.position)}"); };
        ZNetView.RpcSent += Say;

        new GameObject("_NetSceneRoot", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem));
        GameContent.Create();
        new GameObject("BepInEx_Manager").AddComponent<MortarMod.MortarPlugin>();
        s_player = GameContent.Start(Vector3.zero);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        // The loop in Run gives five frames here: t takes the values 0, 0.02, 0.04, 0.06 and 0.08,
        // all below 0.0999.
        Run(0.1f);
        Say("ready: type commands (see the README), quit to leave");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // empty words left by repeated spaces.
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            if (a[0] == "quit") break;
            // Only these three exceptions are caught. A missing argument raises
            // IndexOutOfRangeException, a bad number raises FormatException and an unknown key
            // name raises ArgumentException from Enum.Parse. Any other exception ends the program.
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
            // The count printed is the total of all stacks with that prefab name, not only the
            // stack just added.
            case "give": inventory.AddItem(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); Say($"{a[1]}: {Count(a[1])}"); break;
            case "equip": if (Item(a[1]) is { } item) s_player.EquipItem(item); else Say("no " + a[1]); break;
            case "build":
                // The y given is 0 because PlacePiece puts the piece on the ground. s_lastBuilt
                // changes only when placing succeeds, so store keeps its earlier target after a
                // failed build.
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
                // One frame runs before the label is read, so that Hud.Update has written the new
                // hover text into m_hoverName.
                var hovered = s_player.HoverNearest();
                Run(Frame);
                Say(hovered ? $"hover {Localization.instance.Localize(hovered.GetComponent<Hoverable>()?.GetHoverName())}: {Hud.instance.m_hoverName.text}" : "nothing to hover");
                break;
            case "down": Input.SetKey(Key(a[1]), true); Run(Frame); break;
            case "up": Input.SetKey(Key(a[1]), false); Run(Frame); break;
            // The key is held for one frame and released in the next, so the press and the release
            // each fall in a separate frame.
            case "press": Input.SetKey(Key(a[1]), true); Run(Frame); Input.SetKey(Key(a[1]), false); Run(Frame); break;
            case "use": if (Item(a[1]) is { } use) s_player.UseItem(inventory, use, false); else Say("no " + a[1]); Run(Frame); break;
            // The first argument is yaw and the second is pitch, with positive pitch looking down.
            // For example, look 90 0 turns Vector3.forward into (1, 0, 0).
            case "look": s_player.SetLookDir(Quaternion.Euler(F(a[2]), F(a[1]), 0f) * Vector3.forward); Run(Frame); break;
            case "move": EventSystem.Pointer(P(a)); Run(Frame); break;
            case "click": Pointer(a, 3, b => EventSystem.Click(P(a), b)); break;
            case "scroll": EventSystem.Scroll(P(a), F(a[3])); Run(Frame); break;
            case "drag": Pointer(a, 5, b => EventSystem.Drag(P(a), new Vector2(F(a[3]), F(a[4])), b)); break;
            case "screen": Screen(); break;
            case "zones":
                foreach (var zone in ZoneSystem.instance.m_zones.OrderBy(z => z.Key.x).ThenBy(z => z.Key.y))
                    Say($"zone {zone.Key} {zone.Value.m_mode}");
                // The synced player data is a private field, so it is read through reflection. The
                // key shows the focus that the local game has published for the mod.
                var synced = (System.Collections.Generic.Dictionary<string, string>)typeof(ZNet).GetField("m_serverSyncedPlayerData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZNet.instance);
                var zdo = s_player.GetComponent<ZNetView>().GetZDO();
                Say($"published focus: {(synced.TryGetValue("MortarMod.Focus", out var focus) ? focus : "none")}; player ZDO focus {V(zdo.GetVec3("mortar_focus_position", Vector3.zero))} until {zdo.GetFloat("mortar_focus_expiry"):0.00} (network time {ZNet.instance.GetTimeSeconds():0.00})");
                break;
            case "peer": // connects (or moves) peer UID at x, z with the "MortarMod.Focus" its game published; runs one frame
                // An existing peer with this UID is reused, so repeating the command only moves
                // it.
                var peer = ZNet.instance.GetPeer(long.Parse(a[1])) ?? ZNet.instance.AddPeer(long.Parse(a[1]), Vector3.zero);
                peer.m_refPos = new Vector3(F(a[2]), 32f, F(a[3]));
                // With a fifth word, that word becomes the peer's published focus. Without one,
                // any earlier focus is removed.
                if (a.Length > 4) peer.m_serverSyncedPlayerData["MortarMod.Focus"] = a[4]; else peer.m_serverSyncedPlayerData.Remove("MortarMod.Focus");
                // The count is taken before the frame, and Skip(ghosts) then lists only the
                // entries past that count.
                int ghosts = ZoneSystem.instance.m_ghostZones.Count;
                Run(Frame);
                Say($"network time {ZNet.instance.GetTimeSeconds():0.00}, new ghost zones: {string.Join(" ", ZoneSystem.instance.m_ghostZones.Skip(ghosts))}, peer {a[1]} syncs {ZDOMan.instance.GetSyncList(peer.m_uid).Count} objects");
                break;
            case "destroy": Hovered<WearNTear>()?.Destroy(); Run(Frame); break;
            case "remove": if (Hovered<Piece>() is { } piece) Say(s_player.RemovePiece(piece) ? "removed" : "cannot remove"); Run(Frame); break;
            case "lang": Localization.instance.SetLanguage(a[1]); Say("language " + Localization.instance.GetSelectedLanguage()); break;
            case "open": if (Hovered<Container>() is { } box) foreach (var i in box.GetInventory().GetAllItems()) Say($"{i.m_dropPrefab.name} x{i.m_stack}"); break;
            // When no third number is given, the operator lasts 600 seconds.
            case "operator": Operator(new Vector3(F(a[1]), 0f, F(a[2])), a.Length > 3 ? F(a[3]) : 600f); break;
            case "owner": // hands the hovered piece's ZDO to another peer (connected at the piece, so it keeps it)
                if (Hovered<ZNetView>() is { } owned)
                {
                    long uid = long.Parse(a[1]);
                    // A missing peer is connected at the piece's own position.
                    if (ZNet.instance.GetPeer(uid) == null) ZNet.instance.AddPeer(uid, owned.transform.position);
                    owned.GetZDO().SetOwner(uid);
                    Say($"{owned.name} owned by peer {uid}");
                }
                break;
            case "inventory": foreach (var i in inventory.GetAllItems()) Say($"{i.m_dropPrefab.name} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"); break;
            default: Say("unknown command: " + a[0]); break;
        }
    }

    static void Screen()
    {
        var camera = Camera.main.transform;
        Say($"camera at {V(camera.position)} looking {V(camera.forward)}, {Vector3.Distance(camera.position, s_player.GetEyePoint()):0.00} m from the player's eye");
        Say($"player at {V(s_player.transform.position)}{(s_player.IsAttached() ? ", attached" : "")}");
        if (MortarMod.MortarLogic.ActiveMortar is { } active) Say($"mortar {(active.FirstPerson ? "first-person" : "scope")} target {V(active.GetTargetPosition())}");
        foreach (var line in UIDump.Describe()) Say("ui " + line);
        // Enabled line renderers with points are grouped by the name of their root object, and
        // each group's centre is the plain mean of all its points. For example, points (0,0,0) and
        // (2,0,4) give (1,0,2).
        foreach (var group in Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled && l.positionCount > 0).GroupBy(l => l.transform.root.name))
        {
            var points = group.SelectMany(l => Enumerable.Range(0, l.positionCount).Select(l.GetPosition)).ToList();
            Say($"drawn {group.Key}: {group.Count()} lines around {V(points.Aggregate(Vector3.zero, (s, p) => s + p) / points.Count)}");
        }
        foreach (var fx in Object.FindObjectsOfType<ParticleSystem>()) Say($"effect {fx.name} at {V(fx.transform.position)}{(fx.transform.parent ? " on " + fx.transform.parent.name : "")}");
        // Only sources that are playing and not muted are listed.
        foreach (var sound in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && !s.mute)) Say($"playing {sound.clip.name} ({sound.name}) volume {sound.volume:0.00}");
    }

    // Another peer's player (session 2) at x, z, their ZDO marking them as a mortar operator for the given seconds.
    static void Operator(Vector3 at, float seconds)
    {
        // The player is placed on the ground at x, z, and the peer's reference position uses the
        // same point.
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        (ZNet.instance.GetPeer(2) ?? ZNet.instance.AddPeer(2, at)).m_refPos = at;
        // The peer's player is created only once, and later calls move that same object.
        if (!s_peer) s_peer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        s_peer.transform.position = at;
        var zdo = s_peer.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(2);
        // Both terms are cut to whole seconds before they are added. For example, network time
        // 12.7 and 600 seconds store 612.
        zdo.Set("mortar_operator_until_v1", (long)ZNet.instance.GetTimeSeconds() + (long)seconds);
        Run(Frame);
        Say($"peer 2's player at {V(at)}, operating a mortar for {seconds:0} s");
    }

    static void Pointer(string[] a, int buttonAt, Func<PointerEventData.InputButton, GameObject> send)
    {
        // A missing button word, or any word other than "middle", means the left button.
        send(a.Length > buttonAt && a[buttonAt] == "middle" ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left);
        Run(Frame);
    }

    static T Hovered<T>() where T : Component
    {
        var hovered = s_player.GetHoverObject();
        var found = hovered ? hovered.GetComponentInParent<T>() : null;
        // When nothing is hovered, the message is printed and null is returned, so callers using
        // ?. or an is-pattern do nothing.
        if (!found) Say("nothing hovered: use hover first");
        return found;
    }

    /// <summary>
    /// Find gives the first stack with that prefab name, or null when there is none.
    /// </summary>
    static ItemDrop.ItemData Item(string name) => s_player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == name);
    static int Count(string name) => s_player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    static Vector2 P(string[] a) => new(F(a[1]), F(a[2]));
    /// <summary>
    /// The invariant culture makes "1.5" parse the same way under any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, Inv);
    static string V(Vector3 v) => string.Format(Inv, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    static void Say(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// Run steps while t is below the requested time minus 1e-4, so float drift adds no extra
    /// frame. For example, 0.02 gives one step and 0.05 gives three (t = 0, 0.02, 0.04). Zero or a
    /// negative time gives none.
    /// </summary>
    static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += Frame) StubEngine.Step(Frame);
    }
}
