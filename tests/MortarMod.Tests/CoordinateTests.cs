/*
 * Drives the coordinate-fire map through simulated pointer and key events, then checks the map
 * legend, the messages, the barrel's turn, the launches and where the shells land. Every test
 * shares TestGame's global Launches, Hits and Messages lists, so it notes their counts before
 * acting and reads only the entries added after. Salvo runs the whole order: it loads rounds,
 * opens the map with Y, can tick the option boxes, hovers and then clicks one cell, waits out the
 * turn and the delay, and returns the hit offsets. Each test destroys what it built, so the next
 * one starts with no leftover mortar or pieces.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static MortarMod.Tests.TestGame;

namespace MortarMod.Tests;

// Coordinate salvos through the map's pointer events, with mortars at 400 <= z < 600 and targets north-east of them.
public class CoordinateTests
{
    /// <summary>
    /// Looked up again on every access, so Pan, Zoom and Cells are always read from the map that is
    /// open now.
    /// </summary>
    static MortarCoordinateMap Map => MortarCoordinateMode.Instance.GetComponent<MortarCoordinateMap>();

    // The screen pixel of a point east/north of the mortar on the open map (the map's centre is the mortar).
    static Vector2 At(float east, float north)
    {
        // The grid graphic's rect on screen; its centre stands for the mortar's position once Pan
        // has been taken away.
        var r = UIDump.ScreenRect(Object.FindObjectOfType<MortarCoordinateGridGraphic>().rectTransform);
        // Pan is in metres, so it is subtracted before scaling. The scale is the rect's pixels per
        // metre: the grid spans Cells * 10 metres at Zoom 1. For example, with 150 cells, Zoom 1
        // and a grid 750 pixels wide, one metre is 0.5 pixels, so (40, 20) lies 20 pixels right of
        // the centre and 10 above it.
        return r.center + (new Vector2(east, north) - Map.Pan) * (r.width * Map.Zoom / (Map.Cells * 10f));
    }

    /// <summary>
    /// The extra frame lets the click's effects (map closing, messages) settle before the caller
    /// asserts.
    /// </summary>
    static void Click(Vector2 at) { EventSystem.Click(at); Run(Frame); }
    /// <summary>
    /// Finds the toggle by its GameObject name and clicks the centre of its rect; First throws if
    /// no toggle has that name.
    /// </summary>
    static void Tick(string box) => Click(UIDump.ScreenRect((RectTransform)Object.FindObjectsOfType<Toggle>().First(t => t.name == box).transform).center);
    static string Legend => Object.FindObjectsOfType<TMPro.TMP_Text>().First(t => t.name == "Legend").text;
    /// <summary>
    /// The x component of the aim-angle vector stored in the mortar's coordinate data, taken as
    /// yaw; it reads zero when nothing is stored.
    /// </summary>
    static float Yaw(MortarLogic m) => m.CoordinateData.GetVec3("mortar_aim_angles_v2", Vector3.zero).x;
    /// <summary>
    /// Each whole GameObject is destroyed and one frame is run, so later lookups no longer find it.
    /// </summary>
    static void Remove(params Component[] pieces) { foreach (var p in pieces) Object.Destroy(p.gameObject); Run(Frame); }

    // Loads 5 rounds, orders a salvo at cell BE42 (65 m east, 85 m north of the mortar) through the map and returns
    // the hits' offsets from the cell's centre.
    static Vector3[] Salvo(MortarLogic mortar, bool precise, bool deferred)
    {
        // Snapshot of the shared counts; the launch, message and hit checks below compare against
        // these.
        int launches = Launches.Count, hits = Hits.Count;
        Load(mortar, "BombOoze", 5);
        Press(KeyCode.Y);
        if (precise) Tick("HighPrecision");
        if (deferred) Tick("DeferredFire");
        // Hovering first makes the legend name the cell under the pointer before the click.
        EventSystem.Pointer(At(65f, 85f));
        Run(Frame);
        Assert.StartsWith(MortarText.Get("map_legend", "BE42", 1000, ""), Legend);
        Click(At(65f, 85f));
        Assert.False(MortarCoordinateMode.MapOpen);
        // A deferred order reports that it is waiting; otherwise the message carries the firing
        // delay, 20 s with high precision and 10 s without.
        Assert.Equal(deferred ? MortarText.Get("aim_delayed", "BE42") : MortarText.Get("aim_auto", "BE42", precise ? 20 : 10), Messages.Last());
        Assert.Equal(MortarText.Get("busy"), mortar.GetHoverText());
        // While the order runs, the mortar reports busy and cannot be removed.
        Assert.False(mortar.GetComponent<Piece>().CanBeRemoved());
        // The barrel turns at 12 degrees a second (the published angle lags by up to 0.1 s).
        Run(1f);
        // After 1 s at 12 degrees a second the yaw should be near 12; the 10.5 to 13.5 window
        // absorbs the lag of up to 0.1 s.
        Assert.InRange(Mathf.Abs(Yaw(mortar)), 10.5f, 13.5f);
        // Counting the first second, the wait is 19.4 s or 9.4 s, just under the delay, so nothing
        // has launched yet; one more second passes the delay.
        Run(precise ? 18.4f : 8.4f);
        Assert.Equal(launches, Launches.Count);
        Run(1f);
        // A deferred order only reports ready when its delay ends; J then fires it, and the
        // battery message is checked after that.
        if (deferred)
        {
            Assert.Equal(MortarText.Get("ready", "BE42"), Messages.Last());
            Assert.Equal(launches, Launches.Count);
            Press(KeyCode.J);
            Assert.Equal(MortarText.Get("battery", 1, 0), Messages.Last());
        }
        else Assert.Equal(MortarText.Get("fired", "BE42"), Messages.Last());
        Assert.Equal(5, Launches.Count - launches);
        // All five rounds leave from the same point.
        Assert.Single(Launches.Skip(launches).Select(l => l.from).Distinct());
        // Enough time for the shells to land and for the 3 s hold after that.
        Run(5f);
        // After the shells land (and 3 s more) the mortar takes orders again.
        Assert.Equal(MortarText.Get("hover", 0, 5), mortar.GetHoverText());
        Assert.True(mortar.GetComponent<Piece>().CanBeRemoved());
        // The centre of BE42 in world space, so each returned offset is measured from the centre
        // of the cell.
        var centre = mortar.transform.position + new Vector3(65f, 0f, 85f);
        return Hits.Skip(hits).Select(h => h.point - centre).ToArray();
    }

    [Fact]
    public void AClickedCellGetsOneSalvoOfAllLoadedRoundsAroundItsCentre()
    {
        var mortar = BuildMortar(0f, 450f);
        var hits = Salvo(mortar, false, false);
        Assert.Equal(5, hits.Length);
        // Without high precision, every hit stays inside the 20 m cell, within 9.99 m of its
        // centre on both axes.
        Assert.All(hits, h => { Assert.InRange(h.x, -9.99f, 9.99f); Assert.InRange(h.z, -9.99f, 9.99f); });
        // At least one hit lies more than 5 m out, which separates this spread from the
        // high-precision one.
        Assert.Contains(hits, h => Mathf.Abs(h.x) > 5f || Mathf.Abs(h.z) > 5f);
        Remove(mortar);
    }

    [Fact]
    public void AHighPrecisionDeferredOrderWaitsTwentySecondsAndForJ()
    {
        var mortar = BuildMortar(30f, 480f);
        var hits = Salvo(mortar, true, true);
        Assert.Equal(5, hits.Length);
        // High precision halves the bound: every hit lies within 4.99 m of the centre.
        Assert.All(hits, h => { Assert.InRange(h.x, -4.99f, 4.99f); Assert.InRange(h.z, -4.99f, 4.99f); });
        Remove(mortar);
    }

    [Fact]
    public void EmptyOrFarMortarsAreRefusedAndUCancelsUnfiredOrders()
    {
        // The mortar is empty at first, yet Y still opens the map.
        var mortar = BuildMortar(-40f, 420f);
        int launches = Launches.Count;
        Press(KeyCode.Y);
        Assert.True(Minimap.IsOpen()); // the game's own map takes no input meanwhile
        Click(At(65f, 85f));
        // Clicking with no rounds gives two messages in order, and the map stays open.
        Assert.Equal(new[] { MortarText.Get("load_first"), MortarText.Get("begin_failed") }, Messages.Skip(Messages.Count - 2));
        Assert.True(MortarCoordinateMode.MapOpen);
        // Escape closes the coordinate map at once; the game's own map closes a frame later.
        Press(KeyCode.Escape);
        Assert.False(MortarCoordinateMode.MapOpen);
        Run(Frame);
        Assert.False(Minimap.IsOpen());

        Load(mortar, "BombOoze", 2);
        Press(KeyCode.Y);
        Click(At(65f, 85f));
        Assert.True(mortar.CoordinateBusy);
        // U cancels the one pending order and frees the mortar.
        Press(KeyCode.U);
        Assert.Equal(MortarText.Get("orders_canceled", 1), Messages.Last());
        Assert.False(mortar.CoordinateBusy);
        int said = Messages.Count;
        Press(KeyCode.U); // nothing left: U stays silent
        // 12 s is longer than the 10 s delay, so a cancelled order that still fired would show up
        // as a message or a launch.
        Run(12f);
        Assert.Equal(said, Messages.Count);
        Assert.Equal(launches, Launches.Count);

        // The player now stands 20 m from the mortar, and Y gives choose_mortar rather than
        // opening the map.
        Goto(-40f, 400f);
        Press(KeyCode.Y);
        Assert.Equal(MortarText.Get("choose_mortar"), Messages.Last());
        Assert.False(MortarCoordinateMode.MapOpen);
        Remove(mortar);
    }

    [Fact]
    public void ACartographyTableWidensTheGridWhichZoomsPansAndShowsPins()
    {
        var mortar = BuildMortar(-80f, 560f);
        TestGame.Player.GetInventory().AddItem("Wood", 10);
        // A cartography table 4 m east of the mortar makes the grid 150 cells wide, so the
        // legend's figure is 1500 rather than 1000.
        var table = TestGame.Player.PlacePiece("piece_cartographytable", new Vector3(-76f, 0f, 560f), Quaternion.identity);
        // The pin stands 40 m east and 20 m north of the mortar, so its marker must sit within a
        // pixel of At(40, 20).
        var pin = Minimap.instance.AddPin(new Vector3(-40f, 32f, 580f), Minimap.PinType.Icon3, "camp", false, false);
        Goto(-80f, 558f);
        Press(KeyCode.Y);
        Assert.Equal(150, Map.Cells);
        Assert.StartsWith(MortarText.Get("map_legend", MortarText.Get("choose_cell"), 1500, ""), Legend);
        Vector2 Marker() => UIDump.ScreenRect(Object.FindObjectsOfType<Image>().Single(i => i.name == "MapPin" && i.sprite == pin.m_icon).rectTransform).center;
        Assert.True(Vector2.Distance(At(40f, 20f), Marker()) < 1f);

        var centre = At(0f, 0f);
        EventSystem.Drag(centre, new Vector2(100f, 0f), PointerEventData.InputButton.Middle);
        Assert.Equal(Vector2.zero, Map.Pan); // a whole-grid view does not pan
        // Six scroll steps up end at Zoom 8; two steps back leave a zoomed-in view that can be
        // panned.
        for (int i = 0; i < 6; i++) EventSystem.Scroll(centre, 1f);
        Assert.Equal(8f, Map.Zoom);
        EventSystem.Scroll(centre, -1f);
        EventSystem.Scroll(centre, -1f);
        Run(Frame);
        var before = Marker();
        EventSystem.Drag(centre, new Vector2(100f, -50f), PointerEventData.InputButton.Middle);
        EventSystem.Drag(centre, new Vector2(300f, 0f)); // only the middle button pans
        Run(Frame);
        // A middle-button drag moves the marker by exactly the drag, and the left-button drag
        // moves nothing.
        Assert.True(Vector2.Distance(before + new Vector2(100f, -50f), Marker()) < 1f);

        Press(KeyCode.Y);
        Assert.False(MortarCoordinateMode.MapOpen);
        // The pin is flagged for the game's minimap to delete, and the table goes along with the
        // mortar.
        pin.m_shouldDelete = true;
        Remove(mortar, table.transform);
    }
}
