// Stand-in for the game's world (ZoneSystem, SpawnSystem, Heightmap, WorldGenerator, water, Utils): 64 m zones over
// plain ground, land around the spawn and sea to the west (x < -116); written from the mod's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : System.IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// Zones around a centre zone, each way: near ones are active, the far ring beyond only distant.
public class SimulationDistance
{
    public int NearSimulationDistance, FarSimulationDistance;
    public SimulationDistance(int near, int far, bool dedicated) { NearSimulationDistance = near; FarSimulationDistance = far; }
}

// Heights: ground 32 m east of x = -110, sloping to 25 m (the sea floor) at x = -130; sea level 30 m.
public class WorldGenerator
{
    public static WorldGenerator instance = new();
    public float GetHeight(Vector3 p) => p.x >= -110f ? 32f : p.x <= -130f ? 25f : 25f + (p.x + 130f) * 0.35f;
    public static double DeepNorthWaveFade(float wx, float wy) => 0d;
}

// Loads the zones around the reference position (and the mod's focuses) each frame, generates ghost zones around each
// peer on the server, and unloads zones no CreateLocalZones call reached for 4 s.
// Host: m_zones (loaded zones with their mode and the time last reached), m_ghostZones (generated as ghosts, in order).
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public sealed class Zone { public SpawnMode m_mode; public float m_lastReached; public GameObject m_root; }

    public static ZoneSystem instance;
    public float m_zoneSize = 64f, m_waterLevel = 30f;
    internal SimulationDistance m_simulationDistance = new(2, 2, false);
    public readonly Dictionary<Vector2s, Zone> m_zones = new();
    public readonly List<Vector2s> m_ghostZones = new();
    readonly HashSet<Vector2s> m_generatedZones = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (ZNet.instance)
        {
            CreateLocalZones(ZNet.instance.GetReferencePosition());
            if (ZNet.instance.IsServer()) foreach (var peer in ZNet.instance.GetPeers()) CreateGhostZones(peer.m_refPos);
        }
        foreach (var id in m_zones.Where(z => Time.time - z.Value.m_lastReached > 4f).Select(z => z.Key).ToList())
        {
            Destroy(m_zones[id].m_root);
            m_zones.Remove(id);
        }
    }

    public static Vector2s GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new(id.x * 64f, 0f, id.y * 64f);
    public bool IsZoneLoaded(Vector3 point) => m_zones.ContainsKey(GetZone(point));
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p);
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public bool GetSolidHeight(Vector3 p, out float height) => GetGroundHeight(p, out height);

    // Keeps a loaded zone alive, or loads it; true when it was loaded now.
    bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out var zone)) { zone.m_lastReached = Time.time; return false; }
        var mode = ZNet.instance && ZNet.instance.IsServer() && !IsZoneGenerated(zoneID) ? SpawnMode.Full : SpawnMode.Client;
        if (!SpawnZone(zoneID, mode, out var root)) return false;
        m_zones[zoneID] = new Zone { m_mode = mode, m_root = root, m_lastReached = Time.time };
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CreateLocalZones(Vector3 refPoint)
    {
        var center = GetZone(refPoint);
        int n = m_simulationDistance.NearSimulationDistance;
        bool created = false;
        for (int y = -n; y <= n; y++)
            for (int x = -n; x <= n; x++) created |= PokeLocalZone(new Vector2s(center.x + x, center.y + y));
        return created;
    }

    // Generates one missing zone around a peer's reference point a call, as ghost (generated, not loaded).
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CreateGhostZones(Vector3 refPoint)
    {
        var center = GetZone(refPoint);
        int n = m_simulationDistance.NearSimulationDistance;
        for (int y = -n; y <= n; y++)
            for (int x = -n; x <= n; x++)
            {
                var id = new Vector2s(center.x + x, center.y + y);
                if (!IsZoneGenerated(id)) return SpawnZone(id, SpawnMode.Ghost, out _);
            }
        return false;
    }

    bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    // A loaded zone gets a root with its Heightmap and SpawnSystem; a ghost zone is only marked generated.
    bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        m_generatedZones.Add(zoneID);
        root = null;
        if (mode == SpawnMode.Ghost) { m_ghostZones.Add(zoneID); return true; }
        root = new GameObject("Zone" + zoneID);
        root.transform.position = GetZonePos(zoneID);
        root.AddComponent<Heightmap>();
        root.AddComponent<SpawnSystem>();
        return true;
    }
}

public class Heightmap : MonoBehaviour
{
    public static Heightmap FindHeightmap(Vector3 point) =>
        ZoneSystem.instance && ZoneSystem.instance.m_zones.TryGetValue(ZoneSystem.GetZone(point), out var zone) && zone.m_root
            ? zone.m_root.GetComponent<Heightmap>() : null;
}

public class TerrainComp : MonoBehaviour { }

// A zone's spawner: every 4 s it collects the players in its zone and finds a base spawn point 40-80 m around one.
// Host/tests: UpdateSpawning(), m_nearPlayers, m_spawnPoint (null when none was found), m_spawnTarget.
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public float m_spawnRadiusMin, m_spawnRadiusMax; }

    public List<SpawnData> m_spawnList = new() { new SpawnData() };
    public readonly List<Player> m_nearPlayers = new();
    public Vector3? m_spawnPoint;
    public Player m_spawnTarget;
    float m_nextSpawn;

    void Update()
    {
        if (Time.time < m_nextSpawn) return;
        m_nextSpawn = Time.time + 4f;
        UpdateSpawning();
    }

    public void UpdateSpawning()
    {
        m_nearPlayers.Clear();
        m_spawnPoint = null;
        GetPlayersInZone(m_nearPlayers);
        if (m_nearPlayers.Count == 0) return;
        foreach (var spawn in m_spawnList)
            if (FindBaseSpawnPoint(spawn, m_nearPlayers, out var center, out var target)) { m_spawnPoint = center; m_spawnTarget = target; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetPlayersInZone(List<Player> players)
    {
        foreach (var player in Player.GetAllPlayers()) if (InsideZone(player.transform.position)) players.Add(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        var inside = allPlayers.FindAll(p => p && InsideZone(p.transform.position));
        if (inside.Count == 0) return false;
        var player = inside[Random.Range(0, inside.Count)];
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = Mathf.Max(min, spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f);
        for (int attempt = 0; attempt < 20; attempt++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            var point = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(min, max);
            if (!ZoneSystem.instance.IsZoneLoaded(point) || !IsSpawnPointGood(spawn, ref point)) continue;
            spawnCenter = point;
            targetPlayer = player;
            return true;
        }
        return false;
    }

    bool InsideZone(Vector3 point, float extra = 0f)
    {
        var d = point - transform.position;
        float half = ZoneSystem.instance.m_zoneSize * 0.5f + extra;
        return Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half;
    }

    // Puts the point on the ground; any ground will do.
    bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        return true;
    }
}

public enum LiquidType { Water }

public class Floating : MonoBehaviour
{
    // The sea's surface where the ground lies under sea level; -10000 elsewhere.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance && WorldGenerator.instance.GetHeight(p) < ZoneSystem.instance.m_waterLevel
            ? ZoneSystem.instance.m_waterLevel : -10000f;
}

// No water volume is placed in the stand-in world (the sea comes from Floating); one added behaves as a flat surface.
public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new();
    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind;
    public float m_surfaceOffset, m_forceDepth;

    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y + m_surfaceOffset;
    public float Depth(Vector3 point) => GetWaterSurface(point) - WorldGenerator.instance.GetHeight(point);
    public float CalcWave(Vector3 worldPos, float depth, float waterTime, float waveFactor, float deepNorthFade) => 0f;
}

public class Water : MonoBehaviour
{
    public static readonly List<Water> Instances = new();
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
}

public class Ship : MonoBehaviour { }

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();
}
