// Stand-in for the game's own classes that the plugin reaches: the player and its per-frame
// updates, the HUD, the map, portals and their trigger, build pieces and items, the game and the
// player profile, events, language and the open state of chat, console, text input, menu and
// inventory. Each does the plain version of what its name says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public enum PlayerStatType
{
    Deaths,
    PortalsUsed
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>
/// Status effects; none are kept here.
/// </summary>
public sealed class SEMan
{
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
    }
}

public class Character : MonoBehaviour
{
    protected float m_maxAirAltitude;

    /// <summary>
    /// Smoke builds up near burning pieces; there are none here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmoke(float dt)
    {
    }

    /// <summary>
    /// A non-kinematic body falls at 10 m/s until it reaches the ground.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic || !ZoneSystem.instance.GetGroundHeight(transform.position, out float ground)) return;
        Vector3 position = transform.position;
        if (position.y <= ground) return;
        position.y = Mathf.Max(ground, position.y - 10f * dt);
        transform.position = position;
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, position.y);
    }
}

public sealed class Player : Character
{
    public static Player m_localPlayer = null!;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private Vector3 m_teleportFromPos;
    private Quaternion m_teleportFromRot;
    internal readonly List<ItemDrop> Inventory = new();
    internal bool NoPlacementCost;
    internal SEMan m_seman = null!;

    private void Awake()
    {
        m_seman = new SEMan(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        ZNet.instance.SetReferencePosition(transform.position);
    }

    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => NoPlacementCost;

    /// <summary>
    /// False while carrying an item that may not pass portals, unless the portal allows all.
    /// </summary>
    public bool IsTeleportable(bool allowAll) => allowAll || Inventory.All(item => item.m_teleportable);

    public void Message(MessageHud.MessageType type, string msg) => System.Console.Out.WriteLine($"[Message:{type}] {msg}");

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateStats(dt);
        UpdateSmoke(dt);
        UpdateTeleport(dt);
        UpdateMotion(dt);
        UpdateBiome();
        GetComponent<ZNetView>().GetZDO()?.SetPosition(transform.position);
        ZNet.instance.SetReferencePosition(transform.position);
    }

    /// <summary>
    /// Stats such as stamina regenerate; none are kept here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
    }

    /// <summary>
    /// The game's own teleport: after 2 s the player moves to the target, and the teleport ends
    /// once the area there is ready.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        m_maxAirAltitude = m_teleportTargetPos.y;
        if (ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) m_teleporting = false;
    }

    /// <summary>
    /// The biome under the player; there is only one here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome()
    {
    }

    /// <summary>
    /// A tombstone where the player is; the player is then whole again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        GameObject tombstone = new("Player_tombstone");
        tombstone.transform.position = transform.position;
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        System.Console.Out.WriteLine("Tombstone at " + tombstone.transform.position);
    }

    /// <summary>
    /// Places a build piece as the local player: its instance and ZDO, then the player as creator.
    /// </summary>
    public Piece PlacePiece(Piece prefab, Vector3 position, Quaternion rotation)
    {
        Piece piece = Instantiate(prefab, position, rotation);
        piece.SetCreator(GetPlayerID());
        return piece;
    }
}

public sealed class PlayerProfile
{
    private readonly long _playerId = (Guid.NewGuid().GetHashCode() & 0x7fffffffL) + 1L;
    private readonly Dictionary<PlayerStatType, float> _stats = new();
    private Vector3? _logoutPoint;
    internal Vector3 HomePoint;
    internal Vector3? CustomSpawnPoint;

    public long GetPlayerID() => _playerId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null) SetLogoutPoint(Player.m_localPlayer.transform.position);
    }

    public void SetLogoutPoint(Vector3 point) => _logoutPoint = point;
    public Vector3? GetLogoutPoint() => _logoutPoint;
    public bool HaveCustomSpawnPoint() => CustomSpawnPoint != null;
    public Vector3 GetCustomSpawnPoint() => CustomSpawnPoint ?? Vector3.zero;
    public Vector3 GetHomePoint() => HomePoint;
    internal void IncrementStat(PlayerStatType stat, float amount) => _stats[stat] = GetStat(stat) + amount;
    public float GetStat(PlayerStatType stat) => _stats.TryGetValue(stat, out float value) ? value : 0f;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance = null!;
    public static bool m_noMap;
    private readonly PlayerProfile _profile = new();
    public GameObject m_playerPrefab = null!;
    internal Vector3 SpawnPoint;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Spawns the local player at the spawn point, except on a dedicated server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (ZNet.instance.IsDedicated()) return;
        Player player = Instantiate(m_playerPrefab, SpawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
    }

    public PlayerProfile GetPlayerProfile() => _profile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => _profile.IncrementStat(stat, amount);
}

public sealed class RandEventSystem
{
    public static RandEventSystem instance = null!;
    internal string? BossEvent;

    public RandEventSystem()
    {
        instance = this;
    }

    public string? GetBossEvent() => BossEvent;
}

public sealed class Localization
{
    public static Localization instance = null!;
    private readonly string _language;

    public Localization(string language)
    {
        _language = language;
        instance = this;
    }

    public string GetSelectedLanguage() => _language;
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance = null!;
    internal bool Focus;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => Focus;
}

public static class Console
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    internal static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Menu
{
    internal static bool Active;
    public static bool IsActive() => Active;
}

public sealed class UIGamePad : MonoBehaviour
{
}

public sealed class ButtonTextColor : MonoBehaviour
{
}

public sealed class Localize : MonoBehaviour
{
}

public sealed class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider = null!;
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance = null!;
    internal static bool Visible;
    public GameObject m_recipeElementPrefab = null!;
    public Scrollbar m_recipeListScroll = null!;
    public RectTransform m_recipeListRoot = null!;
    public SplitDialog m_splitDialog = null!;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => Visible;
}

/// <summary>
/// The HUD's loading screen.
/// </summary>
public sealed class Hud : MonoBehaviour
{
    public static Hud instance = null!;
    public CanvasGroup m_loadingScreen = null!;
    public GameObject m_teleportingProgress = null!;

    private void Awake()
    {
        instance = this;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    /// <summary>
    /// While the player teleports the loading screen shows, rising to full; otherwise it fades
    /// out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        bool teleporting = player != null && player.IsTeleporting();
        if (teleporting) m_loadingScreen.gameObject.SetActive(true);
        m_loadingScreen.alpha = Mathf.Clamp(m_loadingScreen.alpha + (teleporting ? 2f : -2f) * dt, 0f, 1f);
        m_teleportingProgress.SetActive(teleporting && m_loadingScreen.alpha >= 1f);
        if (!teleporting && m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }
}

/// <summary>
/// The map: None, Small or Large. On the large map the screen centre is the map centre and one
/// pixel is LargeZoom metres.
/// </summary>
public sealed class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        Small,
        Large
    }

    public enum PinType
    {
        Icon4
    }

    public sealed class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public sealed class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon = null!;
    }

    public static Minimap instance = null!;
    public MapMode m_mode = MapMode.Small;
    public float m_removeRadius = 10f;
    public float m_largeZoom = 1f;
    public List<SpriteData> m_icons = new();
    public RawImage m_mapImageLarge = null!;
    public GameObject m_largeRoot = null!;
    public RectTransform m_pinRootLarge = null!;
    public RectTransform m_pinNameRootLarge = null!;
    internal readonly List<PinData> Pins = new();
    private Vector3 _mapCenter;

    public float LargeZoom => m_largeZoom;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// M switches small and large, Escape leaves large, the wheel zooms the large map.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.M))
        {
            if (m_mode == MapMode.Large) SetMapMode(MapMode.Small);
            else
            {
                _mapCenter = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                SetMapMode(MapMode.Large);
            }
        }
        else if (Input.GetKeyDown(KeyCode.Escape) && m_mode == MapMode.Large) SetMapMode(MapMode.Small);
        float wheel = ZInput.GetMouseScrollWheel();
        if (m_mode == MapMode.Large && wheel != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom * (1f - wheel * 0.1f), 0.1f, 20f);
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (Game.m_noMap && mode == MapMode.Large) return;
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public void ShowPointOnMap(Vector3 point)
    {
        _mapCenter = point;
        SetMapMode(MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new() { m_pos = pos, m_name = name, m_save = save, m_checked = isChecked };
        Pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => Pins.Remove(pin);

    /// <summary>
    /// Checks or unchecks the saved pin nearest the pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData? pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * m_largeZoom * 2f, true);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos) => new(
        _mapCenter.x + (mousePos.x - Screen.width / 2f) * m_largeZoom, 0f,
        _mapCenter.z + (mousePos.y - Screen.height / 2f) * m_largeZoom);

    internal Vector2 WorldToScreenPoint(Vector3 point) => new(
        Screen.width / 2f + (point.x - _mapCenter.x) / m_largeZoom,
        Screen.height / 2f + (point.z - _mapCenter.z) / m_largeZoom);

    /// <summary>
    /// The nearest saved pin within the radius, on the ground plane; a pin that must be visible
    /// is on the large map's screen.
    /// </summary>
    private PinData? GetClosestPin(Vector3 pos, float radius, bool mustBeVisible)
    {
        PinData? closest = null;
        float best = radius;
        foreach (PinData pin in Pins.Where(pin => pin.m_save))
        {
            Vector2 screen = WorldToScreenPoint(pin.m_pos);
            if (mustBeVisible && (m_mode != MapMode.Large || screen.x < 0f || screen.y < 0f ||
                                  screen.x > Screen.width || screen.y > Screen.height)) continue;
            float distance = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (distance > best) continue;
            best = distance;
            closest = pin;
        }
        return closest;
    }

    /// <summary>
    /// Reveals the map around the player; there is no map texture here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
    }
}

public sealed class EffectFade : MonoBehaviour
{
    private bool m_active;
    public void SetActive(bool active) => m_active = active;
}

/// <summary>
/// A portal pairs with another portal of the same non-empty tag.
/// </summary>
public sealed class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public EffectFade m_target_found = null!;
    private bool m_hadTarget;

    private void Update() => UpdatePortal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        m_hadTarget = HaveTarget();
        m_target_found.SetActive(m_hadTarget && TargetFound());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => Connection() != ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => FindTarget() != null;

    private ZDOID Connection() =>
        GetComponent<ZNetView>().GetZDO()?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) ?? ZDOID.None;

    private ZDO? FindTarget() => ZDOMan.instance.GetZDO(Connection());

    /// <summary>
    /// The game's own trip: to the paired portal, a metre in front of it.
    /// </summary>
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = FindTarget()!;
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward + Vector3.up, rotation, true);
    }
}

public sealed class TeleportWorldTrigger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        GetComponentInParent<TeleportWorld>().Teleport(player);
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public bool m_teleportable = true;
    public int m_stack = 1;
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem = null!;
        public int m_amount = 1;
    }

    public Requirement[] m_resources = Array.Empty<Requirement>();

    public long GetCreator() => GetComponent<ZNetView>().GetZDO()?.GetLong("creator") ?? 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view.IsOwner() && GetCreator() == 0L) view.GetZDO()!.Set("creator", uid);
    }

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    /// <summary>
    /// Drops each requirement's amount as an item stack where the piece stands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
            ItemDrop drop = Instantiate(requirement.m_resItem, transform.position + Vector3.up, Quaternion.identity);
            drop.m_stack = requirement.m_amount;
        }
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;
    public List<GameObject> m_items = new();
    public List<GameObject> m_buildPieces = new();

    private void Awake()
    {
        instance = this;
    }

    public GameObject? GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);

    public List<Piece> GetAllBuildPieces(bool includeDisabled) =>
        m_buildPieces.Select(piece => piece.GetComponent<Piece>()).Where(piece => piece != null).ToList();
}
