// The host loop: what the game and the engine do to get a world running (the scene, the prefabs,
// the world file, the plugins loaded once per process, the frame, the pointer and keys), and the
// commands a player or the server's admin gives, so that the example and the tests start the
// same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[assembly: InternalsVisibleTo("Tests")]

public sealed class HostOptions
{
    public string World = "";
    public string Folder = "game";
    public int ServerPort;
    public string? Connect;
    public string Language = "English";
    public bool? Progression;
}

public static class GameHost
{
    private const float FrameTime = 1f / 30f;
    private static readonly Queue<Action> PointerSteps = new();
    private static bool _pluginsLoaded;

    /// <summary>
    /// Frames run in real time at about 30 a second when set; otherwise they only advance the
    /// clock.
    /// </summary>
    public static bool RealTime { get; set; }

    public static void Start(HostOptions options, params Type[] plugins)
    {
        foreach (GameObject stale in GameObject.All.Where(go => go.transform.parent == null && !go.Persistent).ToList())
            UnityEngine.Object.Destroy(stale);
        PointerSteps.Clear();
        Input.EndFrame();
        Game.m_noMap = false;
        // In BepInEx, Paths.ConfigPath is filled in by BepInEx from the game's folder and cannot
        // be assigned by callers; this stub lets the host point it at the BepInEx/config folder
        // under the options folder.
        Paths.ConfigPath = Path.Combine(options.Folder, "BepInEx", "config");
        if (!_pluginsLoaded)
        {
            _pluginsLoaded = true;
            if (options.Progression != null) WorldAdvancementProgression.Patch_TeleportWorld_Teleport.Allowed = options.Progression.Value;
            // BepInEx's chainloader finds plugins by scanning the assemblies in its plugins
            // folder; this stub is handed the plugin types directly instead.
            Chainloader.Load(options.Progression != null ? plugins.Prepend(typeof(WorldAdvancementProgression.Plugin)) : plugins);
        }
        Dictionary<string, GameObject> prefabs = MakePrefabs(out List<GameObject> items, out GameObject zone);

        GameObject net = Inactive("_NetworkManager");
        ZNet znet = net.AddComponent<ZNet>();
        znet.Dedicated = options.ServerPort > 0;
        znet.WorldName = Path.GetFileNameWithoutExtension(options.World);
        net.SetActive(true);
        if (options.ServerPort > 0) znet.Listen(options.ServerPort);
        if (options.Connect != null)
        {
            string[] address = options.Connect.Split(':');
            znet.Connect(address[0], int.Parse(address[1], CultureInfo.InvariantCulture));
        }
        new ZDOMan();
        GameObject zones = Inactive("_ZoneSystem");
        zones.AddComponent<ZoneSystem>().m_zonePrefab = zone;
        zones.SetActive(true);
        new HeightmapBuilder();
        new WorldGenerator();
        GameObject scene = Inactive("_ZNetScene");
        scene.AddComponent<ZNetScene>().m_prefabs = prefabs.Values.ToList();
        scene.SetActive(true);
        LoadWorld(options.World);
        GameObject objectDb = Inactive("_ObjectDB");
        ObjectDB db = objectDb.AddComponent<ObjectDB>();
        db.m_items = items;
        db.m_buildPieces = new List<GameObject> { prefabs["portal_wood"], prefabs["portal_stone"], prefabs["wood_floor"] };
        objectDb.SetActive(true);
        new RandEventSystem();
        new Localization(options.Language);
        MakeInterface();
        GameObject game = Inactive("_GameMain");
        game.AddComponent<Game>().m_playerPrefab = prefabs["Player"];
        game.SetActive(true);
        Advance(0f);
    }

    private static GameObject Inactive(string name, params Type[] components)
    {
        GameObject go = new(name, components);
        go.SetActive(false);
        return go;
    }

    private static T Child<T>(Transform parent, string name) where T : Component
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    private static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// Portals (wood, and stone that lets every item through), a floor piece, the player, the
    /// items and the zone with its terrain, as the game's prefabs.
    /// </summary>
    private static Dictionary<string, GameObject> MakePrefabs(out List<GameObject> items, out GameObject zone)
    {
        GameObject.AssetMode = true;
        try
        {
            List<GameObject> itemPrefabs = new();
            items = itemPrefabs;
            foreach (string name in new[] { "Wood", "Resin", "Stone", "Crystal", "Copper", "Iron" })
            {
                GameObject item = new(name);
                item.AddComponent<ItemDrop>().m_teleportable = name != "Copper" && name != "Iron";
                itemPrefabs.Add(item);
            }
            Piece.Requirement Needs(string item, int amount) => new()
                { m_resItem = itemPrefabs.First(i => i.name == item).GetComponent<ItemDrop>(), m_amount = amount };

            Dictionary<string, GameObject> prefabs = new();
            foreach (string name in new[] { "portal_wood", "portal_stone" })
            {
                GameObject portal = new(name);
                portal.AddComponent<ZNetView>();
                TeleportWorld teleport = portal.AddComponent<TeleportWorld>();
                teleport.m_allowAllItems = name == "portal_stone";
                portal.AddComponent<Piece>().m_resources = name == "portal_wood"
                    ? new[] { Needs("Wood", 20), Needs("Resin", 7), Needs("Stone", 3) }
                    : new[] { Needs("Stone", 30), Needs("Crystal", 5) };
                GameObject effect = new("_target_found");
                effect.transform.SetParent(portal.transform, false);
                teleport.m_target_found = effect.AddComponent<EffectFade>();
                GameObject trigger = new("TeleportTrigger", typeof(Collider), typeof(TeleportWorldTrigger));
                trigger.transform.SetParent(portal.transform, false);
                prefabs[name] = portal;
            }
            GameObject floor = new("wood_floor");
            floor.AddComponent<ZNetView>().m_type = ZDO.ObjectType.Solid;
            floor.AddComponent<Piece>().m_resources = new[] { Needs("Wood", 2) };
            prefabs["wood_floor"] = floor;
            GameObject player = new("Player", typeof(Rigidbody), typeof(Collider), typeof(ZNetView), typeof(Player));
            prefabs["Player"] = player;
            zone = new GameObject("_Zone");
            new GameObject("Terrain", typeof(Heightmap)).transform.SetParent(zone.transform, false);
            return prefabs;
        }
        finally
        {
            GameObject.AssetMode = false;
        }
    }

    /// <summary>
    /// Lines "PREFAB X Y Z YAW [NAME]"; ZDO ids follow the line order; the world's name is the
    /// file's.
    /// </summary>
    private static void LoadWorld(string file)
    {
        uint id = 0;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] parts = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
            float[] numbers = parts.Skip(1).Take(4).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            GameObject prefab = ZNetScene.instance.GetPrefab(parts[0]) ?? throw new InvalidDataException("Unknown prefab " + parts[0]);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(1L, ++id), new Vector3(numbers[0], numbers[1], numbers[2]),
                parts[0].GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(0f, numbers[3], 0f));
            zdo.Type = prefab.GetComponent<ZNetView>().m_type;
            if (parts.Length > 5) zdo.Load("tag", parts[5]);
        }
    }

    /// <summary>
    /// The in-game interface: map, HUD and the inventory with the parts the plugin borrows, each
    /// under its own canvas.
    /// </summary>
    private static void MakeInterface()
    {
        Transform gui = new GameObject("IngameGui").transform;

        GameObject mapObject = Inactive("Minimap", typeof(RectTransform), typeof(Canvas));
        mapObject.transform.SetParent(gui, false);
        mapObject.GetComponent<Canvas>().sortingOrder = 1;
        Minimap map = mapObject.AddComponent<Minimap>();
        RectTransform large = Stretch(Child<RectTransform>(mapObject.transform, "large"));
        map.m_largeRoot = large.gameObject;
        map.m_mapImageLarge = Child<RawImage>(large, "map");
        Stretch(map.m_mapImageLarge.rectTransform).sizeDelta = new Vector2(-200f, -100f);
        // Unity's Material has no parameterless constructor, since it needs a shader or another
        // material to copy from; this stub's Material can be made empty.
        map.m_mapImageLarge.material = new Material();
        map.m_mapImageLarge.material.SetTexture("_SpaceTex", new Texture2D(1024, 1024, TextureFormat.RGBA32, false));
        map.m_pinRootLarge = Child<RectTransform>(map.m_mapImageLarge.transform, "pin_root");
        map.m_pinNameRootLarge = Child<RectTransform>(map.m_mapImageLarge.transform, "pin_name_root");
        map.m_icons.Add(new Minimap.SpriteData
        {
            m_name = Minimap.PinType.Icon4,
            m_icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), Vector2.zero)
        });
        large.gameObject.SetActive(false);
        mapObject.SetActive(true);

        GameObject hudObject = Inactive("Hud", typeof(RectTransform), typeof(Canvas));
        hudObject.transform.SetParent(gui, false);
        hudObject.GetComponent<Canvas>().sortingOrder = 2;
        Hud hud = hudObject.AddComponent<Hud>();
        hud.m_loadingScreen = Child<CanvasGroup>(hudObject.transform, "LoadingBlack");
        hud.m_loadingScreen.alpha = 0f;
        hud.m_loadingScreen.gameObject.SetActive(false);
        hud.m_teleportingProgress = Child<RectTransform>(hud.m_loadingScreen.transform, "TeleportingProgress").gameObject;
        hud.m_teleportingProgress.SetActive(false);
        hudObject.SetActive(true);

        GameObject inventory = Inactive("Inventory_screen", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
            typeof(GraphicRaycaster));
        inventory.transform.SetParent(gui, false);
        inventory.GetComponent<Canvas>().sortingOrder = 10;
        InventoryGui inventoryGui = inventory.AddComponent<InventoryGui>();
        RectTransform root = Stretch(Child<RectTransform>(inventory.transform, "root"));
        RectTransform crafting = Child<RectTransform>(root, "Crafting");
        Child<Image>(crafting, "Bkg").color = new Color(0.45f, 0.3f, 0.2f, 0.95f);
        Child<TextMeshProUGUI>(crafting, "topic").font = new TMP_FontAsset { name = "Norse" };
        Child<TextMeshProUGUI>(Child<RectTransform>(Child<RectTransform>(crafting, "TabsButtons"), "Craft"), "Text").font =
            new TMP_FontAsset { name = "AveriaSerif" };
        Child<TextMeshProUGUI>(Child<RectTransform>(crafting, "Decription"), "Description");
        Child<Image>(crafting, "BraidLineHorisontalMedium").rectTransform.sizeDelta = new Vector2(300f, 16f);
        ScrollRect recipes = Child<ScrollRect>(crafting, "RecipeList");
        recipes.scrollSensitivity = 40f;
        recipes.content = inventoryGui.m_recipeListRoot = Child<RectTransform>(recipes.transform, "Recipes");
        inventoryGui.m_recipeListScroll = Child<Scrollbar>(recipes.transform, "Scroll");
        inventoryGui.m_recipeListScroll.rectTransform().sizeDelta = new Vector2(10f, 100f);
        RectTransform playerPanel = Child<RectTransform>(root, "Player");
        Child<Image>(playerPanel, "Bkg").color = new Color(0.45f, 0.3f, 0.2f, 0.95f);
        Child<Image>(playerPanel, "sunken").color = new Color(0f, 0f, 0f, 0.5f);
        Image takeAll = Child<Image>(Child<RectTransform>(playerPanel, "Container"), "TakeAll");
        takeAll.gameObject.AddComponent<Button>();
        takeAll.gameObject.AddComponent<ButtonTextColor>();
        Child<TextMeshProUGUI>(takeAll.transform, "Text").text = "$inventory_takeall";
        Child<UIGamePad>(takeAll.transform, "gamepad_hint");
        SplitDialog split = inventoryGui.m_splitDialog = Child<SplitDialog>(inventory.transform, "SplitDialog");
        split.m_splitSlider = Child<Slider>(split.transform, "Slider");
        split.m_splitSlider.rectTransform().sizeDelta = new Vector2(200f, 20f);
        Stretch(Child<Image>(split.m_splitSlider.transform, "Background").rectTransform);
        split.gameObject.SetActive(false);
        GameObject.AssetMode = true;
        GameObject row = new("RecipeElement", typeof(RectTransform), typeof(Image), typeof(Button));
        Child<Image>(row.transform, "icon").rectTransform.sizeDelta = new Vector2(24f, 24f);
        RectTransform name = Stretch(Child<TextMeshProUGUI>(row.transform, "name").rectTransform);
        name.offsetMin = new Vector2(32f, 0f);
        foreach (string part in new[] { "Durability", "QualityLevel", "selected" }) Child<Image>(row.transform, part);
        GameObject.AssetMode = false;
        inventoryGui.m_recipeElementPrefab = row;
        root.gameObject.SetActive(false);
        inventory.SetActive(true);

        new GameObject("Chat", typeof(Chat)).transform.SetParent(gui, false);
    }

    private static RectTransform rectTransform(this Component component) => (RectTransform)component.transform;

    /// <summary>
    /// Advances the clock, polls the network, sends this frame's pointer event, runs due Invokes
    /// and every live MonoBehaviour, then clears the frame's input.
    /// </summary>
    public static void Frame(float dt)
    {
        // In Unity, Time.realtimeSinceStartup and Time.deltaTime are read-only and kept by the
        // engine; here the host writes them, so this clock moves only when Frame runs, and Advance
        // measures its time against it.
        Time.realtimeSinceStartup += dt;
        Time.deltaTime = dt;
        ZNet.instance.Poll();
        if (PointerSteps.Count > 0) PointerSteps.Dequeue()();
        PlayerLoop.RunFrame();
        Input.EndFrame();
    }

    /// <summary>
    /// Runs frames for the time given, and at least one.
    /// </summary>
    public static void Advance(float seconds)
    {
        float until = Time.realtimeSinceStartup + seconds;
        do
        {
            if (RealTime) Thread.Sleep((int)(FrameTime * 1000f));
            Frame(FrameTime);
        } while (Time.realtimeSinceStartup < until);
    }

    /// <summary>
    /// Runs the queued steps, one a frame, and one frame more so that what they started shows.
    /// </summary>
    private static void RunPointerSteps()
    {
        while (PointerSteps.Count > 0) Advance(0f);
        Advance(0f);
    }

    /// <summary>
    /// The active graphics that the pointer hits, topmost first: canvases by sorting order, then
    /// later-drawn before earlier, and only where every RectMask2D above them contains the point.
    /// </summary>
    private static IEnumerable<Graphic> HitsAt(Vector2 point)
    {
        IEnumerable<Canvas> canvases = GameObject.All
            .Where(go => go.activeInHierarchy).Select(go => (go.transform as RectTransform)?.RootCanvas)
            .OfType<Canvas>().OrderByDescending(canvas => canvas.sortingOrder);
        foreach (Canvas canvas in canvases)
        foreach (Graphic graphic in canvas.GetComponentsInChildren<Graphic>().AsEnumerable().Reverse())
        {
            if (!graphic.raycastTarget || !graphic.enabled || !graphic.rectTransform.ScreenRect().Contains(point)) continue;
            bool clipped = false;
            for (Transform? up = graphic.transform; up != null && !clipped; up = up.parent)
                clipped = up.GetComponent<RectMask2D>() != null && !((RectTransform)up).ScreenRect().Contains(point);
            if (!clipped) yield return graphic;
        }
    }

    /// <summary>
    /// The first handler on the hit graphics or above them, topmost hit first.
    /// </summary>
    private static T? HandlerAt<T>(Vector2 point) where T : class
    {
        foreach (Graphic hit in HitsAt(point))
            for (Transform? up = hit.transform; up != null; up = up.parent)
                foreach (Component component in up.gameObject.Components)
                    if (component is T handler && component is Behaviour { isActiveAndEnabled: true }) return handler;
        return null;
    }

    /// <summary>
    /// A click goes to the UI element under the pointer that takes clicks, else to the large map.
    /// </summary>
    public static void Click(float x, float y)
    {
        PointerSteps.Enqueue(() =>
        {
            Vector2 point = new(x, y);
            // Unity's Input.mousePosition can only be read; this stub lets the host set it, so
            // code that reads the pointer during this frame sees the clicked point.
            Input.mousePosition = point;
            IPointerClickHandler? handler = HandlerAt<IPointerClickHandler>(point);
            if (handler != null) handler.OnPointerClick(new PointerEventData { position = point });
            else if (Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.OnMapLeftClick();
        });
        RunPointerSteps();
    }

    /// <summary>
    /// Begin, 15 moves and end, one a frame, to the drag handler under the starting point.
    /// </summary>
    public static void Drag(float x1, float y1, float x2, float y2)
    {
        const int steps = 15;
        Vector2 start = new(x1, y1);
        Vector2 end = new(x2, y2);
        IDragHandler? target = null;
        Vector2 last = start;
        PointerSteps.Enqueue(() =>
        {
            Input.mousePosition = start;
            target = HandlerAt<IDragHandler>(start);
            (target as IBeginDragHandler)?.OnBeginDrag(new PointerEventData { position = start });
        });
        for (int step = 1; step <= steps; step++)
        {
            Vector2 point = start + (end - start) * (step / (float)steps);
            PointerSteps.Enqueue(() =>
            {
                Input.mousePosition = point;
                target?.OnDrag(new PointerEventData { position = point, delta = point - last });
                last = point;
            });
        }
        PointerSteps.Enqueue(() => (target as IEndDragHandler)?.OnEndDrag(new PointerEventData { position = end }));
        RunPointerSteps();
    }

    /// <summary>
    /// The wheel over a scroll view scrolls it; the game reads the wheel for the map as well.
    /// </summary>
    public static void Scroll(float x, float y, float amount)
    {
        PointerSteps.Enqueue(() =>
        {
            Vector2 point = new(x, y);
            Input.mousePosition = point;
            // Input.mouseScrollDelta is read-only in Unity as well; here the host sets it so that
            // code reading the wheel this frame sees the amount.
            Input.mouseScrollDelta = new Vector2(0f, amount);
            HandlerAt<IScrollHandler>(point)?.OnScroll(new PointerEventData { position = point, scrollDelta = new Vector2(0f, amount) });
        });
        RunPointerSteps();
    }

    public static void Key(KeyCode key)
    {
        PointerSteps.Enqueue(() => Input.KeysDown.Add(key));
        RunPointerSteps();
    }

    private static ZDO? PortalNamed(string name) =>
        ZDOMan.instance.GetPortalList().FirstOrDefault(zdo => zdo.GetString(ZDOVars.s_tag) == name);

    /// <summary>
    /// The build piece, portals included, with that name.
    /// </summary>
    private static ZDO? Named(string name)
    {
        List<ZDO> all = new();
        ZDOMan.instance.FindSectorObjects(new Vector2i(0, 0), new SimulationDistance(100000, 0, false), all);
        return all.FirstOrDefault(zdo => zdo.GetString(ZDOVars.s_tag) == name &&
                                         ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Piece>() != null);
    }

    /// <summary>
    /// Walks the player to the object and waits, up to 10 s, until its instance is loaded.
    /// </summary>
    private static GameObject? WalkTo(ZDO zdo)
    {
        Player player = Player.m_localPlayer;
        player.transform.position = zdo.GetPosition();
        for (int frame = 0; frame < 300 && ZNetScene.instance.FindInstance(zdo.m_uid) == null; frame++) Advance(0f);
        return ZNetScene.instance.FindInstance(zdo.m_uid);
    }

    private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string ScreenText(RectTransform rect)
    {
        Rect area = rect.ScreenRect();
        return $"({Format(area.x)}, {Format(area.y)}, {Format(area.width)}, {Format(area.height)})";
    }

    /// <summary>
    /// Runs one command line and prints what it shows; false for quit.
    /// </summary>
    public static bool Run(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        Player player = Player.m_localPlayer;
        switch (words[0])
        {
            case "quit":
                return false;
            case "wait":
                Advance(Number(1));
                break;
            case "status":
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                System.Console.Out.WriteLine("position " + (player != null ? player.transform.position.ToString() : "none (dedicated server)"));
                System.Console.Out.WriteLine("map " + Minimap.instance.m_mode);
                System.Console.Out.WriteLine("teleporting " + (player != null && player.IsTeleporting()));
                CanvasGroup loading = Hud.instance.m_loadingScreen;
                System.Console.Out.WriteLine($"loading screen {loading.gameObject.activeSelf} alpha {Format(loading.alpha)}");
                System.Console.Out.WriteLine("logout point " + (profile.GetLogoutPoint()?.ToString() ?? "none"));
                System.Console.Out.WriteLine("PortalsUsed " + profile.GetStat(PlayerStatType.PortalsUsed));
                break;
            case "enter":
                ZDO? portal = PortalNamed(string.Join(" ", words.Skip(1)));
                GameObject? instance = portal != null ? WalkTo(portal) : null;
                if (instance == null)
                {
                    System.Console.Out.WriteLine("no such portal loaded");
                    break;
                }
                instance.GetComponentInChildren<TeleportWorldTrigger>().OnTriggerEnter(player.GetComponent<Collider>());
                Advance(0f);
                break;
            case "map":
                System.Console.Out.WriteLine("map " + Minimap.instance.m_mode);
                foreach (Minimap.PinData pin in Minimap.instance.Pins)
                    System.Console.Out.WriteLine($"pin \"{pin.m_name}\" at {pin.m_pos} screen " + Minimap.instance.WorldToScreenPoint(pin.m_pos));
                break;
            case "ui":
                PrintPanel();
                break;
            case "click":
                Click(Number(1), Number(2));
                break;
            case "drag":
                Drag(Number(1), Number(2), Number(3), Number(4));
                break;
            case "scroll":
                Scroll(Number(1), Number(2), Number(3));
                break;
            case "key":
                Key((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                break;
            case "die":
                player.OnDeath();
                Advance(0f);
                break;
            case "logout":
                Game.instance.GetPlayerProfile().SaveLogoutPoint();
                System.Console.Out.WriteLine("logout point " + Game.instance.GetPlayerProfile().GetLogoutPoint());
                break;
            case "carry":
                player.Inventory.Add(ObjectDB.instance.GetItemPrefab(words[1])!.GetComponent<ItemDrop>());
                break;
            case "drop":
                player.Inventory.RemoveAll(item => item.name == words[1]);
                break;
            case "build":
                Piece piece = ZNetScene.instance.GetPrefab(words[1])!.GetComponent<Piece>();
                Vector3 place = new(Number(3), ZoneSystem.instance.GetSolidHeight(new Vector3(Number(3), 0f, Number(4))), Number(4));
                player.transform.position = place + Vector3.forward * 2f;
                Advance(0f);
                player.PlacePiece(piece, place, Quaternion.identity).GetComponent<ZNetView>().GetZDO()!.Set(ZDOVars.s_tag, words[2]);
                Advance(0f);
                break;
            case "destroy":
                ZDO? target = Named(words[1]);
                GameObject? built = target != null ? WalkTo(target) : null;
                if (built == null)
                {
                    System.Console.Out.WriteLine("no such piece loaded");
                    break;
                }
                HashSet<GameObject> before = new(GameObject.All);
                built.GetComponent<Piece>().DropResources();
                ZNetScene.instance.Destroy(built.GetComponent<ZNetView>());
                foreach (ItemDrop drop in GameObject.All.Except(before).Select(go => go.GetComponent<ItemDrop>()).Where(d => d != null))
                    System.Console.Out.WriteLine($"dropped {Utils.GetPrefabName(drop.gameObject)} x{drop.m_stack}");
                break;
            case "recipe":
                Piece recipe = ObjectDB.instance.GetAllBuildPieces(true).First(p => p.name == words[1]);
                System.Console.Out.WriteLine(words[1] + ": " + string.Join(", ",
                    recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}")));
                break;
            case "rename":
                ZDO? renamed = PortalNamed(words[1]);
                renamed?.Set(ZDOVars.s_tag, words[2]);
                break;
            case "globalkey":
                if (words.Length > 2 && words[2] == "off") ZoneSystem.instance.RemoveGlobalKey(words[1]);
                else ZoneSystem.instance.SetGlobalKey(words[1], words.Length > 2 ? Number(2) : 0f);
                break;
            case "boss":
                RandEventSystem.instance.BossEvent = words[1] == "on" ? "boss" : null;
                break;
            case "ground":
                ZoneSystem.instance.SetGroundHeight(new Vector3(Number(1), 0f, Number(2)), Number(3));
                break;
            default:
                System.Console.Out.WriteLine("unknown command: " + words[0]);
                break;
        }
        return true;
    }

    /// <summary>
    /// The plugin's list panel as shown: its rect, title and count, each row's text and rect,
    /// the opacity slider and the Coordinates button.
    /// </summary>
    private static void PrintPanel()
    {
        RectTransform? panel = GameObject.All.FirstOrDefault(go => go.name == "GattBox2" && go.activeInHierarchy)?.transform as RectTransform;
        if (panel == null)
        {
            System.Console.Out.WriteLine("no panel");
            return;
        }
        TMP_Text[] header = panel.Find("Header")!.GetComponentsInChildren<TMP_Text>();
        System.Console.Out.WriteLine($"panel {ScreenText(panel)} title \"{header[0].text}\" count {header[1].text}");
        foreach (Transform row in panel.Find("Box/View/Content")!)
        {
            if (row.name != "Portal") continue;
            string coordinates = row.Find("coords")?.GetComponent<TMP_Text>().text ?? "";
            string name = row.Find("name")!.GetComponent<TMP_Text>().text.Replace("<noparse>", "").Replace("</noparse>", "");
            System.Console.Out.WriteLine($"row \"{name}\" {coordinates} {ScreenText((RectTransform)row)}");
        }
        Slider? slider = panel.Find("Opacity")?.GetComponent<Slider>();
        if (slider != null) System.Console.Out.WriteLine($"slider {Format(slider.value)} {ScreenText((RectTransform)slider.transform)}");
        Transform? coordinatesButton = panel.Find("Coordinates");
        if (coordinatesButton != null) System.Console.Out.WriteLine("Coordinates " + ScreenText((RectTransform)coordinatesButton));
        Transform? grip = panel.Find("Resize");
        if (grip != null) System.Console.Out.WriteLine("Resize " + ScreenText((RectTransform)grip));
    }
}
