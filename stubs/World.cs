// Stand-in for the game's world: ZDOs and ZDOMan (the world file's objects), ZNetView and ZNetScene
// (instances of the active area's objects), zones and ZoneSystem (zone loading, terrain height,
// global keys), HeightmapBuilder, WorldGenerator and small helpers the game shares.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a: the same value in every process.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object? other) => other is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public readonly struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
    }

    public readonly int m_area;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal
    }
}

public enum GlobalKeys
{
    NoPortals,
    NoBossPortals,
    activeBosses,
    NoBuildCost
}

public sealed class ZDO
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    private readonly Dictionary<int, string> _strings = new();
    private readonly Dictionary<int, long> _longs = new();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;
    public ZDOID m_uid;
    public ObjectType Type { get; set; }

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) => _strings[hash] = value;

    /// <summary>
    /// Sets a value as the world file holds it, without going through Set.
    /// </summary>
    internal void Load(string name, string value) => _strings[name.GetStableHashCode()] = value;

    public void Set(string name, long value) => _longs[name.GetStableHashCode()] = value;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string? value) ? value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => _longs.TryGetValue(name.GetStableHashCode(), out long value) ? value : defaultValue;

    /// <summary>
    /// Portals here connect by the game's tag pairing: to another portal with the same non-empty
    /// tag.
    /// </summary>
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        string tag = GetString(ZDOVars.s_tag);
        if (tag.Length == 0) return ZDOID.None;
        return ZDOMan.instance.GetPortalList().FirstOrDefault(zdo => zdo != this && zdo.GetString(ZDOVars.s_tag) == tag)?.m_uid ?? ZDOID.None;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance = null!;
    private readonly Dictionary<ZDOID, ZDO> _objects = new();
    private readonly List<ZDO> _portals = new();
    internal bool PortalsDirty = true;
    private uint _nextId;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => ZNet.GetUID();

    internal ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefab)
    {
        ZDO zdo = new() { m_uid = id };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        _objects[id] = zdo;
        PortalsDirty = true;
        return zdo;
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = CreateNewZDO(new ZDOID(GetSessionID(), ++_nextId), position, prefab);
        zdo.SetOwner(GetSessionID());
        return zdo;
    }

    public ZDO? GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO? zdo) ? zdo : null;

    internal void DestroyZDO(ZDO zdo)
    {
        _objects.Remove(zdo.m_uid);
        PortalsDirty = true;
    }

    public void SetDirtyPortals() => PortalsDirty = true;

    /// <summary>
    /// The ZDOs of prefabs that carry a TeleportWorld.
    /// </summary>
    public List<ZDO> GetPortalList()
    {
        if (!PortalsDirty) return _portals;
        PortalsDirty = false;
        _portals.Clear();
        _portals.AddRange(_objects.Values.Where(zdo =>
            ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<TeleportWorld>() != null));
        return _portals;
    }

    /// <summary>
    /// The ZDOs whose zone lies within the area around the sector.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects,
        List<ZDO>? distantSectorObjects = null)
    {
        // Only sectorObjects is filled: distantSectorObjects is never touched in this stub, unlike
        // the game, which collects objects of the more distant zones into it when it is given.
        // Only the distance's m_area is used, as a square of zones around the sector, so a
        // distance of 1 takes a 3 by 3 block of zones.
        foreach (ZDO zdo in _objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= distance.m_area && Math.Abs(zone.y - sector.y) <= distance.m_area)
                sectorObjects.Add(zdo);
        }
    }

    /// <summary>
    /// Every process holds the same ZDOs, so there is nothing to send.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }

    /// <summary>
    /// Every process holds the same ZDOs, so there is nothing to ask for.
    /// </summary>
    public void RequestZDO(ZDOID id)
    {
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO? InitZDO;
    public ZDO.ObjectType m_type;
    private ZDO? _zdo;

    /// <summary>
    /// Takes the ZDO the scene is instantiating for, or makes a new one owned by this process.
    /// </summary>
    private void Awake()
    {
        if (InitZDO == null)
        {
            InitZDO = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            InitZDO.SetRotation(transform.rotation);
        }
        _zdo = InitZDO;
        InitZDO = null;
        _zdo.Type = m_type;
        ZNetScene.instance.AddInstance(_zdo, this);
    }

    public ZDO? GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
}

/// <summary>
/// Instantiates the active area's ZDOs from prefabs once their zone is loaded, and removes the
/// others through RemoveObjects.
/// </summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> _namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> _instances = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) _namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject? GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject? GetPrefab(int hash) => _namedPrefabs.TryGetValue(hash, out GameObject? prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo] = view;

    public static bool InActiveArea(Vector3 point, Vector3 reference)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        Vector2i center = ZoneSystem.GetZone(reference);
        return Math.Abs(zone.x - center.x) <= 1 && Math.Abs(zone.y - center.y) <= 1;
    }

    public GameObject? FindInstance(ZDOID id)
    {
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && _instances.TryGetValue(zdo, out ZNetView? view) && view != null ? view.gameObject : null;
    }

    /// <summary>
    /// Ready once the point's zone and its neighbours are loaded and built.
    /// </summary>
    public bool IsAreaReady(Vector3 point)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        for (int x = -1; x <= 1; x++)
        for (int y = -1; y <= 1; y++)
            if (!ZoneSystem.instance.IsZoneLoaded(new Vector2i(zone.x + x, zone.y + y))) return false;
        return true;
    }

    private void Update()
    {
        List<ZDO> near = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            new SimulationDistance(1, 0, false), near);
        foreach (ZDO zdo in near)
        {
            if (_instances.ContainsKey(zdo) || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(zdo.GetPosition())))
                continue;
            GameObject? prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.InitZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        RemoveObjects(near, new List<ZDO>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new(currentNearObjects);
        foreach (KeyValuePair<ZDO, ZNetView> entry in _instances.ToList())
        {
            if (keep.Contains(entry.Key) && entry.Value != null) continue;
            _instances.Remove(entry.Key);
            if (entry.Value != null) Destroy(entry.Value.gameObject);
        }
    }

    /// <summary>
    /// Removes an instance and its ZDO from the world, as when a piece is torn down.
    /// </summary>
    internal void Destroy(ZNetView view)
    {
        ZDO? zdo = view.GetZDO();
        if (zdo != null)
        {
            _instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Destroy(view.gameObject);
    }
}

public sealed class Heightmap : MonoBehaviour
{
    public int m_width = 64;
    public float m_scale = 1f;
    public bool IsDistantLod => false;
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance = null!;

    public WorldGenerator()
    {
        instance = this;
    }
}

/// <summary>
/// Builds one queued heightmap a frame.
/// </summary>
public sealed class HeightmapBuilder
{
    public sealed class HMBuildData
    {
        public readonly Vector3 m_center;
        public readonly int m_width;
        public readonly float m_scale;
        public readonly bool m_distantLod;
        public readonly WorldGenerator m_worldGen;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    public static HeightmapBuilder instance = null!;
    private readonly List<HMBuildData> m_toBuild = new();
    private readonly List<HMBuildData> m_ready = new();
    private readonly object m_lock = new();

    public HeightmapBuilder()
    {
        instance = this;
    }

    /// <summary>
    /// True once built; otherwise queues the build.
    /// </summary>
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (m_ready.Any(data => data.IsEqual(center, width, scale, distantLod, worldGen))) return true;
            if (!m_toBuild.Any(data => data.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return false;
        }
    }

    /// <summary>
    /// The oldest queued request moves to the ready list without computing any heights, one per
    /// call. The game builds queued heightmaps on a worker thread instead.
    /// </summary>
    internal void BuildNext()
    {
        lock (m_lock)
        {
            if (m_toBuild.Count == 0) return;
            m_ready.Add(m_toBuild[0]);
            m_toBuild.RemoveAt(0);
        }
    }
}

/// <summary>
/// Zones are 64 m squares. The zones within 1 of the reference position's zone load a few a frame;
/// a zone counts as loaded once its heightmap is built. Terrain is flat at 0 but for the spots the
/// host raises.
/// </summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public static ZoneSystem instance = null!;
    public GameObject m_zonePrefab = null!;
    private readonly HashSet<Vector2i> _loaded = new();
    private readonly Dictionary<string, float> _globalKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Vector3 Center, float Height)> _spots = new();

    private void Awake()
    {
        instance = this;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2i zone) => new(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    private void Update()
    {
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        HeightmapBuilder.instance.BuildNext();
    }

    /// <summary>
    /// Loads up to two zones around the point; true when it loaded one.
    /// </summary>
    private bool CreateLocalZones(Vector3 point)
    {
        Vector2i center = GetZone(point);
        int loaded = 0;
        for (int x = -1; x <= 1 && loaded < 2; x++)
        for (int y = -1; y <= 1 && loaded < 2; y++)
        {
            Vector2i zone = new(center.x + x, center.y + y);
            if (!_loaded.Add(zone)) continue;
            loaded++;
            TerrainReady(zone);
        }
        return loaded > 0;
    }

    internal bool IsZoneLoaded(Vector2i zone) => _loaded.Contains(zone) && TerrainReady(zone);

    /// <summary>
    /// True once the zone's heightmap is built; otherwise queues it.
    /// </summary>
    private bool TerrainReady(Vector2i zone)
    {
        Heightmap terrain = m_zonePrefab.GetComponentInChildren<Heightmap>(true);
        return HeightmapBuilder.instance.IsTerrainReady(GetZonePos(zone), terrain.m_width, terrain.m_scale,
            terrain.IsDistantLod, WorldGenerator.instance);
    }

    public bool IsActiveAreaLoaded() => ZNetScene.instance.IsAreaReady(ZNet.instance.GetReferencePosition());

    /// <summary>
    /// Raises the ground to the height within 4 m of the point.
    /// </summary>
    internal void SetGroundHeight(Vector3 point, float height) => _spots.Add((new Vector3(point.x, 0f, point.z), height));

    public float GetSolidHeight(Vector3 point)
    {
        float height = 0f;
        foreach ((Vector3 center, float spotHeight) in _spots)
            if (Vector3.Distance(center, new Vector3(point.x, 0f, point.z)) <= 4f) height = spotHeight;
        return height;
    }

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = GetSolidHeight(point);
        return IsZoneLoaded(GetZone(point));
    }

    /// <summary>
    /// In this stub FindFloor is the same as GetGroundHeight, giving the flat or raised spot
    /// height. The game's FindFloor casts a ray downward, so it can find a floor on top of built
    /// pieces or other solid objects.
    /// </summary>
    public bool FindFloor(Vector3 point, out float height) => GetGroundHeight(point, out height);

    public bool GetGlobalKey(GlobalKeys key) => _globalKeys.ContainsKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out float value) => _globalKeys.TryGetValue(key.ToString(), out value);
    public void SetGlobalKey(string name, float value) => _globalKeys[name] = value;
    public void RemoveGlobalKey(string name) => _globalKeys.Remove(name);
}
