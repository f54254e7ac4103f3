// Stand-in for the game's networking (ZNet, ZNetPeer, ZNetView, ZDO, ZDOID, ZDOMan, ZNetScene): one process that is
// the server, with host-added peers; written from the mod's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same value for the same string in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public override string ToString() => UserID + ":" + ID;
}

// A networked object's data: position, rotation, prefab, owner and a typed store keyed by hashed names.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent, Created;
    internal bool m_valid = true;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    int m_prefab;
    long m_owner;
    readonly Dictionary<int, object> m_data = new();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }
    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    void Put(string name, object value) => m_data[name.GetStableHashCode()] = value;
    T Get<T>(string name, T defaultValue) => m_data.TryGetValue(name.GetStableHashCode(), out var v) && v is T t ? t : defaultValue;
    public void Set(string name, float value) => Put(name, value);
    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, bool value) => Put(name, value);
    public void Set(string name, string value) => Put(name, value);
    public void Set(string name, Vector3 value) => Put(name, value);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
}

// A connected client as the server sees it. Host: ZNet.instance.AddPeer(uid, refPos), then fill
// m_serverSyncedPlayerData with what that client's game published.
public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public Dictionary<string, string> m_serverSyncedPlayerData = new();
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

// This process: the server (m_isServer) holding the local session id; its Update runs ZDOMan's ownership and sync.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    readonly List<ZNetPeer> m_peers = new();
    Dictionary<string, string> m_serverSyncedPlayerData = new();

    void Awake() { instance = this; new ZDOMan(); }
    void OnDestroy() { if (instance == this) { instance = null; ZDOMan.instance = null; } }
    void Update() => ZDOMan.instance?.Update();
    public bool IsServer() => m_isServer;
    // Network time: seconds, starting well above zero so an expiry of 0 is always in the past.
    public double GetTimeSeconds() => 1000d + Time.time;
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer AddPeer(long uid, Vector3 refPos)
    {
        var peer = new ZNetPeer { m_uid = uid, m_refPos = refPos };
        m_peers.Add(peer);
        ZDOMan.instance.AddPeer(peer);
        return peer;
    }

    void SendServerSyncPlayerData(ZNetPeer peer) => ZNetView.Send(peer.m_uid,
        "ServerSyncedPlayerData {" + string.Join(", ", m_serverSyncedPlayerData.Select(p => p.Key + "=" + p.Value)) + "}");
}

// The networked objects: ZDOs by id, ownership by active area, and the sync list of each peer.
public class ZDOMan
{
    class ZDOPeer { public ZNetPeer m_peer; public List<ZDO> m_sync = new(); }

    public static ZDOMan instance;
    readonly long m_sessionID = 1;
    uint m_nextUid;
    readonly Dictionary<ZDOID, ZDO> m_objects = new();
    readonly List<ZDOPeer> m_peers = new();

    public ZDOMan() => instance = this;
    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        return m_objects[zdo.m_uid] = zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { zdo.m_valid = false; m_objects.Remove(zdo.m_uid); }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    internal void AddPeer(ZNetPeer peer) => m_peers.Add(new ZDOPeer { m_peer = peer });
    // What the last CreateSyncList chose to send to that peer.
    public List<ZDO> GetSyncList(long uid) => m_peers.Find(p => p.m_peer.m_uid == uid)?.m_sync;

    internal void Update()
    {
        if (!ZNet.instance) return;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
        if (!ZNet.instance.IsServer()) return;
        foreach (var peer in m_peers)
        {
            ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
            peer.m_sync.Clear();
            CreateSyncList(peer, peer.m_sync);
        }
    }

    static SimulationDistance Distance => ZoneSystem.instance ? ZoneSystem.instance.m_simulationDistance : new SimulationDistance(2, 2, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        var distant = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos), Distance, toSync, distant);
        toSync.AddRange(distant);
    }

    // Takes the unowned (or stranded) objects in uid's active area and lets go of its objects just outside it.
    // Non-persistent objects (players, shells) stay with the session that made them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        var near = new List<ZDO>();
        FindSectorObjects(zone, new SimulationDistance(Distance.NearSimulationDistance + 1, 0, false), near, null);
        foreach (var zdo in near)
        {
            if (!zdo.Persistent) continue;
            bool active = ZNetScene.PointInsideActiveArea(zone, zdo.GetPosition());
            if (zdo.GetOwner() == uid) { if (!active) zdo.SetOwner(0); }
            else if (active && (!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner()))) zdo.SetOwner(uid);
        }
    }

    // Objects within the near distance (in zones, each way) go to sectorObjects, those in the far ring beyond to the
    // distant list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = simulationDistance.NearSimulationDistance, far = near + simulationDistance.FarSimulationDistance;
        foreach (var zdo in m_objects.Values)
        {
            var s = zdo.GetSector();
            int d = System.Math.Max(System.Math.Abs(s.x - sector.x), System.Math.Abs(s.y - sector.y));
            if (d <= near) sectorObjects.Add(zdo);
            else if (d <= far) distantSectorObjects?.Add(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        var peer = ZNet.instance.GetPeer(uid);
        if (peer == null && uid != m_sessionID) return false;
        return ZNetScene.PointInsideActiveArea(ZoneSystem.GetZone(peer?.m_refPos ?? ZNet.instance.GetReferencePosition()), point);
    }
}

// A networked object's link to its ZDO. Awake takes the ZDO ZNetScene is creating an object for, or makes a new one
// owned by this session; GetZDO does so first when another component's Awake asks before this one woke.
public class ZNetView : MonoBehaviour
{
    // Host: prints each line ("RPC to peer N: ...") sent to another peer.
    public static event System.Action<string> RpcSent;
    internal static ZDO s_initZDO;
    public bool m_persistent;
    [System.NonSerialized] bool m_linked;
    [System.NonSerialized] ZDO m_zdo;
    [System.NonSerialized] Dictionary<string, System.Delegate> m_functions;

    internal static void Send(long target, string text) => RpcSent?.Invoke("RPC to peer " + target + ": " + text);

    void Awake() => GetZDO();

    public ZDO GetZDO()
    {
        if (m_linked || !gameObject.isInScene || !gameObject.activeInHierarchy || ZDOMan.instance == null) return m_zdo;
        m_linked = true;
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
        return m_zdo;
    }

    public bool IsValid() => GetZDO() is { } zdo && zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    // Unlinks the object from its ZDO (which stays, unless the caller destroys it).
    internal void ResetZDO()
    {
        if (m_zdo == null) return;
        m_zdo.Created = false;
        if (ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    // Destroyed without ZNetScene (Object.Destroy): its ZDO goes too, so the object isn't created again.
    void OnDestroy()
    {
        var zdo = m_zdo;
        ResetZDO();
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
    }

    public void Register<T>(string name, System.Action<long, T> f) => Register(name, (System.Delegate)f);
    public void Register<T, U>(string name, System.Action<long, T, U> f) => Register(name, (System.Delegate)f);
    void Register(string name, System.Delegate f) => (m_functions ??= new())[name] = f;

    // Runs the handler here when the target is this session (or everybody, 0); to any other peer it is printed.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetID != self) Send(targetID, name + "." + method + "(" + string.Join(", ", parameters) + ")");
        if ((targetID == self || targetID == 0) && m_functions != null && m_functions.TryGetValue(method, out var f))
            f.DynamicInvoke(new object[] { self }.Concat(parameters).ToArray());
    }
}

// The prefab registry and the objects of the ZDOs near the reference position: each frame it creates the missing ones
// and removes those that left the area (their ZDOs stay, unless not persistent).
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => CreateDestroyObjects();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab) return prefab;
        prefab = m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
        if (prefab) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(point);

    public void Destroy(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        var zdo = view ? view.GetZDO() : null;
        if (zdo != null) { view.ResetZDO(); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }

    GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateDestroyObjects()
    {
        if (!ZNet.instance || ZDOMan.instance == null || !ZoneSystem.instance) return;
        // Owned objects publish where they are (the game's ZSyncTransform).
        foreach (var pair in m_instances)
            if (pair.Value && pair.Key.IsOwner()) { pair.Key.SetPosition(pair.Value.transform.position); pair.Key.SetRotation(pair.Value.transform.rotation); }
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZoneSystem.instance.m_simulationDistance, near, distant);
        CreateObjectsSorted(near);
        CreateDistantObjects(distant);
        var keep = new HashSet<ZDO>(near.Concat(distant));
        // Objects out of the area go; those whose prefab isn't registered stay, as they couldn't come back.
        foreach (var pair in m_instances.ToList())
        {
            if (keep.Contains(pair.Key) || !pair.Value || !GetPrefab(pair.Key.GetPrefab())) continue;
            pair.Value.ResetZDO();
            if (!pair.Key.Persistent && pair.Key.IsOwner()) ZDOMan.instance.DestroyZDO(pair.Key);
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateObjectsSorted(List<ZDO> currentNearObjects)
    {
        var refPos = ZNet.instance.GetReferencePosition();
        foreach (var zdo in currentNearObjects.OrderBy(z => (z.GetPosition() - refPos).sqrMagnitude))
            if (!zdo.Created && zdo.IsValid()) CreateObject(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateDistantObjects(List<ZDO> objects)
    {
        foreach (var zdo in objects) if (!zdo.Created && zdo.IsValid()) CreateObject(zdo);
    }

    // Whether point lies in the active area (the near simulation distance) around the zone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool PointInsideActiveArea(Vector2s zone, Vector3 point)
    {
        var z = ZoneSystem.GetZone(point);
        int n = ZoneSystem.instance ? ZoneSystem.instance.m_simulationDistance.NearSimulationDistance : 2;
        return System.Math.Abs(z.x - zone.x) <= n && System.Math.Abs(z.y - zone.y) <= n;
    }
}
