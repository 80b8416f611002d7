/*
 * Turns the wood and stone portals into one network. Stepping into one parks the local player far
 * outside the world, opens the large map with portal pins and a draggable list, then moves the
 * player to the chosen portal, or back to the origin if any step fails. A per-trip Session moves
 * through the Phase values, driven each frame by Update, while Harmony patches freeze the parked
 * player's stats, motion and network reference point. The server decides each step: clients send
 * routed RPCs that carry the trip's nonce, and the server answers with portal snapshots, a parking
 * slot, a departure check, a destination authorization and a final check listing the build pieces
 * to wait for. Direct RPCs exchange a protocol number and the server's settings, and clients keep
 * vanilla portals until a matching server answers. The portal recipe is scaled by a multiplier,
 * and what each builder paid is stored on the portal so tearing it down refunds that amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VellaTra
{
    /// <summary>
    /// The plugin id also names the Harmony instance built in Awake. The soft dependency only makes
    /// the other plugin load first when it is installed, so Awake can look up its portal guard.
    /// </summary>
    [BepInPlugin(Guid, "Gátt", Version)]
    [BepInDependency("com.orianaventure.mod.WorldAdvancementProgression", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class PortalNetworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ZDO string key for the builder's payment: a base64 ZPackage holding a count and then one
        /// prefab name and amount pair per requirement. It is written once, when the portal first
        /// gets a creator, and read back by RefundResources.
        /// </summary>
        private const string PaidCostKey = "Portais.PaidResources.v1";

        public const string Guid = "br.com.melrimex.portalnetwork.multiplayer";
        public const string Version = "1.1.0";
        /// <summary>
        /// Bound in Awake. On the server, the multiplier, Enabled and SelectionTimeout entries are
        /// pushed to clients. A client follows the pushed copies (_remoteCostMultiplier and the
        /// others) rather than its own file.
        /// </summary>
        private ConfigEntry<float> _costMultiplier = null!;

        private ConfigEntry<bool> _enabled = null!;
        private ConfigEntry<float> _selectionTimeout = null!;
        private ConfigEntry<KeyboardShortcut> _portalMapKey = null!;
        private ConfigEntry<bool> _showPortalsOnMap = null!;
        /// <summary>
        /// Static handle the Harmony patch classes use to reach plugin state, since they are static
        /// nested types. It is null until Awake runs, which is why every patch guards against it.
        /// </summary>
        private static PortalNetworkPlugin? Instance;
        /// <summary>
        /// Prefix method of the other plugin's portal guard, found by type and method name in
        /// Awake. It stays null when that plugin or type is absent, and CanUse then skips the
        /// check.
        /// </summary>
        private static MethodInfo? _progressionPortalGuard;
        private GameObject? _spaceBackdrop;
        /// <summary>
        /// The local player's current trip, or null. Most patches compare its Player and Phase, so
        /// setting it to null at once releases every hold they apply.
        /// </summary>
        private Session? _session;
        /// <summary>
        /// Realtime at which the selection pins are next rebuilt from _serverPortals; RefreshPins
        /// sets it one second ahead.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Realtime of the next refresh snapshot request while selecting; Update sends one every
        /// second.
        /// </summary>
        private float _nextSelectionSnapshot;
        /// <summary>
        /// Ground height at the arrival point when the player landed, used to tell whether terrain
        /// rose afterwards.
        /// </summary>
        private float _arrivalInitialGround;
        private Vector3 _arrivalGroundWatchPoint;
        /// <summary>
        /// Realtime of the next browse snapshot request; RequestBrowseSnapshot sets it five seconds
        /// ahead.
        /// </summary>
        private float _nextBrowseRefresh;
        /// <summary>
        /// True while portal pins are shown on the regular large map outside a trip.
        /// </summary>
        private bool _browsePinsVisible;
        /// <summary>
        /// Set the first time CreateLocalZones throws, which turns off the extra zone preloading
        /// for the rest of the run.
        /// </summary>
        private bool _zoneBoostFailed;
        /// <summary>
        /// Game.m_noMap as it was before the trip. Selection forces the map on, and every way out
        /// of selection writes this value back.
        /// </summary>
        private bool _oldNoMap;

        /// <summary>
        /// Hello, HelloReply and State travel over a peer's direct ZRpc. The other nine are routed
        /// RPCs, and AuthenticatePortalRoutePatch checks the sender of all twelve by their stable
        /// hashes.
        /// </summary>
        private const string RpcHello = "MelrimexPortal2_Hello";
        private const string RpcHelloReply = "MelrimexPortal2_HelloReply";
        private const string RpcState = "MelrimexPortal2_State";
        private const string RpcSnapshot = "MelrimexPortal2_Snapshot";
        private const string RpcSnapshotReply = "MelrimexPortal2_SnapshotReply";
        private const string RpcDepart = "MelrimexPortal2_Depart";
        private const string RpcDepartReply = "MelrimexPortal2_DepartReply";
        private const string RpcComplete = "MelrimexPortal2_Complete";
        private const string RpcResolve = "MelrimexPortal2_Resolve";
        private const string RpcResolveReply = "MelrimexPortal2_ResolveReply";
        private const string RpcVerify = "MelrimexPortal2_Verify";
        private const string RpcVerifyReply = "MelrimexPortal2_VerifyReply";
        /// <summary>
        /// Written first in Hello and in every state package. A side that reads a different number
        /// ignores the message, so a client facing a mismatched server never sees support and keeps
        /// vanilla portals.
        /// </summary>
        private const int Protocol = 6;

        /// <summary>
        /// Routed RPC instance whose handlers are registered. A new instance means a new world
        /// connection and triggers the full reset in RegisterNetworkRpc.
        /// </summary>
        private ZRoutedRpc? _registeredRpc;
        /// <summary>
        /// Client only: true once the server has answered with a state package of the same
        /// protocol.
        /// </summary>
        private bool _remoteServerSupportsNetwork;
        /// <summary>
        /// Client only: the server's Enabled value from its last accepted state package.
        /// </summary>
        private bool _remoteNetworkEnabled;
        /// <summary>
        /// Server only: raised on each setting change and sent in state packages, so clients can
        /// drop an older package that arrives late.
        /// </summary>
        private int _stateRevision;
        /// <summary>
        /// Realtime of the next check of the config file's write time on the server.
        /// </summary>
        private float _nextConfigCheck;
        /// <summary>
        /// Last write time seen for the config file; a different time triggers a reload.
        /// </summary>
        private DateTime _configWriteTime;
        /// <summary>
        /// Realtime of the next Hello; clients repeat it every two seconds for as long as they are
        /// connected.
        /// </summary>
        private float _nextHello;
        /// <summary>
        /// Nonce of the latest browse snapshot request. A reply with any other nonce is ignored, so
        /// only the newest request fills the browse pins.
        /// </summary>
        private long _pendingBrowseNonce;

        private Sprite? _portalSprite;
        private ConfigEntry<Vector3> _portalListPosition = null!;
        private ConfigEntry<Vector2> _portalListSize = null!;
        private ConfigEntry<float> _listOpacity = null!;
        private ConfigEntry<bool> _showCoordinates = null!;
        private const string CanvasName = "GattCanvas";
        private const float RowHeight = 32f;
        private const float Inset = 12f;
        private Canvas? _canvas;
        private Image? _woodTemplate;
        private Image? _sunkenTemplate;
        private Image? _braidTemplate;
        private GameObject? _rowTemplate;
        private Scrollbar? _scrollbarTemplate;
        private TMP_FontAsset? _norse;
        private TMP_FontAsset? _serif;
        private Sprite? _resizeSprite;
        private RectTransform? _listPanel;
        /// <summary>
        /// Number of drags in progress on the list. While it is above zero the list isn't rebuilt,
        /// the map ignores clicks and scrolling, and the selection timer is paused.
        /// </summary>
        private int _rebuildBlockers;
        /// <summary>
        /// Realtime when the first of the overlapping drags began; EndInteraction credits the
        /// elapsed span back to the selection timer.
        /// </summary>
        private float _interactionStartedAt;

        /// <summary>
        /// Original anchors and offsets of the large-map rects that ExpandDestinationMap stretched.
        /// It is non-empty exactly while they are stretched.
        /// </summary>
        private readonly List<RectSnapshot> _mapLayout = new();
        /// <summary>
        /// Realtime when the local player was set. Enter ignores portals for five seconds after it,
        /// so a character loading inside a portal doesn't start a trip.
        /// </summary>
        private float _localPlayerStartedAt = float.NegativeInfinity;
        /// <summary>
        /// Until this realtime, portal triggers are ignored for the local player. Finish sets it
        /// two seconds ahead, so landing inside the destination portal's trigger doesn't start a
        /// new trip.
        /// </summary>
        private float _arrivalIgnoreUntil = float.NegativeInfinity;
        /// <summary>
        /// End of the three-second watch over the arrival ground; negative infinity means the watch
        /// is off.
        /// </summary>
        private float _arrivalGroundWatchUntil = float.NegativeInfinity;
        /// <summary>
        /// Client-side copy of the last accepted snapshot, keyed by portal id. Each accepted reply
        /// replaces it whole, and the pins, the list, Confirm and ProcessPendingPick all read it.
        /// </summary>
        private readonly Dictionary<ZDOID, PortalRecord> _serverPortals = new();
        /// <summary>
        /// Server only: one trip per sender peer id. A new entering request from the same peer
        /// overwrites that peer's entry.
        /// </summary>
        private readonly Dictionary<long, ServerTravel> _serverTravels = new();
        /// <summary>
        /// Server only: peers that sent a valid Hello; they receive a state push whenever a setting
        /// changes.
        /// </summary>
        private readonly HashSet<long> _networkClients = new();
        /// <summary>
        /// Starts at -1 so the server's first revision, 0, is accepted.
        /// </summary>
        private int _remoteStateRevision = -1;
        /// <summary>
        /// Defaults used until the server's state arrives: the plain recipe and a sixty-second
        /// selection limit.
        /// </summary>
        private float _remoteCostMultiplier = 1f;
        private float _remoteSelectionTimeout = 60f;
        /// <summary>
        /// Portal keys for the current world, in the order the user dragged them into. Keys not
        /// listed sort after these, by name.
        /// </summary>
        private readonly List<string> _order = new();
        /// <summary>
        /// World whose order is loaded. It starts as a one-character control string, so the first
        /// LoadOrder always sees a different world and reads the file.
        /// </summary>
        private string _orderWorld = "\0";
        /// <summary>
        /// Portal clicked in the list, handled on the next Update by ProcessPendingPick; ZDOID.None
        /// when nothing is waiting.
        /// </summary>
        private ZDOID _pendingPick = ZDOID.None;
        /// <summary>
        /// Scroll speed of the list, replaced by the recipe list's own speed once UiReady finds it.
        /// </summary>
        private float _scrollSensitivity = 300f;
        /// <summary>
        /// Key of the last built list. TickPanels rebuilds when it differs, and setting it to an
        /// empty string forces a rebuild.
        /// </summary>
        private string _panelSignature = "";
        /// <summary>
        /// Key of the row being dragged. A row click is ignored while it is set, and ClearRowDrag
        /// empties it a tenth of a second after the drag ends.
        /// </summary>
        private string _rowDragKey = "";

        private static readonly Color WarmText = new(1f, 0.86f, 0.55f);
        private static readonly Color PlainText = new(0.94f, 0.9f, 0.82f);
        private static readonly Color DimText = new(0.75f, 0.72f, 0.66f);
        private static readonly Color OnGold = new(1f, 0.78f, 0.3f);

        /// <summary>
        /// Trip order: Entering, Selecting, Authorizing, Preparing, Verifying. Verifying drops back
        /// to Preparing while the destination isn't ready, and Returning can follow any phase,
        /// ending at the origin or at a spawn point.
        /// </summary>
        private enum Phase
        {
            Entering,
            Selecting,
            Authorizing,
            Preparing,
            Verifying,
            Returning
        }

        /// <summary>
        /// Everything one trip needs. Enter creates it, and Finish, AbortForDeath or the loss check
        /// in Update clear it. It also keeps the player's Rigidbody settings so they can be
        /// restored when the trip ends.
        /// </summary>
        private sealed class Session
        {
            public Player Player = null!;
            /// <summary>
            /// Player's Rigidbody, made kinematic and without collisions during the trip;
            /// WasKinematic and WasDetectingCollisions hold the values to restore.
            /// </summary>
            public Rigidbody? Body;
            public bool WasKinematic;
            public bool WasDetectingCollisions;
            /// <summary>
            /// Origin portal id. It is left out of the pins and the list and sent to the server,
            /// which checks it stays live until authorization.
            /// </summary>
            public ZDOID Origin;
            /// <summary>
            /// Player position when entering, not the portal's position. Returns and the travel
            /// animation's start point use it.
            /// </summary>
            public Vector3 OriginPosition;
            /// <summary>
            /// Logout point held during the trip: the origin, or the spawn point once
            /// TryReturnFallback takes over. A death during the trip moves the player here.
            /// </summary>
            public Vector3 LogoutPosition;
            public Quaternion OriginRotation;
            /// <summary>
            /// Limbo point. It starts as the provisional ParkingFor slot and is replaced by the
            /// server's slot when the first snapshot arrives.
            /// </summary>
            public Vector3 ParkingPosition;
            /// <summary>
            /// Selected follows the user's clicks. Destination is fixed by Confirm and is the id
            /// sent to the server and checked in every later reply.
            /// </summary>
            public ZDOID Selected;
            public ZDOID Destination;
            /// <summary>
            /// Where the player is held from authorization or a return until the trip ends. It is
            /// raised to the floor as terrain loads.
            /// </summary>
            public Vector3 Arrival;
            public Quaternion ArrivalRotation;
            public Phase Phase;
            /// <summary>
            /// Realtime of the last phase change, read by every timeout. EndInteraction moves it
            /// forward by the length of a drag.
            /// </summary>
            public float PhaseStart;
            /// <summary>
            /// One-shot flags that keep the diagnostic log lines to one per trip.
            /// </summary>
            public bool OriginInactiveLogged;
            public bool OriginStillActiveWarned;
            public bool ForeignReferenceLogged;
            public float NextWaitLog;
            public float NextZoneBoost;
            /// <summary>
            /// DateTime ticks at entry. Every request and reply of the trip carries it, so replies
            /// from an earlier trip or from the browse map can't be taken for this one.
            /// </summary>
            public long Nonce;
            /// <summary>
            /// Set by the first snapshot reply. Selection can't open without it, since the server's
            /// parking slot and portal list both arrive there.
            /// </summary>
            public bool SnapshotReady;
            /// <summary>
            /// Set when the server confirms it sees the player's reference point at the parking
            /// slot and away from the origin.
            /// </summary>
            public bool DepartureConfirmed;
            public float NextDepartureCheck;
            /// <summary>
            /// True once the return has been redirected to a spawn point, so TryReturnFallback acts
            /// at most once.
            /// </summary>
            public bool UsingReturnFallback;
            /// <summary>
            /// Start of the first Preparing phase. It is kept across Verifying round trips, so the
            /// thirty-second limit covers the whole wait.
            /// </summary>
            public float PreparingStartedAt;
            /// <summary>
            /// Earliest realtime for the next verification request while the arrival is loaded but
            /// required objects may still be missing.
            /// </summary>
            public float NextVerificationAt;
            public string SelectedName = "";
            /// <summary>
            /// Objects the server listed around the destination, with their types; SupportsReady
            /// waits until each one is present locally.
            /// </summary>
            public readonly Dictionary<ZDOID, ZDO.ObjectType> RequiredSupports = new();
        }

        /// <summary>
        /// One portal from a snapshot. Name is the portal's tag and may be empty, in which case
        /// DisplayPortalName shows a fallback text.
        /// </summary>
        private sealed class PortalRecord
        {
            public ZDOID Id;
            public Vector3 Position;
            public Quaternion Rotation;
            public string Name = "";
        }

        /// <summary>
        /// Server's record of one trip. Destination and DestinationPosition are set at
        /// authorization and compared at verification, and LastSeen is refreshed by each request,
        /// so an entry unseen for 180 seconds expires.
        /// </summary>
        private sealed class ServerTravel
        {
            public long Nonce;
            public ZDOID Origin;
            public Vector3 OriginPosition;
            public Vector3 ParkingPosition;
            public ZDOID Destination;
            public Vector3 DestinationPosition;
            public float LastSeen;
        }

        /// <summary>
        /// object.MemberwiseClone is protected, so it is called through reflection to make shallow
        /// copies of requirements for refunds.
        /// </summary>
        private static readonly MethodInfo CloneResource =
            AccessTools.Method(typeof(object), "MemberwiseClone")!;

        /// <summary>
        /// Prefab hashes of the two portal pieces the network takes over; other portal prefabs keep
        /// their vanilla behaviour.
        /// </summary>
        private static readonly int WoodPortal = "portal_wood".GetStableHashCode();
        private static readonly int StonePortal = "portal_stone".GetStableHashCode();
        /// <summary>
        /// Private fields of Player and Character behind the teleport state and the fall tracking.
        /// They are set through reflection by SetTravelTarget, SetTravelFlag, Move and the arrival
        /// ground fix.
        /// </summary>
        private static readonly FieldInfo Teleporting = AccessTools.Field(typeof(Player), "m_teleporting");
        private static readonly FieldInfo DistantTeleport = AccessTools.Field(typeof(Player), "m_distantTeleport");
        private static readonly FieldInfo TeleportTimer = AccessTools.Field(typeof(Player), "m_teleportTimer");
        private static readonly FieldInfo TeleportTargetPos = AccessTools.Field(typeof(Player), "m_teleportTargetPos");
        private static readonly FieldInfo TeleportTargetRot = AccessTools.Field(typeof(Player), "m_teleportTargetRot");
        private static readonly FieldInfo TeleportFromPos = AccessTools.Field(typeof(Player), "m_teleportFromPos");
        private static readonly FieldInfo TeleportFromRot = AccessTools.Field(typeof(Player), "m_teleportFromRot");
        private static readonly FieldInfo MaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// Read only by PortalEffectDiagnosticPatch, which does nothing when either field is
        /// missing.
        /// </summary>
        private static readonly FieldInfo PortalHadTarget = AccessTools.Field(typeof(TeleportWorld), "m_hadTarget");
        private static readonly FieldInfo PortalEffectActive = AccessTools.Field(typeof(EffectFade), "m_active");
        /// <summary>
        /// Build queue and lock of the HeightmapBuilder, which PrioritizeTerrain uses to move one
        /// zone's build to the front.
        /// </summary>
        private static readonly FieldInfo TerrainQueue = AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild");
        private static readonly FieldInfo TerrainLock = AccessTools.Field(typeof(HeightmapBuilder), "m_lock");
        /// <summary>
        /// Private methods called through reflection: zone creation around the arrival,
        /// screen-to-map conversion, and the closest-pin search used for map clicks.
        /// </summary>
        private static readonly MethodInfo CreateLocalZones = AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly MethodInfo GetClosestPin = AccessTools.Method(typeof(Minimap), "GetClosestPin", new[] { typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// Brazilian Portuguese for each English message. Tr looks strings up by their English
        /// text, so a message changed at the call site but not here is shown in English.
        /// </summary>
        private static readonly Dictionary<string, string> PortugueseBrazil = new()
        {
            ["Portal network unavailable; returning"] = "Rede de portais indisponível; voltando",
            ["Select a destination portal"] = "Escolha o portal de destino",
            ["Unnamed portal"] = "Portal sem nome",
            ["Portals shown"] = "Portais visíveis",
            ["Portals hidden"] = "Portais ocultos",
            ["Destination portal is no longer available"] = "O portal de destino não está mais disponível",
            ["Origin was not released safely; returning"] = "A origem não foi liberada com segurança; voltando",
            ["Time to choose ran out"] = "Acabou o tempo para escolher",
            ["Server did not confirm the destination; returning"] = "O servidor não confirmou o destino; voltando",
            ["Destination did not load safely; returning"] = "O destino não carregou com segurança; voltando",
            ["Travel cancelled"] = "Viagem cancelada",
            ["Portal network disabled by the server; returning to origin"] = "Rede de portais desligada pelo servidor; voltando à origem",
            ["Invalid transit position"] = "Posição de trânsito inválida",
            ["Destination portal unavailable"] = "Portal de destino indisponível",
            ["Invalid destination reply"] = "Resposta de destino inválida",
            ["Invalid build piece list"] = "Lista de construções inválida",
            ["Portals"] = "Portais",
            ["Coordinates"] = "Coordenadas"
        };

        /// <summary>
        /// Records the cost only at the moment a portal first gets a creator, so reassigning an
        /// existing portal's creator keeps the recorded payment.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class RecordPortalCostPatch
        {
            private static void Prefix(Piece __instance, out bool __state)
            {
                // The state is true only for a portal piece that has no creator yet.
                __state = IsPortalPiece(__instance) && __instance.GetCreator() == 0L;
            }

            private static void Postfix(Piece __instance, bool __state)
            {
                // A portal that had no creator and now has one was just placed, so what was
                // charged is recorded.
                if (__state && __instance.GetCreator() != 0L)
                    Instance?.RecordPaidResources(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class RefundPortalCostPatch
        {
            /// <summary>
            /// Runs after other prefixes, so the method body sees the refund array no matter what
            /// earlier prefixes did.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Piece __instance, out Piece.Requirement[]? __state)
            {
                __state = null;
                if (Instance == null || !IsPortalPiece(__instance)) return;
                Piece.Requirement[] refund = Instance.RefundResources(__instance);
                // The piece's own array is kept so the Finalizer can put it back.
                __state = __instance.m_resources;
                __instance.m_resources = refund;
            }

            /// <summary>
            /// A finalizer runs whether DropResources finishes or throws, so the swapped array is
            /// always restored. Returning __exception passes any exception on unchanged.
            /// </summary>
            private static Exception? Finalizer(Piece __instance, Piece.Requirement[]? __state, Exception? __exception)
            {
                if (__state != null) __instance.m_resources = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
        private static class EnterPatch
        {
            /// <summary>
            /// Takes over a portal trigger only for the local player stepping into a wood or stone
            /// portal while the server supports the network; everything else falls through to
            /// vanilla.
            /// </summary>
            private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
            {
                Player? player = colliderIn.GetComponent<Player>();
                if (player == null || player != Player.m_localPlayer) return true;
                // The two seconds after an arrival swallow the trigger even before the network
                // check, so the player doesn't bounce straight back out of the destination portal.
                if (Instance != null && Time.realtimeSinceStartup < Instance._arrivalIgnoreUntil) return false;
                if (Instance == null || !Instance.ServerSupportsNetwork) return true;
                TeleportWorld? portal = __instance.GetComponentInParent<TeleportWorld>();
                if (portal == null || !IsVanillaPortal(portal.GetComponent<ZNetView>()?.GetZDO())) return true;
                // Returning false skips the vanilla trigger, so the vanilla teleport never starts
                // for these portals.
                Instance.Enter(player, portal);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        private static class PlayerStartPatch
        {
            /// <summary>
            /// Marks when the local character appeared, for the five-second entry delay in Enter.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && Instance != null)
                    Instance._localPlayerStartedAt = Time.realtimeSinceStartup;
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class TransitDeathPatch
        {
            /// <summary>
            /// Runs before the death is handled, so AbortForDeath can move the player back to the
            /// logout position first and the death happens there.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                Instance?.AbortForDeath(__instance);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
        private static class HaveTargetPatch
        {
            /// <summary>
            /// Reports a target for every network portal, so portals need no matching tag pair to
            /// count as linked.
            /// </summary>
            private static bool Prefix(TeleportWorld __instance, ref bool __result)
            {
                if (Instance == null || !Instance.ServerSupportsNetwork) return true;
                if (!IsVanillaPortal(__instance.GetComponent<ZNetView>()?.GetZDO())) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        private static class TargetFoundPatch
        {
            /// <summary>
            /// Same as HaveTargetPatch, for the check that decides whether the portal's effect
            /// shows a found target.
            /// </summary>
            private static bool Prefix(TeleportWorld __instance, ref bool __result)
            {
                if (Instance == null || !Instance.ServerSupportsNetwork) return true;
                if (!IsVanillaPortal(__instance.GetComponent<ZNetView>()?.GetZDO())) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        private static class PortalEffectDiagnosticPatch
        {
            private static void Postfix(TeleportWorld __instance)
            {
                // Diagnostic only: it needs both reflected fields and a target-found effect, and
                // it looks only at portals within eight metres of the local player.
                if (Instance == null || Player.m_localPlayer == null || PortalHadTarget == null ||
                    PortalEffectActive == null || __instance.m_target_found == null) return;
                ZDO? zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (!IsVanillaPortal(zdo)) return;
                if (Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) > 8f) return;
                bool active = (bool)PortalEffectActive.GetValue(__instance.m_target_found);
                // Logs only changes. The first sighting of a portal just stores its state.
                if (Instance._observedPortalEffects.TryGetValue(zdo!.m_uid, out bool previous) && previous != active)
                    Instance.Logger.LogDebug($"Portal effect {zdo.m_uid} changed to {active}; target=" +
                                             PortalHadTarget.GetValue(__instance) + "; connection=" +
                                             zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                Instance._observedPortalEffects[zdo.m_uid] = active;
            }
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })]
        private static class PersistPortalNamePatch
        {
            private static void Postfix(ZDO __instance, int hash)
            {
                // Server only, and only writes of the tag or tag-author string on a network
                // portal. These mark the portal list dirty, so a renamed portal is picked up for
                // saving.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                if (hash != ZDOVars.s_tag && hash != ZDOVars.s_tagauthor) return;
                if (!IsVanillaPortal(__instance)) return;
                ZDOMan.instance.SetDirtyPortals();
                if (hash == ZDOVars.s_tag)
                    Instance?.Logger.LogDebug("Portal name marked for saving: " + __instance.m_uid);
            }
        }

        [HarmonyPatch(typeof(SEMan), "Update")]
        private static class PauseTransitStatusEffectsPatch
        {
            /// <summary>
            /// Freezes status effects for the player in transit; every other character runs
            /// normally.
            /// </summary>
            private static bool Prefix(Character ___m_character)
            {
                Session? session = Instance?._session;
                return session == null || session.Player != ___m_character;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
        private static class PauseTransitRegenPatch
        {
            // Skips stat updates, so stamina and health don't regenerate or drain while the player
            // is parked or waiting.
            private static bool Prefix(Player __instance)
            {
                return Instance?._session?.Player != __instance;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateSmoke")]
        private static class HoldTransitSmokeEnvironmentPatch
        {
            /// <summary>
            /// Skips smoke handling for the parked player, whose surroundings at the parking slot
            /// don't reflect the real world.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return Instance?._session?.Player != __instance;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class HoldTravelPatch
        {
            /// <summary>
            /// The travel sets m_teleporting itself; skipping the vanilla update stops the game's
            /// own teleport logic from acting on that flag and its target fields.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                return Instance?._session?.Player != __instance;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class HoldTransitMotionPatch
        {
            /// <summary>
            /// Keeps the parked or waiting body from moving under its own motion code; Move sets
            /// its position directly instead.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return Instance?._session?.Player != __instance;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateBiome")]
        private static class IgnoreTransitBiomePatch
        {
            /// <summary>
            /// Skips biome tracking, so the limbo coordinates don't count as visiting a biome.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                return Instance?._session?.Player != __instance;
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetReferencePosition))]
        private static class HoldTravelReferencePatch
        {
            /// <summary>
            /// Pins the network reference point for the whole trip: at the parking slot through
            /// Authorizing, at Arrival from Preparing on. Any other call that moves it more than
            /// one metre is overridden.
            /// </summary>
            private static void Prefix(ref Vector3 pos)
            {
                Session? session = Instance?._session;
                if (session == null) return;
                Vector3 held = session.Phase is Phase.Entering or Phase.Selecting or Phase.Authorizing
                    ? session.ParkingPosition
                    : session.Arrival;
                // Squared distance up to 1, so a position within one metre of the held point
                // passes as it is.
                if ((pos - held).sqrMagnitude <= 1f) return;
                if (!session.ForeignReferenceLogged)
                {
                    session.ForeignReferenceLogged = true;
                    // Skips this prefix's frame and the patched method's frame to name the code
                    // that asked for the move, logged once per trip.
                    StackFrame? frame = new StackTrace(2, false).GetFrame(0);
                    string caller = frame?.GetMethod()?.DeclaringType?.FullName ?? "unknown";
                    Instance!.Logger.LogDebug("Network reference pulled to " + pos + " by " + caller + " during " +
                                              session.Phase + "; kept at " + held);
                }
                pos = held;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyPriority(Priority.First)]
        private static class PreserveTravellingPlayerPatch
        {
            /// <summary>
            /// Adds the travelling player's own ZDO to the near-object list, so the scene doesn't
            /// remove the player's instance while the ZDO sits far from the loaded area. It runs
            /// first, before other prefixes see the list.
            /// </summary>
            private static void Prefix(List<ZDO> currentNearObjects)
            {
                Session? session = Instance?._session;
                if (session == null || session.Player == null) return;
                ZDO? zdo = session.Player.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null || currentNearObjects.Contains(zdo)) return;
                currentNearObjects.Add(zdo);
                Instance!.Logger.LogDebug("Keeping player in transit in the scene; player=" +
                                          session.Player.transform.position + "; ZDO=" + zdo.GetPosition() +
                                          "; reference=" + ZNet.instance.GetReferencePosition());
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class MapClickPatch
        {
            private static bool Prefix(Minimap __instance)
            {
                if (Instance?._session?.Phase != Phase.Selecting) return true;
                // Clicks over the list are swallowed so they don't also pick a pin behind it.
                if (Instance.PointerOverPanel()) return false;
                // One click picks the nearest pin and travels at once. When no pin is near,
                // Selected stays None and Confirm does nothing.
                Instance.SelectAtPointer(__instance);
                Instance.Confirm();
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class BrowsePortalPinsPatch
        {
            /// <summary>
            /// Runs the toggle only on the large map outside a trip, when the configured key is
            /// pressed.
            /// </summary>
            private static void Prefix(Minimap __instance)
            {
                if (Instance == null || __instance.m_mode != Minimap.MapMode.Large || Instance._session != null ||
                    Player.m_localPlayer == null || !Instance._portalMapKey.Value.IsDown()) return;
                // Ignores the key while chat, the console, a text input, the menu or the inventory
                // has it.
                if ((Chat.instance == null || !Chat.instance.HasFocus()) && !global::Console.IsVisible() &&
                    !TextInput.IsVisible() && !Menu.IsActive() && !InventoryGui.IsVisible())
                    Instance.ToggleBrowsePins();
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static class KeepMapOpenPatch
        {
            /// <summary>
            /// While selecting, any switch away from the large map cancels the trip and is blocked.
            /// BeginReturn and Confirm change Phase before calling SetMapMode themselves, so their
            /// own calls pass.
            /// </summary>
            private static bool Prefix(Minimap.MapMode mode)
            {
                if (Instance?._session?.Phase != Phase.Selecting || mode == Minimap.MapMode.Large) return true;
                Instance.BeginReturn("Travel cancelled");
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        private static class LimboExplorationPatch
        {
            /// <summary>
            /// No map exploration while parked in limbo, so the parking area is never revealed.
            /// </summary>
            private static bool Prefix()
            {
                Session? session = Instance?._session;
                return session == null || !(session.Phase is Phase.Entering or Phase.Selecting);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class LoadingScreenPatch
        {
            /// <summary>
            /// Hides the loading screen after each vanilla update while selecting, so the map stays
            /// visible.
            /// </summary>
            private static void Postfix(Hud __instance)
            {
                if (Instance?._session?.Phase == Phase.Selecting)
                    __instance.m_loadingScreen.gameObject.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPriority(Priority.Last)]
        private static class RecipePatch
        {
            /// <summary>
            /// Runs after other Game.Start postfixes, once ObjectDB holds the build pieces.
            /// </summary>
            private static void Postfix()
            {
                Instance?.ApplyRecipeMultiplier();
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
        private static class SafeLogoutPatch
        {
            /// <summary>
            /// During a trip, the logout point saved is the session's LogoutPosition instead of the
            /// limbo position, so logging out mid-trip resumes at the origin or the fallback spawn.
            /// </summary>
            private static bool Prefix(PlayerProfile __instance)
            {
                Session? session = Instance?._session;
                if (session == null) return true;
                __instance.SetLogoutPoint(session.LogoutPosition);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RpcRegistrationPatch
        {
            /// <summary>
            /// ZNetScene wakes with each world, when a new ZRoutedRpc instance exists;
            /// RegisterNetworkRpc binds the routed handlers to it.
            /// </summary>
            private static void Postfix()
            {
                Instance?.RegisterNetworkRpc();
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class DirectConnectionPatch
        {
            /// <summary>
            /// Each new peer connection gets the direct Hello and state handlers.
            /// </summary>
            private static void Postfix(ZNetPeer peer)
            {
                Instance?.RegisterDirectRpc(peer);
            }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static class AuthenticatePortalRoutePatch
        {
            /// <summary>
            /// Stable hashes of all twelve RPC names, the only methods this filter judges.
            /// </summary>
            private static readonly HashSet<int> Methods = new(new[]
            {
                RpcHello, RpcHelloReply, RpcState, RpcSnapshot, RpcSnapshotReply, RpcDepart, RpcDepartReply,
                RpcComplete, RpcResolve, RpcResolveReply, RpcVerify, RpcVerifyReply
            }.Select(name => name.GetStableHashCode()));

            private static bool Prefix(ZRpc rpc, ZPackage pkg)
            {
                if (ZNet.instance == null) return true;
                // Peeks at the routed header to read the claimed sender and the method hash, then
                // rewinds.
                int start = pkg.GetPos();
                long sender;
                int method;
                try
                {
                    // The longs before and after the sender and the target ZDOID are skipped; only
                    // the sender and the method hash are used.
                    pkg.ReadLong();
                    sender = pkg.ReadLong();
                    pkg.ReadLong();
                    pkg.ReadZDOID();
                    method = pkg.ReadInt();
                }
                catch (Exception)
                {
                    // A header that can't be read is left to vanilla handling.
                    return true;
                }
                finally
                {
                    // Rewinding is needed even on success, because the original method reads the
                    // package from the same start.
                    pkg.SetPos(start);
                }
                if (!Methods.Contains(method)) return true;
                // On the server, a portal RPC passes only when the connection it arrived on
                // belongs to a ready peer whose id equals the claimed sender.
                if (ZNet.instance.IsServer())
                {
                    ZNetPeer? peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc && p.IsReady());
                    return peer != null && peer.m_uid == sender;
                }
                // On a client, a portal RPC passes only when it came over the server connection
                // and names the server as sender. All other portal RPCs are dropped.
                if (rpc == ZNet.instance.GetServerRPC() && Instance != null) return Instance.IsServerReply(sender);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        private static class PanelScrollWheelPatch
        {
            /// <summary>
            /// While the pointer is over the list or a drag is running, game code reading the wheel
            /// through ZInput sees zero, so the map doesn't zoom while the list scrolls.
            /// </summary>
            private static void Postfix(ref float __result)
            {
                if (Instance != null && Instance.PointerOverPanel()) __result = 0f;
            }
        }

        private static bool IsPortalPiece(Piece piece)
        {
            // Matches by prefab name, so clones of either portal prefab count too.
            return piece != null && (Utils.GetPrefabName(piece.gameObject) == "portal_wood" ||
                   Utils.GetPrefabName(piece.gameObject) == "portal_stone");
        }

        /// <summary>
        /// Writes the payment record for a freshly placed portal.
        /// </summary>
        private void RecordPaidResources(Piece piece)
        {
            ZNetView? view = piece.GetComponent<ZNetView>();
            // Only the owner of a valid ZDO writes, so the record is written on one machine.
            ZDO? zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            // An existing record is never replaced, so later creator changes keep the first
            // payment.
            if (zdo == null || zdo.GetString(PaidCostKey, "") != "") return;
            // Under the free-build key or the no-cost cheat nothing was charged, so every amount
            // is stored as zero and a teardown refunds nothing.
            bool free = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) ||
                        (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat());
            ZPackage package = new();
            // Requirements with no item are left out; the count written first matches the pairs
            // that follow.
            Piece.Requirement[] resources = piece.m_resources.Where(r => r.m_resItem != null).ToArray();
            package.Write(resources.Length);
            foreach (Piece.Requirement resource in resources)
            {
                package.Write(Utils.GetPrefabName(resource.m_resItem.gameObject));
                package.Write(free ? 0 : resource.m_amount);
            }
            zdo.Set(PaidCostKey, Convert.ToBase64String(package.GetArray()));
        }

        /// <summary>
        /// Amount to refund for a requirement with no payment record: the prefab's recipe amount
        /// before the multiplier. For example, a base of 20 scaled by 2 to 40 refunds 20.
        /// </summary>
        private int BaseResourceAmount(Piece piece, Piece.Requirement resource)
        {
            Piece? prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(piece.gameObject))?.GetComponent<Piece>();
            Piece.Requirement? baseline = prefab?.m_resources.FirstOrDefault(r => r.m_resItem == resource.m_resItem);
            // Looks up the prefab's requirement for the same item. If ApplyRecipeMultiplier
            // recorded its pre-multiplier amount, that amount is used; otherwise the current one.
            if (baseline != null) return _baseCosts.TryGetValue(baseline, out int amount) ? amount : baseline.m_amount;
            // If the prefab has no matching requirement, the piece's own requirement is used the
            // same way.
            return _baseCosts.TryGetValue(resource, out int copiedAmount) ? copiedAmount : resource.m_amount;
        }

        /// <summary>
        /// Builds the array DropResources works from: the stored payment where there is one, the
        /// base recipe elsewhere.
        /// </summary>
        private Piece.Requirement[] RefundResources(Piece piece)
        {
            Dictionary<string, int> paid = new();
            string stored = piece.GetComponent<ZNetView>()?.GetZDO()?.GetString(PaidCostKey, "") ?? "";
            if (stored != "")
            {
                try
                {
                    ZPackage package = new(Convert.FromBase64String(stored));
                    int count = package.ReadInt();
                    // Decoding rejects a count outside 0 to 32 and an amount outside 0 to 100000.
                    // A duplicate prefab name makes Add throw.
                    if (count < 0 || count > 32) throw new FormatException("Invalid portal resource count");
                    for (int i = 0; i < count; i++)
                    {
                        string prefab = package.ReadString();
                        int amount = package.ReadInt();
                        if (amount < 0 || amount > 100000) throw new FormatException("Invalid portal resource amount");
                        paid.Add(prefab, amount);
                    }
                }
                catch (Exception e)
                {
                    // Any decoding error drops the whole record, so no refund mixes stored and
                    // base amounts.
                    paid.Clear();
                    Logger.LogWarning("Invalid stored portal materials; using base recipe: " + e.Message);
                }
            }

            // Returns one entry per requirement of the piece, in the same order, with only
            // m_amount changed.
            return piece.m_resources.Select(resource =>
            {
                // A shallow copy, so writing m_amount leaves the piece's own requirement objects,
                // and the recipe built from them, untouched.
                Piece.Requirement requirement = (Piece.Requirement)CloneResource.Invoke(resource, null)!;
                // Items are matched by prefab name. An item missing from the record, such as one
                // added to the recipe later, gets its base amount.
                if (resource.m_resItem != null)
                    requirement.m_amount = paid.TryGetValue(Utils.GetPrefabName(resource.m_resItem.gameObject), out int paidAmount)
                        ? paidAmount
                        : BaseResourceAmount(piece, resource);
                return requirement;
            }).ToArray();
        }

        /// <summary>
        /// Binds settings, finds the optional guard, and patches each nested patch class. Patches
        /// need Instance, so it is set first.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Changing Enabled, the multiplier or the timeout calls OnNetworkSettingChanged, which
            // only acts on the server.
            _enabled = Config.Bind("General", "Enabled", true,
                "Enables the portal network. In multiplayer only the server value controls the clients. Disabling restores vanilla behaviour and safely returns players in transit.");
            _enabled.SettingChanged += (_, __) => OnNetworkSettingChanged();
            // The guard is looked up by type name inside the other plugin's assembly, so nothing
            // breaks when that plugin is missing.
            if (Chainloader.PluginInfos.TryGetValue("com.orianaventure.mod.WorldAdvancementProgression", out PluginInfo? progression))
            {
                Type? guardType = progression.Instance.GetType().Assembly.GetTypes()
                    .FirstOrDefault(type => type.Name == "Patch_TeleportWorld_Teleport");
                _progressionPortalGuard = guardType == null ? null : AccessTools.Method(guardType, "Prefix");
            }
            _costMultiplier = Config.Bind("Balance", "PortalCostMultiplier", 1f,
                new ConfigDescription("Multiplier for the portal build recipe. Amounts are rounded up.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _costMultiplier.SettingChanged += (_, __) => OnNetworkSettingChanged();
            _selectionTimeout = Config.Bind("General", "SelectionTimeout", 60f, new ConfigDescription(
                "Seconds to pick a destination in the limbo before returning to the origin. 0 = no limit. In multiplayer the server value is used.",
                new AcceptableValueRange<float>(0f, 600f)));
            _selectionTimeout.SettingChanged += (_, __) => OnNetworkSettingChanged();
            _portalMapKey = Config.Bind("Map", "PortalMarkersKey", new KeyboardShortcut(KeyCode.P),
                "Key to hide or show the portals on the regular map.");
            _showPortalsOnMap = Config.Bind("Map", "ShowPortals", true,
                "Portals show on the regular map when it opens. The key above switches this, and the choice is kept.");
            BindUiConfig();
            // Each patch class is applied alone, so one patch failing against a changed game
            // method is logged and the others still load.
            Harmony harmony = new(Guid);
            foreach (Type type in typeof(PortalNetworkPlugin).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Nested types without the HarmonyPatch attribute, such as Session or the UI
                // components, are skipped.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError($"Patch {type.Name} failed: {e.GetBaseException().Message}"); }
            }
            Logger.LogInfo("Loaded. Clients without the mod use vanilla portals.");
        }

        private static bool IsVanillaPortal(ZDO? zdo)
        {
            return zdo != null && (zdo.GetPrefab() == WoodPortal || zdo.GetPrefab() == StonePortal);
        }

        /// <summary>
        /// Resolves an id to a wood or stone portal ZDO that is also in the manager's portal list;
        /// a destroyed or stale id gives null.
        /// </summary>
        private static ZDO? GetLivePortal(ZDOID id)
        {
            if (ZDOMan.instance == null || id == ZDOID.None) return null;
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (!IsVanillaPortal(zdo)) return null;
            return ZDOMan.instance.GetPortalList().Contains(zdo!) ? zdo : null;
        }

        private static bool CanUse(Player player, TeleportWorld portal)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null) return false;
            // The guard is called with the player as its only argument. Only a false result
            // blocks; a null or non-bool result lets the player through.
            if (_progressionPortalGuard != null && _progressionPortalGuard.Invoke(null, new object[] { player }) is
                    bool progressionAllowed && !progressionAllowed)
                return false;
            // The same global-key checks as vanilla portals, with the vanilla message keys.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) &&
                (RandEventSystem.instance.GetBossEvent() != null ||
                 ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float bosses) && bosses > 0f))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return false;
            }

            // Item restrictions follow the portal's own m_allowAllItems flag.
            if (!player.IsTeleportable(portal.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a trip: freezes the body, hides the player at a provisional parking slot and asks
        /// the server for a slot and the portal list. From here Update drives the Entering phase.
        /// </summary>
        private void Enter(Player player, TeleportWorld portal)
        {
            // Any active trip, a running vanilla teleport or a missing map stops entry, so at most
            // one Session exists.
            if (!ServerSupportsNetwork || _session != null || player.IsTeleporting() || Minimap.instance == null) return;
            if (Time.realtimeSinceStartup - _localPlayerStartedAt < 5f)
            {
                Logger.LogDebug("Portal entry ignored while the character is loading");
                return;
            }
            if (Time.realtimeSinceStartup < _arrivalIgnoreUntil) return;
            ZDO? originZdo = portal.GetComponent<ZNetView>()?.GetZDO();
            if (!IsVanillaPortal(originZdo) || !CanUse(player, portal)) return;

            // Origin, logout point and rotation are taken from the player, not the portal, so a
            // return puts the player back where they stepped in.
            Session session = new()
            {
                Player = player,
                Origin = originZdo!.m_uid,
                OriginPosition = player.transform.position,
                LogoutPosition = player.transform.position,
                OriginRotation = player.transform.rotation,
                ParkingPosition = ParkingFor(player),
                Phase = Phase.Entering,
                PhaseStart = Time.realtimeSinceStartup,
                Nonce = DateTime.UtcNow.Ticks,
                Body = player.GetComponent<Rigidbody>()
            };
            // Zeroes velocity only on a body that isn't already kinematic, then makes it kinematic
            // without collisions; Finish and AbortForDeath restore both saved flags.
            if (session.Body != null)
            {
                session.WasKinematic = session.Body.isKinematic;
                session.WasDetectingCollisions = session.Body.detectCollisions;
                if (!session.Body.isKinematic) session.Body.linearVelocity = Vector3.zero;
                session.Body.isKinematic = true;
                session.Body.detectCollisions = false;
            }
            // Saved before anything can change the map flag, so every exit restores the world's
            // own setting.
            _oldNoMap = Game.m_noMap;
            // The session must exist before Move, so HoldTravelReferencePatch already holds the
            // reference point at the parking slot.
            _session = session;
            SetTravelTarget(session, session.ParkingPosition, session.OriginRotation);
            // Logout point set to the origin right away, so a disconnect from limbo comes back
            // there.
            Game.instance?.GetPlayerProfile()?.SetLogoutPoint(session.LogoutPosition);
            SetTravelFlag(player, true);
            // Moves to the provisional slot at once. OnSnapshotReply later moves the player to the
            // server's slot.
            Move(session, session.ParkingPosition, session.OriginRotation);
            // The request names the origin, which asks the server for a parking slot as well as
            // the portal list.
            RequestPortalSnapshot(session);
            Logger.LogDebug("Entry animation started at origin " + originZdo.m_uid + "; limbo=" + session.ParkingPosition);
        }

        /// <summary>
        /// Switches to Selecting and shows the large map with pins. Without a snapshot it returns
        /// instead.
        /// </summary>
        private void OpenDestinationMap(Session session)
        {
            if (Minimap.instance == null || !session.SnapshotReady)
            {
                BeginReturn("Portal network unavailable; returning");
                return;
            }
            session.Phase = Phase.Selecting;
            session.PhaseStart = Time.realtimeSinceStartup;
            // Teleport flags are cleared while the player chooses, and set again by Confirm or
            // BeginReturn.
            SetTravelFlag(session.Player, false);
            // The map is forced on even in worlds without one; ClearPins' callers restore
            // _oldNoMap.
            Game.m_noMap = false;
            ExpandDestinationMap();
            ShowSpaceBackdrop();
            // ShowPointOnMap opens the large map centred on where the player stepped in.
            Minimap.instance.ShowPointOnMap(session.OriginPosition);
            HideTravelScreen();
            RefreshPins();
            // Asks for a fresh snapshot on the first Selecting frame.
            _nextSelectionSnapshot = Time.realtimeSinceStartup;
            session.Player.Message(MessageHud.MessageType.Center, Tr("Select a destination portal"));
            Logger.LogDebug(
                $"Destination map opened; map={Minimap.instance.m_mode}; portals={_pins.Count}");
        }

        /// <summary>
        /// Writes the private teleport target and source fields. The source is always the origin,
        /// while the target follows the current step.
        /// </summary>
        private static void SetTravelTarget(Session session, Vector3 position, Quaternion rotation)
        {
            TeleportTargetPos?.SetValue(session.Player, position);
            TeleportTargetRot?.SetValue(session.Player, rotation);
            TeleportFromPos?.SetValue(session.Player, session.OriginPosition);
            TeleportFromRot?.SetValue(session.Player, session.OriginRotation);
        }

        /// <summary>
        /// Sets or clears both teleport flags and zeroes the timer, so each phase starts its travel
        /// state fresh.
        /// </summary>
        private static void SetTravelFlag(Player player, bool active)
        {
            Teleporting.SetValue(player, active);
            DistantTeleport.SetValue(player, active);
            TeleportTimer.SetValue(player, 0f);
        }

        /// <summary>
        /// Slot grid: 64 columns 512 m apart, starting at x and z 12000, all at height 1000. For
        /// example, slot 130 is column 2, row 2, giving (13024, 1000, 13024).
        /// </summary>
        private static Vector3 ParkingSlot(int slot)
        {
            return new Vector3(12000f + (slot % 64) * 512f, 1000f, 12000f + (slot / 64) * 512f);
        }

        /// <summary>
        /// Provisional slot used before the server answers. The id is scrambled with shifts, xors
        /// and a multiply, then reduced to slots 1024 to 4095, which lie in rows 16 to 63. Server
        /// slots lie in rows 0 to 15, so the two ranges never meet.
        /// </summary>
        private static Vector3 ParkingFor(Player player)
        {
            ulong mixed = (ulong)player.GetPlayerID();
            mixed ^= mixed >> 33;
            mixed *= 0xff51afd7ed558ccdUL;
            mixed ^= mixed >> 33;
            return ParkingSlot(1024 + (int)(mixed % 3072UL));
        }

        /// <summary>
        /// Scales every wood and stone portal requirement from its recorded base amount. The first
        /// call records the bases in _baseCosts, so later calls with a new multiplier never
        /// compound.
        /// </summary>
        private void ApplyRecipeMultiplier()
        {
            if (ObjectDB.instance == null) return;
            float configuredMultiplier = EffectiveCostMultiplier;
            foreach (Piece piece in ObjectDB.instance.GetAllBuildPieces(true))
            {
                string name = Utils.GetPrefabName(piece.gameObject);
                if (name != "portal_wood" && name != "portal_stone") continue;
                foreach (Piece.Requirement resource in piece.m_resources)
                {
                    if (!_baseCosts.TryGetValue(resource, out int baseAmount))
                    {
                        baseAmount = resource.m_amount;
                        _baseCosts.Add(resource, baseAmount);
                    }
                    // A multiplier of exactly 1 restores the base; any other rounds up with a
                    // minimum of 1. For example, 20 × 1.25 = 25, 3 × 0.1 becomes 1, and 10 × 0.15
                    // becomes 2.
                    resource.m_amount = configuredMultiplier == 1f ? baseAmount :
                        Mathf.Max(1, Mathf.CeilToInt(baseAmount * configuredMultiplier));
                }
            }
        }

        /// <summary>
        /// Places the player at once: ZDO, teleport target, transform, fall tracking, body and
        /// network reference point together. A player without a ZDO is left where it is.
        /// </summary>
        private static void Move(Session session, Vector3 position, Quaternion rotation)
        {
            ZDO? playerZdo = session.Player.GetComponent<ZNetView>()?.GetZDO();
            if (playerZdo == null) return;
            playerZdo.SetPosition(position);
            SetTravelTarget(session, position, rotation);
            session.Player.transform.SetPositionAndRotation(position, rotation);
            // Sets the recorded peak air altitude to the new height, so the move to or from height
            // 1000 isn't counted as a fall.
            MaxAirAltitude.SetValue(session.Player, position.y);
            if (session.Body != null)
            {
                session.Body.position = position;
                session.Body.rotation = rotation;
                if (!session.Body.isKinematic) session.Body.linearVelocity = Vector3.zero;
            }
            // This call goes through HoldTravelReferencePatch, so callers set Phase,
            // ParkingPosition or Arrival before calling Move, or the patch pulls the point back.
            ZNet.instance.SetReferencePosition(position);
        }

        /// <summary>
        /// Selection pins mapped to their portal ids; they exist only while selecting.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, ZDOID> _pins = new();
        /// <summary>
        /// Browse pins on the regular map, keyed by portal id.
        /// </summary>
        private readonly Dictionary<ZDOID, Minimap.PinData> _browsePins = new();
        /// <summary>
        /// Last effect state seen per portal, for the diagnostic patch.
        /// </summary>
        private readonly Dictionary<ZDOID, bool> _observedPortalEffects = new();
        /// <summary>
        /// Pre-multiplier amounts, keyed by the requirement objects of the build pieces.
        /// </summary>
        private readonly Dictionary<Piece.Requirement, int> _baseCosts = new();

        /// <summary>
        /// Brings the selection pins in line with _serverPortals and drops a selection whose portal
        /// vanished. Update calls it every second.
        /// </summary>
        private void RefreshPins()
        {
            if (_session == null || Minimap.instance == null) return;
            foreach (KeyValuePair<Minimap.PinData, ZDOID> entry in _pins.ToArray())
            {
                // A pin is removed when its portal is gone, is the origin, moved, or was renamed.
                // A changed portal therefore gets a new pin in the next loop.
                if (!_serverPortals.TryGetValue(entry.Value, out PortalRecord? record) ||
                    record.Id == _session.Origin || entry.Key.m_pos != record.Position ||
                    entry.Key.m_name != DisplayPortalName(record.Name))
                {
                    Minimap.instance.RemovePin(entry.Key);
                    _pins.Remove(entry.Key);
                }
            }
            // Ids that still have pins, so each portal gets at most one.
            HashSet<ZDOID> existing = new(_pins.Values);
            foreach (PortalRecord portal in _serverPortals.Values)
            {
                if (portal.Id == _session.Origin || existing.Contains(portal.Id)) continue;
                Minimap.PinData pin = Minimap.instance.AddPin(portal.Position, Minimap.PinType.Icon4,
                    DisplayPortalName(portal.Name), false, false);
                _pins.Add(pin, portal.Id);
            }
            // A selection whose portal left the snapshot is cleared, so Confirm can't send it.
            if (_session.Selected != ZDOID.None && !_serverPortals.ContainsKey(_session.Selected))
            {
                _session.Selected = ZDOID.None;
                _session.SelectedName = "";
            }
            _nextRefresh = Time.realtimeSinceStartup + 1f;
        }

        /// <summary>
        /// Flips the saved ShowPortals setting and shows the new state at once.
        /// </summary>
        private void ToggleBrowsePins()
        {
            if (_session != null || Minimap.instance == null || !ServerSupportsNetwork) return;
            _showPortalsOnMap.Value = !_showPortalsOnMap.Value;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Tr(_showPortalsOnMap.Value ? "Portals shown" : "Portals hidden"));
            UpdateBrowseMap();
        }

        /// <summary>
        /// Same diffing as RefreshPins for the browse pins, except the origin is included, since no
        /// trip is running.
        /// </summary>
        private void RefreshBrowsePins()
        {
            if (!_browsePinsVisible || Minimap.instance == null || _session != null) return;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> entry in _browsePins.ToArray())
            {
                if (!_serverPortals.TryGetValue(entry.Key, out PortalRecord? record) ||
                    entry.Value.m_pos != record.Position || entry.Value.m_name != DisplayPortalName(record.Name))
                {
                    Minimap.instance.RemovePin(entry.Value);
                    _browsePins.Remove(entry.Key);
                }
            }
            foreach (PortalRecord portal in _serverPortals.Values)
            {
                if (_browsePins.ContainsKey(portal.Id)) continue;
                Minimap.PinData pin = Minimap.instance.AddPin(portal.Position, Minimap.PinType.Icon4,
                    DisplayPortalName(portal.Name), false, false);
                _browsePins.Add(portal.Id, pin);
            }
        }

        private static string DisplayPortalName(string name)
        {
            // Empty or blank tags are shown with the translated fallback text.
            return string.IsNullOrWhiteSpace(name) ? Tr("Unnamed portal") : name;
        }

        private void ClearBrowsePins()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in _browsePins.Values) Minimap.instance.RemovePin(pin);
            _browsePins.Clear();
        }

        /// <summary>
        /// Runs every frame. It shows browse pins only on the large map, outside a trip, with the
        /// setting on and network support; otherwise it removes any left over.
        /// </summary>
        private void UpdateBrowseMap()
        {
            if (!_showPortalsOnMap.Value || _session != null || !ServerSupportsNetwork ||
                Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
            {
                if (_browsePinsVisible || _browsePins.Count > 0)
                {
                    ClearBrowsePins();
                    _browsePinsVisible = false;
                }
                return;
            }
            if (!_browsePinsVisible)
            {
                _browsePinsVisible = true;
                // The first frame shown asks for a snapshot at once; after that, once every five
                // seconds.
                _nextBrowseRefresh = 0f;
                RefreshBrowsePins();
            }
            if (Time.realtimeSinceStartup >= _nextBrowseRefresh) RequestBrowseSnapshot();
        }

        /// <summary>
        /// Turns the pointer position into a map point and takes the closest travel pin within a
        /// zoom-scaled radius.
        /// </summary>
        private void SelectAtPointer(Minimap map)
        {
            if (_session == null || _session.Phase != Phase.Selecting) return;
            Vector3 point = (Vector3)ScreenToWorld.Invoke(map, new object[] { Input.mousePosition });
            // The closest-pin search runs with the travel pins marked m_save; the finally block
            // puts the flag back to false even if the reflective call throws.
            foreach (Minimap.PinData pin in _pins.Keys) pin.m_save = true;
            Minimap.PinData? pressed;
            try { pressed = (Minimap.PinData?)GetClosestPin.Invoke(map, new object[] { point, map.m_removeRadius * map.LargeZoom * 2f, true }); }
            finally { foreach (Minimap.PinData pin in _pins.Keys) pin.m_save = false; }
            // A hit on any other pin, such as the player's own, is ignored.
            if (pressed == null || !_pins.ContainsKey(pressed)) return;

            _session.Selected = _pins[pressed];
            _session.SelectedName = pressed.m_name;
            Logger.LogDebug($"Destination selected: {pressed.m_name} ({_session.Selected})");
        }

        /// <summary>
        /// Locks in the selection and asks the server to authorize it. The map closes and the
        /// screen covers while the answer is pending.
        /// </summary>
        private void Confirm()
        {
            Session? session = _session;
            if (session == null || session.Phase != Phase.Selecting || session.Selected == ZDOID.None) return;
            // The selection is checked against the latest snapshot; a portal that disappeared
            // resets the choice and keeps the map open.
            if (!_serverPortals.ContainsKey(session.Selected))
            {
                session.Player.Message(MessageHud.MessageType.Center,
                    Tr("Destination portal is no longer available"));
                session.Selected = ZDOID.None;
                RefreshPins();
                return;
            }
            session.Destination = session.Selected;
            // Phase changes before SetMapMode below, so KeepMapOpenPatch lets the map close.
            session.Phase = Phase.Authorizing;
            session.PhaseStart = Time.realtimeSinceStartup;
            PortalRecord record = _serverPortals[session.Destination];
            // Aims the travel animation one metre in front of the chosen portal and one metre up,
            // matching the arrival later computed from the server's reply.
            SetTravelTarget(session, record.Position + record.Rotation * Vector3.forward + Vector3.up, record.Rotation);
            // Starts the destination terrain early, while the server is still answering.
            PrioritizeTerrain(record.Position);
            SetTravelFlag(session.Player, true);
            CoverWorld();
            ClearPins();
            Game.m_noMap = _oldNoMap;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            RequestDestinationAuthorization(session);
            Logger.LogDebug($"Requesting destination authorization {session.Destination}");
        }

        /// <summary>
        /// Abandons the trip from any phase and heads back to OriginPosition. Update then waits for
        /// the area and floor, and calls Finish.
        /// </summary>
        private void BeginReturn(string message)
        {
            Session? session = _session;
            if (session == null) return;
            session.Player.Message(MessageHud.MessageType.Center, Tr(message));
            CoverWorld();
            ClearPins();
            Game.m_noMap = _oldNoMap;
            // Phase changes before SetMapMode and Move, so neither patch holding the map or the
            // reference point works against the return.
            session.Phase = Phase.Returning;
            session.PhaseStart = Time.realtimeSinceStartup;
            SetTravelTarget(session, session.OriginPosition, session.OriginRotation);
            SetTravelFlag(session.Player, true);
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);

            session.Arrival = session.OriginPosition;
            session.ArrivalRotation = session.OriginRotation;
            PrioritizeTerrain(session.Arrival);
            Move(session, session.Arrival, session.ArrivalRotation);
        }

        /// <summary>
        /// Ends a trip when the player dies in it, without waiting for anything to load.
        /// </summary>
        private void AbortForDeath(Player player)
        {
            Session? session = _session;
            if (session == null || session.Player != player) return;

            // The session is cleared first, so HoldTravelReferencePatch and the pause patches stop
            // acting and the move below stands.
            _session = null;
            ClearPins();
            Game.m_noMap = _oldNoMap;
            Move(session, session.LogoutPosition, session.OriginRotation);
            if (session.Body != null)
            {
                session.Body.detectCollisions = session.WasDetectingCollisions;
                session.Body.isKinematic = session.WasKinematic;
            }
            SetTravelFlag(player, false);
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // Tells the server to drop its trip record.
            CompleteServerTravel(session);
            Logger.LogWarning($"Death during travel; tombstone position restored to {session.LogoutPosition}");
        }

        /// <summary>
        /// Asks the heightmap builder for the zone containing the point, and moves that zone's
        /// pending build to the front of the builder's queue.
        /// </summary>
        private void PrioritizeTerrain(Vector3 point)
        {
            HeightmapBuilder? builder = HeightmapBuilder.instance;
            if (builder == null || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
            Heightmap? terrain = ZoneSystem.instance.m_zonePrefab?.GetComponentInChildren<Heightmap>();
            if (terrain == null) return;
            // Works on the centre of the zone containing the point, which is how builds are
            // identified in the queue.
            Vector3 center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
            // Called for its side effect of asking for this zone's heightmap; the result is
            // ignored.
            builder.IsTerrainReady(center, terrain.m_width, terrain.m_scale, terrain.IsDistantLod,
                WorldGenerator.instance);
            if (TerrainQueue == null || TerrainLock == null) return;
            object? queueLock = TerrainLock.GetValue(builder);
            if (queueLock == null) return;
            // The queue is changed under the builder's own lock.
            lock (queueLock)
            {
                if (TerrainQueue.GetValue(builder) is not List<HeightmapBuilder.HMBuildData> queue) return;
                int index = queue.FindIndex(data => data.IsEqual(center, terrain.m_width, terrain.m_scale,
                    terrain.IsDistantLod, WorldGenerator.instance));
                // Nothing to do when the build isn't queued (-1) or is already first (0).
                if (index <= 0) return;
                HeightmapBuilder.HMBuildData data = queue[index];
                queue.RemoveAt(index);
                queue.Insert(0, data);
            }
        }

        /// <summary>
        /// While the active area isn't loaded, creates local zones around the arrival every 50 ms
        /// on top of normal loading.
        /// </summary>
        private void BoostDestinationZones(Session session)
        {
            if (_zoneBoostFailed || ZoneSystem.instance == null || CreateLocalZones == null ||
                ZoneSystem.instance.IsActiveAreaLoaded() || Time.realtimeSinceStartup < session.NextZoneBoost) return;
            session.NextZoneBoost = Time.realtimeSinceStartup + 0.05f;
            try
            {
                CreateLocalZones.Invoke(ZoneSystem.instance, new object[] { session.Arrival });
            }
            catch (Exception e)
            {
                // One failure disables the boost for the rest of the run, leaving normal zone
                // loading.
                _zoneBoostFailed = true;
                Logger.LogWarning("Extra zone preloading unavailable; keeping vanilla loading: " + e.Message);
            }
        }

        /// <summary>
        /// Removes every trace of selection: the list, the backdrop, the stretched map and the
        /// travel pins. It doesn't touch Phase or the map flag.
        /// </summary>
        private void ClearPins()
        {
            ClosePanels();
            HideSpaceBackdrop();
            RestoreDestinationMap();
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in _pins.Keys) Minimap.instance.RemovePin(pin);
            _pins.Clear();
        }

        /// <summary>
        /// Puts the map's space texture behind the large map, full-screen, without catching clicks.
        /// </summary>
        private void ShowSpaceBackdrop()
        {
            if (_spaceBackdrop != null || Minimap.instance == null) return;
            Texture? space = Minimap.instance.m_mapImageLarge.material.GetTexture("_SpaceTex");
            Transform? vanilla = Minimap.instance.m_largeRoot.transform;
            if (space == null || vanilla.parent == null)
            {
                Logger.LogWarning("Vanilla space texture unavailable for the map backdrop");
                return;
            }
            _spaceBackdrop = new GameObject("PortalSpaceBackdrop", typeof(RectTransform), typeof(RawImage));
            RectTransform rect = (RectTransform)_spaceBackdrop.transform;
            rect.SetParent(vanilla.parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Inserting at the map root's index pushes the root one place later, so the backdrop
            // draws beneath it.
            rect.SetSiblingIndex(vanilla.GetSiblingIndex());
            RawImage image = _spaceBackdrop.GetComponent<RawImage>();
            image.texture = space;
            image.color = Color.white;
            image.raycastTarget = false;
            // Tiles the texture once per 1024 screen pixels; at 1920×1080 that is 1.875 by about
            // 1.05 repeats.
            image.uvRect = new Rect(0f, 0f, Screen.width / 1024f, Screen.height / 1024f);
        }

        private void HideSpaceBackdrop()
        {
            if (_spaceBackdrop == null) return;
            Destroy(_spaceBackdrop);
            _spaceBackdrop = null;
        }

        /// <summary>
        /// Stretches the map image, the pin root and the pin-name root to fill the large-map root,
        /// and saves each rect first. It does nothing while already stretched.
        /// </summary>
        private void ExpandDestinationMap()
        {
            if (_mapLayout.Count != 0 || Minimap.instance == null) return;
            Transform root = Minimap.instance.m_largeRoot.transform;
            ExpandToRoot(Minimap.instance.m_mapImageLarge.rectTransform, root);
            ExpandToRoot(Minimap.instance.m_pinRootLarge, root);
            ExpandToRoot(Minimap.instance.m_pinNameRootLarge, root);
        }

        /// <summary>
        /// Walks from the rect up to, but not including, the root, stretching each ancestor so the
        /// whole chain fills the root.
        /// </summary>
        private void ExpandToRoot(RectTransform rect, Transform root)
        {
            for (Transform? current = rect; current != null && current != root; current = current.parent)
                if (current is RectTransform parent) ExpandRect(parent, 0f);
        }

        /// <summary>
        /// Saves a rect once, then anchors it to the full height, with side as a horizontal margin
        /// fraction; side 0 fills the parent.
        /// </summary>
        private void ExpandRect(RectTransform rect, float side)
        {
            if (_mapLayout.Any(snapshot => snapshot.Rect == rect)) return;
            _mapLayout.Add(new RectSnapshot
            {
                Rect = rect,
                AnchorMin = rect.anchorMin,
                AnchorMax = rect.anchorMax,
                OffsetMin = rect.offsetMin,
                OffsetMax = rect.offsetMax
            });
            rect.anchorMin = new Vector2(side, 0f);
            rect.anchorMax = new Vector2(1f - side, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void RestoreDestinationMap()
        {
            foreach (RectSnapshot snapshot in _mapLayout)
            {
                // A rect destroyed since it was saved is skipped; the list is emptied either way.
                if (snapshot.Rect == null) continue;
                snapshot.Rect.anchorMin = snapshot.AnchorMin;
                snapshot.Rect.anchorMax = snapshot.AnchorMax;
                snapshot.Rect.offsetMin = snapshot.OffsetMin;
                snapshot.Rect.offsetMax = snapshot.OffsetMax;
            }
            _mapLayout.Clear();
        }

        private sealed class RectSnapshot
        {
            public RectTransform Rect = null!;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 OffsetMin;
            public Vector2 OffsetMax;
        }

        /// <summary>
        /// Shows the black loading screen and teleport progress fully, hiding the world during a
        /// jump.
        /// </summary>
        private static void CoverWorld()
        {
            if (Hud.instance == null) return;
            Hud.instance.m_loadingScreen.gameObject.SetActive(true);
            Hud.instance.m_loadingScreen.alpha = 1f;
            Hud.instance.m_teleportingProgress.SetActive(true);
        }

        private static void HideTravelScreen()
        {
            if (Hud.instance != null) Hud.instance.m_loadingScreen.gameObject.SetActive(false);
        }

        /// <summary>
        /// Ends a trip that reached its arrival point. Only a Verifying trip counts as a portal use
        /// and arms the ground watch; a finished return does neither.
        /// </summary>
        private void Finish()
        {
            Session? session = _session;
            if (session == null) return;
            if (session.Phase == Phase.Verifying) ArmArrivalGroundWatch(session.Arrival);
            if (session.Body != null)
            {
                session.Body.detectCollisions = session.WasDetectingCollisions;
                session.Body.isKinematic = session.WasKinematic;
            }
            SetTravelFlag(session.Player, false);
            // The logout point becomes wherever the player now stands.
            Game.instance?.GetPlayerProfile()?.SetLogoutPoint(session.Player.transform.position);
            CompleteServerTravel(session);
            if (session.Phase == Phase.Verifying)
                Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            Logger.LogDebug($"Travel finished at {session.Player.transform.position}; preparation=" +
                            $"{Time.realtimeSinceStartup - session.PhaseStart:F2} s");
            // The two-second trigger block starts here, at the landing.
            _arrivalIgnoreUntil = Time.realtimeSinceStartup + 2f;
            _session = null;
        }

        /// <summary>
        /// After thirty seconds of Returning, sends the player to the custom spawn or home point
        /// instead, at most once.
        /// </summary>
        private void TryReturnFallback(Session session)
        {
            if (session.UsingReturnFallback || Time.realtimeSinceStartup - session.PhaseStart < 30f) return;
            PlayerProfile? profile = Game.instance?.GetPlayerProfile();
            if (profile == null) return;
            Vector3 spawn = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
            // No fallback when no point is known (zero) or it equals the origin the player is
            // already waiting on.
            if (spawn == Vector3.zero || spawn == session.OriginPosition) return;

            session.UsingReturnFallback = true;
            session.LogoutPosition = spawn;
            profile.SetLogoutPoint(spawn);
            // One metre above the spawn; the floor logic in Update then sets the final height.
            session.Arrival = spawn + Vector3.up;
            session.ArrivalRotation = Quaternion.identity;
            PrioritizeTerrain(session.Arrival);
            Move(session, session.Arrival, session.ArrivalRotation);
            Logger.LogWarning($"Origin did not load for return; preparing spawn point {spawn}");
        }

        /// <summary>
        /// Stores the ground height at the landing point and watches for three seconds; it does
        /// nothing when the height can't be read.
        /// </summary>
        private void ArmArrivalGroundWatch(Vector3 arrival)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(arrival, out _arrivalInitialGround))
                return;
            _arrivalGroundWatchPoint = arrival;
            _arrivalGroundWatchUntil = Time.realtimeSinceStartup + 3f;
        }

        /// <summary>
        /// During the watch, lifts the player above ground that finished loading higher than it was
        /// at landing, then stops.
        /// </summary>
        private void UpdateArrivalGroundWatch()
        {
            if (Time.realtimeSinceStartup > _arrivalGroundWatchUntil) return;
            Player? player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null) return;
            Vector3 current = player.transform.position;
            Vector3 delta = current - _arrivalGroundWatchPoint;
            delta.y = 0f;
            // Moving more than 4 m horizontally from the landing (16 is 4 squared) ends the watch.
            if (delta.sqrMagnitude > 16f)
            {
                _arrivalGroundWatchUntil = float.NegativeInfinity;
                return;
            }
            // Acts only when the ground at the landing rose by at least 0.25 m and the player is
            // more than 0.05 m below the current ground.
            if (!ZoneSystem.instance.GetGroundHeight(_arrivalGroundWatchPoint, out float arrivalGround) ||
                arrivalGround < _arrivalInitialGround + 0.25f ||
                !ZoneSystem.instance.GetGroundHeight(current, out float currentGround) ||
                current.y >= currentGround - 0.05f)
                return;

            // Sets the player 0.1 m above the ground and updates the body, the ZDO and the fall
            // tracking the same way Move does.
            player.transform.position = new Vector3(current.x, currentGround + 0.1f, current.z);
            Rigidbody? body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = player.transform.position;
                body.linearVelocity = Vector3.zero;
            }
            player.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(player.transform.position);
            MaxAirAltitude.SetValue(player, player.transform.position.y);
            _arrivalGroundWatchUntil = float.NegativeInfinity;
            Logger.LogWarning("Terrain finished loading after arrival; position corrected to " +
                              player.transform.position);
        }

        /// <summary>
        /// Per-frame driver. The network, pick, list, browse and ground steps run every frame even
        /// without a trip; the rest advances the current Phase.
        /// </summary>
        private void Update()
        {
            UpdateNetwork();
            ProcessPendingPick();
            TickPanels();
            UpdateBrowseMap();
            UpdateArrivalGroundWatch();
            Session? session = _session;
            if (session == null) return;

            // A destroyed player or a lost network ends the trip without restoring anything, since
            // there is nothing left to restore.
            if (session.Player == null || ZNet.instance == null)
            {
                Logger.LogError("Travel session lost; player or network unavailable. Phase=" + session.Phase);
                _session = null;
                ClearPins();
                return;
            }

            // While parked, drift of the player or the reference point by more than one metre is
            // undone by moving back to the parking slot.
            if (session.Phase is Phase.Entering or Phase.Selecting)
            {
                if ((session.Player.transform.position - session.ParkingPosition).sqrMagnitude > 1f ||
                    (ZNet.instance.GetReferencePosition() - session.ParkingPosition).sqrMagnitude > 1f)
                    Move(session, session.ParkingPosition, session.OriginRotation);
            }

            if (session.Phase == Phase.Entering)
            {
                // Seconds since entering; opening the map needs at least one and gives up at
                // fifteen.
                float age = Time.realtimeSinceStartup - session.PhaseStart;
                // Asks the server every 0.25 s, once the snapshot arrived, until it confirms the
                // departure.
                if (session.SnapshotReady && !session.DepartureConfirmed &&
                    Time.realtimeSinceStartup >= session.NextDepartureCheck)
                {
                    session.NextDepartureCheck = Time.realtimeSinceStartup + 0.25f;
                    RequestDepartureConfirmation(session);
                }
                // The origin counts as released once it is outside the active area around the
                // reference point and its portal instance is gone.
                bool originReleased = ZNetScene.instance != null &&
                    !ZNetScene.InActiveArea(session.OriginPosition, ZNet.instance.GetReferencePosition()) &&
                    ZNetScene.instance.FindInstance(session.Origin) == null;
                // Normal path: snapshot, server confirmation and release, plus a fully black
                // loading screen with progress showing, after at least one second.
                if (session.SnapshotReady && session.DepartureConfirmed && originReleased && Hud.instance != null &&
                    age >= 1f && Hud.instance.m_loadingScreen.alpha >= 0.99f &&
                    Hud.instance.m_teleportingProgress.activeSelf)
                {
                    OpenDestinationMap(session);
                    return;
                }
                // Past three seconds the screen check is dropped; the server and release
                // conditions still apply.
                if (session.SnapshotReady && session.DepartureConfirmed && originReleased && age > 3f)
                {
                    Logger.LogWarning("Animation not ready after 3 s; opening map. HUD=" +
                                      (Hud.instance == null ? "missing" : Hud.instance.m_loadingScreen.alpha
                                          .ToString("F2")));
                    OpenDestinationMap(session);
                    return;
                }
                // Without all three conditions by fifteen seconds, the trip returns.
                if (age > 15f) BeginReturn("Origin was not released safely; returning");
                return;
            }

            if (session.Phase == Phase.Selecting)
            {
                // A snapshot without an origin refreshes the server's LastSeen for this trip and
                // the client's pins, once a second.
                if (Time.realtimeSinceStartup >= _nextSelectionSnapshot)
                {
                    _nextSelectionSnapshot = Time.realtimeSinceStartup + 1f;
                    ZPackage package = new();
                    package.Write(session.Nonce);
                    package.Write(ZDOID.None);
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcSnapshot, package);
                }
                float selectionAge = Time.realtimeSinceStartup - session.PhaseStart;
                float timeout = EffectiveSelectionTimeout;
                // A timeout of 0 means no limit. EndInteraction moves PhaseStart forward, so time
                // spent dragging or resizing the list doesn't count, nor runs out during a drag.
                if (timeout > 0f && selectionAge >= timeout && _rebuildBlockers == 0)
                {
                    BeginReturn("Time to choose ran out");
                    return;
                }
                // Diagnostic only, from two seconds into the selection: logs once whether the
                // origin unloaded, or whether it is still active after five seconds.
                if (!session.OriginInactiveLogged && ZNetScene.instance != null && selectionAge >= 2f)
                {
                    Vector3 reference = ZNet.instance.GetReferencePosition();
                    bool originArea = ZNetScene.InActiveArea(session.OriginPosition, reference);
                    bool originPortal = ZNetScene.instance.FindInstance(session.Origin) != null;
                    if (!originArea && !originPortal)
                    {
                        session.OriginInactiveLogged = true;
                        Logger.LogDebug("Origin unloaded during selection; reference=" + reference +
                                        "; origin=" + session.OriginPosition);
                    }
                    else if (selectionAge >= 5f && !session.OriginStillActiveWarned)
                    {
                        session.OriginStillActiveWarned = true;
                        Logger.LogDebug("Origin still active after 5 s of selection; area=" + originArea +
                                        "; portal loaded=" + originPortal + "; reference=" + reference);
                    }
                }
                if (Time.realtimeSinceStartup >= _nextRefresh) RefreshPins();
                // If the map was switched away from large anyway, it is reopened at the origin.
                if (Minimap.instance != null && Minimap.instance.m_mode != Minimap.MapMode.Large)
                {
                    Game.m_noMap = false;
                    Minimap.instance.ShowPointOnMap(session.OriginPosition);
                    Logger.LogWarning("Map closed during selection; reopened in " + Minimap.instance.m_mode);
                }
                return;
            }

            if (session.Phase is Phase.Authorizing or Phase.Verifying)
            {
                // Authorizing and Verifying wait only on a server reply, and give up after ten
                // seconds.
                if (Time.realtimeSinceStartup - session.PhaseStart > 10f)
                    BeginReturn("Server did not confirm the destination; returning");
                return;
            }

            // Only Preparing and Returning get here; both wait for the arrival area to load.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return;
            if (session.Phase == Phase.Returning) TryReturnFallback(session);
            BoostDestinationZones(session);
            bool areaReady = ZNetScene.instance.IsAreaReady(session.Arrival);
            bool floorReady = ZoneSystem.instance.FindFloor(session.Arrival, out float floor);
            // A return needs no destination portal; Preparing also waits for the destination
            // portal's instance.
            bool portalReady = session.Phase == Phase.Returning ||
                               ZNetScene.instance.FindInstance(session.Destination) != null;
            // Preparing counts from PreparingStartedAt, so trips back from Verifying keep their
            // total wait; Returning counts from PhaseStart.
            float arrivalWait = Time.realtimeSinceStartup -
                         (session.Phase == Phase.Preparing ? session.PreparingStartedAt : session.PhaseStart);
            // If the floor loaded above the held point, the player is lifted to 0.05 m over it.
            if (areaReady && floorReady && floor > session.Arrival.y)
            {
                session.Arrival.y = floor + 0.05f;
                Move(session, session.Arrival, session.ArrivalRotation);
            }
            // If the area is ready but no floor is found within fifteen seconds, the player is set
            // 0.5 m above the solid height, and the floor counts as found.
            if (areaReady && !floorReady && arrivalWait > 15f)
            {
                session.Arrival.y = ZoneSystem.instance.GetSolidHeight(session.Arrival) + 0.5f;
                Move(session, session.Arrival, session.ArrivalRotation);
                floorReady = true;
            }
            // Here the support check is just the floor. The required objects are checked through
            // SupportsReady and the server's verification.
            bool supportsReady = floorReady;
            if (Time.realtimeSinceStartup >= session.NextWaitLog)
            {
                session.NextWaitLog = Time.realtimeSinceStartup + 5f;
                if (arrivalWait >= 4f)
                    Logger.LogDebug($"Waiting for arrival ({session.Phase}, {arrivalWait:F0} s): area={areaReady}; floor=" +
                                    (floorReady ? (session.Arrival.y - floor).ToString("F2") + " m" : "no") +
                                    $"; portal={portalReady}; reference=" +
                                    ZNet.instance.GetReferencePosition() + "; arrival=" + session.Arrival);
            }
            // Preparing gives up thirty seconds after it first began.
            if (session.Phase == Phase.Preparing &&
                Time.realtimeSinceStartup - session.PreparingStartedAt > 30f)
            {
                BeginReturn("Destination did not load safely; returning");
                return;
            }
            if (areaReady && supportsReady && portalReady)
            {
                if (session.Phase == Phase.Preparing)
                {
                    // Verification is sent once NextVerificationAt has passed, or sooner once all
                    // listed supports are present. The list starts empty, so the first ready frame
                    // verifies at once.
                    if (Time.realtimeSinceStartup >= session.NextVerificationAt || SupportsReady(session))
                        RequestFinalValidation(session);
                }
                else Finish();
            }
        }

        /// <summary>
        /// A terrain object counts as present once its ZDO exists locally; any other object needs a
        /// scene instance.
        /// </summary>
        private static bool SupportsReady(Session session)
        {
            if (ZNetScene.instance == null) return false;
            foreach (KeyValuePair<ZDOID, ZDO.ObjectType> support in session.RequiredSupports)
            {
                if (support.Value == ZDO.ObjectType.Terrain
                        ? ZDOMan.instance?.GetZDO(support.Key) == null
                        : ZNetScene.instance.FindInstance(support.Key) == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Clients use the server's timeout; the server, including a host, uses its own.
        /// </summary>
        private float EffectiveSelectionTimeout => ZNet.instance != null && !ZNet.instance.IsServer()
            ? _remoteSelectionTimeout : _selectionTimeout.Value;

        /// <summary>
        /// Without network support the recipe stays at its base, so clients on a server without the
        /// mod keep the plain recipe.
        /// </summary>
        private float EffectiveCostMultiplier => ServerSupportsNetwork
            ? (ZNet.instance.IsServer() ? _costMultiplier.Value : _remoteCostMultiplier)
            : 1f;

        /// <summary>
        /// A server trusts its own Enabled. A client needs a same-protocol state from the server
        /// whose Enabled is true.
        /// </summary>
        private bool ServerSupportsNetwork =>
            ZNet.instance != null && (ZNet.instance.IsServer()
                ? _enabled.Value
                : _remoteServerSupportsNetwork && _remoteNetworkEnabled);

        /// <summary>
        /// On a host, portal replies come from its own id; on a client, only from the server peer.
        /// </summary>
        private bool IsServerReply(long sender)
        {
            return ZNet.instance != null && (ZNet.instance.IsServer()
                ? sender == ZNet.GetUID()
                : ZNet.instance.GetServerPeer()?.m_uid == sender);
        }

        /// <summary>
        /// Server only: raises the revision, applies the change locally and pushes it to every
        /// client that said hello.
        /// </summary>
        private void OnNetworkSettingChanged()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _stateRevision++;
            ApplyNetworkSwitch();
            foreach (long client in _networkClients.ToArray()) SendNetworkState(client, RpcState);
            Logger.LogDebug("Portal network " + (_enabled.Value ? "enabled" : "disabled") + " by the server");
        }

        /// <summary>
        /// Reapplies the recipe. When the network is now off, it clears the browse pins and the
        /// snapshot and sends any trip not already returning back to its origin.
        /// </summary>
        private void ApplyNetworkSwitch()
        {
            ApplyRecipeMultiplier();
            if (ServerSupportsNetwork) return;
            ClearBrowsePins();
            _browsePinsVisible = false;
            _pendingBrowseNonce = 0;
            _serverPortals.Clear();
            if (_session != null && _session.Phase != Phase.Returning)
                BeginReturn("Portal network disabled by the server; returning to origin");
        }

        /// <summary>
        /// Once a second, reloads the config file if its write time changed, so edits on disk take
        /// effect while the server runs.
        /// </summary>
        private void ReloadServerConfiguration()
        {
            if (Time.realtimeSinceStartup < _nextConfigCheck) return;
            _nextConfigCheck = Time.realtimeSinceStartup + 1f;
            try
            {
                DateTime writeTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                // The same write time, or a missing file, means nothing to reload.
                if (writeTime == _configWriteTime || !File.Exists(Config.ConfigFilePath)) return;
                Config.Reload();
                _configWriteTime = writeTime;
            }
            catch (IOException e)
            {
                // An IOException is logged and retried on the next check, since the write time
                // isn't updated.
                Logger.LogWarning("Configuration could not be reloaded yet: " + e.Message);
            }
        }

        /// <summary>
        /// Package layout: protocol, revision, enabled, multiplier, timeout. It goes over the
        /// peer's direct connection, so it reaches a client that has no routed handlers yet.
        /// </summary>
        private void SendNetworkState(long client, string method)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZPackage package = new();
            package.Write(Protocol);
            package.Write(_stateRevision);
            package.Write(_enabled.Value);
            package.Write(_costMultiplier.Value);
            package.Write(_selectionTimeout.Value);
            // An unknown client id sends nothing.
            ZNet.instance.GetPeer(client)?.m_rpc.Invoke(method, package);
        }

        /// <summary>
        /// Client only: takes the server's settings from a state or hello reply, after checking
        /// they came over the server connection.
        /// </summary>
        private void OnNetworkState(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || rpc != ZNet.instance.GetServerRPC() ||
                pkg.ReadInt() != Protocol) return;
            int revision = pkg.ReadInt();
            bool enabled = pkg.ReadBool();
            float costMultiplier = pkg.ReadSingle();
            float selectionTimeout = pkg.ReadSingle();
            // Values outside the ranges the config itself allows are rejected, along with NaN and
            // infinity.
            if (float.IsNaN(costMultiplier) || float.IsInfinity(costMultiplier) ||
                costMultiplier is < 0.1f or > 10f) return;

            if (float.IsNaN(selectionTimeout) || selectionTimeout is < 0f or > 600f) return;
            // Equal revisions are accepted, since hello replies repeat the current revision every
            // two seconds.
            if (revision < _remoteStateRevision) return;
            // Only support, Enabled or multiplier changes rerun ApplyNetworkSwitch; a new timeout
            // is just stored. The first accepted state always counts as a change.
            bool changed = !_remoteServerSupportsNetwork || _remoteNetworkEnabled != enabled ||
                           _remoteCostMultiplier != costMultiplier;
            _remoteSelectionTimeout = selectionTimeout;
            _remoteStateRevision = revision;
            _remoteServerSupportsNetwork = true;
            _remoteNetworkEnabled = enabled;
            _remoteCostMultiplier = costMultiplier;
            if (changed)
            {
                ApplyNetworkSwitch();
                Logger.LogDebug("Server confirmed portal network " + (enabled ? "enabled" : "disabled"));
            }
        }

        /// <summary>
        /// Binds the routed handlers once per ZRoutedRpc instance and resets all state from the
        /// previous connection, so nothing carries over between worlds.
        /// </summary>
        private void RegisterNetworkRpc()
        {
            ZRoutedRpc? rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredRpc) return;
            _registeredRpc = rpc;
            _remoteServerSupportsNetwork = false;
            _remoteNetworkEnabled = false;
            _remoteStateRevision = -1;
            _remoteCostMultiplier = 1f;
            _remoteSelectionTimeout = 60f;
            _stateRevision = 0;
            _networkClients.Clear();
            // No write time yet, so the first check also takes up edits made while no world ran.
            _configWriteTime = default;
            _nextConfigCheck = 0f;
            _serverPortals.Clear();
            _serverTravels.Clear();
            ClearBrowsePins();
            _browsePinsVisible = false;
            _pendingBrowseNonce = 0;
            _nextHello = 0f;
            // Peers that connected before this point get their direct handlers here; later ones
            // get them from DirectConnectionPatch.
            foreach (ZNetPeer? peer in ZNet.instance.GetPeers()) RegisterDirectRpc(peer);
            rpc.Register<ZPackage>(RpcSnapshot, OnSnapshotRequest);
            rpc.Register<ZPackage>(RpcSnapshotReply, OnSnapshotReply);
            rpc.Register<ZPackage>(RpcDepart, OnDepartRequest);
            rpc.Register<ZPackage>(RpcDepartReply, OnDepartReply);
            rpc.Register<ZPackage>(RpcComplete, OnCompleteRequest);
            rpc.Register<ZPackage>(RpcResolve, OnResolveRequest);
            rpc.Register<ZPackage>(RpcResolveReply, OnResolveReply);
            rpc.Register<ZPackage>(RpcVerify, OnVerifyRequest);
            rpc.Register<ZPackage>(RpcVerifyReply, OnVerifyReply);
            Logger.LogDebug("Portal network RPC registered; server=" + ZNet.instance.IsServer());
        }

        /// <summary>
        /// A client says hello every two seconds. The server checks the config file, forgets
        /// disconnected clients and expires stale trips.
        /// </summary>
        private void UpdateNetwork()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNetScene.instance == null) return;
            if (!ZNet.instance.IsServer() && Time.realtimeSinceStartup >= _nextHello)
            {
                _nextHello = Time.realtimeSinceStartup + 2f;
                ZPackage package = new();
                package.Write(Protocol);
                ZNet.instance.GetServerRPC()?.Invoke(RpcHello, package);
            }
            if (!ZNet.instance.IsServer()) return;
            ReloadServerConfiguration();
            _networkClients.RemoveWhere(id => ZNet.instance.GetPeer(id) == null);
            List<long> expired = new();
            foreach (KeyValuePair<long, ServerTravel> travel in _serverTravels)
            {
                // A trip expires after 180 seconds unseen or when its peer leaves. The host's own
                // trip has no peer, so only time can expire it.
                if (Time.realtimeSinceStartup - travel.Value.LastSeen > 180f ||
                    (travel.Key != ZNet.GetUID() && ZNet.instance.GetPeer(travel.Key) == null))
                    expired.Add(travel.Key);
            }
            foreach (long id in expired) _serverTravels.Remove(id);
        }

        /// <summary>
        /// Server only: a same-protocol hello from a ready peer adds it to the push list and is
        /// answered with the current state.
        /// </summary>
        private void OnHello(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg.ReadInt() != Protocol) return;
            ZNetPeer? peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc && p.IsReady());
            if (peer == null) return;
            _networkClients.Add(peer.m_uid);
            SendNetworkState(peer.m_uid, RpcHelloReply);
        }

        /// <summary>
        /// Direct handlers for every peer; each side's handlers reject messages not meant for its
        /// role.
        /// </summary>
        private void RegisterDirectRpc(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(RpcHello, OnHello);
            peer.m_rpc.Register<ZPackage>(RpcHelloReply, OnNetworkState);
            peer.m_rpc.Register<ZPackage>(RpcState, OnNetworkState);
        }

        /// <summary>
        /// Entering request: the origin id asks the server to assign a parking slot.
        /// </summary>
        private void RequestPortalSnapshot(Session session)
        {
            ZPackage package = new();
            package.Write(session.Nonce);
            package.Write(session.Origin);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSnapshot, package);
        }

        /// <summary>
        /// A new nonce for each request, so an older reply arriving late is ignored.
        /// </summary>
        private void RequestBrowseSnapshot()
        {
            if (!ServerSupportsNetwork || ZRoutedRpc.instance == null) return;
            _pendingBrowseNonce = DateTime.UtcNow.Ticks;
            _nextBrowseRefresh = Time.realtimeSinceStartup + 5f;
            ZPackage package = new();
            package.Write(_pendingBrowseNonce);
            package.Write(ZDOID.None);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSnapshot, package);
        }

        /// <summary>
        /// Answers with the portal list and, when an origin is named, a newly assigned parking
        /// slot. It sends nothing when the network is off, the world blocks portals, or the named
        /// origin isn't a live portal.
        /// </summary>
        private void OnSnapshotRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long nonce = pkg.ReadLong();
            ZDOID origin = pkg.ReadZDOID();
            ZDO? originZdo = origin == ZDOID.None ? null : GetLivePortal(origin);
            if (!_enabled.Value || !WorldAllowsPortals() || (origin != ZDOID.None && originZdo == null)) return;
            Vector3 parking = Vector3.zero;
            // A refresh without an origin only marks the sender's trip as seen, and only when the
            // nonce matches.
            if (origin == ZDOID.None && _serverTravels.TryGetValue(sender, out ServerTravel? active) &&
                active.Nonce == nonce)
                active.LastSeen = Time.realtimeSinceStartup;
            if (origin != ZDOID.None)
            {
                // Takes the first of slots 0 to 1023 not held by another peer; the sender's own
                // old slot may be reused.
                HashSet<Vector3> otherSlots = new();
                foreach (KeyValuePair<long, ServerTravel> travel in _serverTravels)
                    if (travel.Key != sender) otherSlots.Add(travel.Value.ParkingPosition);
                for (int attempt = 0; attempt < 1024; attempt++)
                {
                    Vector3 point = ParkingSlot(attempt);
                    if (!otherSlots.Contains(point))
                    {
                        parking = point;
                        break;
                    }
                }
                // A slot is never the zero vector, so zero means all 1024 were taken. No reply is
                // sent, and the client returns after its fifteen-second limit.
                if (parking == Vector3.zero) return;
                _serverTravels[sender] = new ServerTravel
                {
                    Nonce = nonce,
                    Origin = origin,
                    OriginPosition = originZdo!.GetPosition(),
                    ParkingPosition = parking,
                    LastSeen = Time.realtimeSinceStartup
                };
            }
            // Every wood and stone portal is sent, the origin included; the client leaves the
            // origin out itself.
            List<ZDO> portals = new();
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                if (IsVanillaPortal(zdo)) portals.Add(zdo);
            ZPackage package = new();
            package.Write(nonce);
            package.Write(parking);
            package.Write(portals.Count);
            foreach (ZDO zdo in portals)
            {
                package.Write(zdo.m_uid);
                package.Write(zdo.GetPosition());
                package.Write(zdo.GetRotation());
                package.Write(zdo.GetString("tag", ""));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSnapshotReply, package);
        }

        /// <summary>
        /// Accepts a reply only for an entering trip, a running selection or the current browse
        /// request, each matched by its nonce.
        /// </summary>
        private void OnSnapshotReply(long sender, ZPackage pkg)
        {
            if (!ServerSupportsNetwork || !IsServerReply(sender)) return;
            Session? session = _session;
            long nonce = pkg.ReadLong();
            bool matchingTravel = session != null && session.Phase == Phase.Entering && nonce == session.Nonce;
            bool matchingSelection = session != null && session.Phase == Phase.Selecting && nonce == session.Nonce;
            bool matchingBrowse = _browsePinsVisible && session == null && nonce == _pendingBrowseNonce;
            if (!matchingTravel && !matchingSelection && !matchingBrowse) return;
            Vector3 parking = pkg.ReadVector3();
            int count = pkg.ReadInt();
            // A count outside 0 to 10000 drops the reply before anything is read.
            if (count is < 0 or > 10000) return;
            if (matchingTravel)
            {
                // The entering reply's slot must be a real server slot, or the trip returns.
                if (!IsServerParkingSlot(parking))
                {
                    BeginReturn("Invalid transit position");
                    return;
                }
                session!.ParkingPosition = parking;
                Move(session, parking, session.OriginRotation);
            }
            // The cache is replaced whole, so portals removed on the server disappear from pins
            // and list.
            _serverPortals.Clear();
            for (int i = 0; i < count; i++)
            {
                PortalRecord portal = new()
                    { Id = pkg.ReadZDOID(), Position = pkg.ReadVector3(), Rotation = pkg.ReadQuaternion(), Name = pkg.ReadString() };
                _serverPortals[portal.Id] = portal;
            }
            if (matchingTravel) session!.SnapshotReady = true;
            if (matchingSelection) RefreshPins();
            if (matchingBrowse) RefreshBrowsePins();
            if (!matchingSelection)
                Logger.LogDebug($"Server sent {count} portals for " + (matchingTravel ? "travel" : "map"));
        }

        /// <summary>
        /// True only for a server slot: height exactly 1000 and a whole-number grid cell in columns
        /// 0 to 63, rows 0 to 15. For example, x 13024 gives cell 2 and passes, while a provisional
        /// z of 20192 gives row 16 and fails.
        /// </summary>
        private static bool IsServerParkingSlot(Vector3 point)
        {
            if (point.y != 1000f) return false;
            float gridX = (point.x - 12000f) / 512f;
            float gridZ = (point.z - 12000f) / 512f;
            return gridX >= 0f && gridX < 64f && gridZ >= 0f && gridZ < 16f && gridX == Mathf.Floor(gridX) &&
                   gridZ == Mathf.Floor(gridZ);
        }

        private void RequestDepartureConfirmation(Session session)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new();
            package.Write(session.Nonce);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcDepart, package);
        }

        /// <summary>
        /// Confirms the departure only when the sender's reference point has left the origin's
        /// active area and is within 64 m of the assigned slot (4096 is 64 squared). Otherwise it
        /// stays silent and the client asks again.
        /// </summary>
        private void OnDepartRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !_enabled.Value) return;
            long nonce = pkg.ReadLong();
            if (!_serverTravels.TryGetValue(sender, out ServerTravel? travel) || travel.Nonce != nonce) return;
            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            Vector3 reference;
            // A remote peer's reported reference point is used; the host uses its own.
            if (peer != null) reference = peer.m_refPos;
            else if (sender == ZNet.GetUID()) reference = ZNet.instance.GetReferencePosition();
            else return;
            if (ZNetScene.InActiveArea(travel.OriginPosition, reference) ||
                (reference - travel.ParkingPosition).sqrMagnitude > 4096f)
                return;
            travel.LastSeen = Time.realtimeSinceStartup;
            ZPackage reply = new();
            reply.Write(nonce);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDepartReply, reply);
        }

        private void OnDepartReply(long sender, ZPackage pkg)
        {
            if (!ServerSupportsNetwork || !IsServerReply(sender)) return;
            Session? session = _session;
            if (session == null || session.Phase != Phase.Entering || pkg.ReadLong() != session.Nonce) return;
            session.DepartureConfirmed = true;
            Logger.LogDebug("Server confirmed leaving the origin area");
        }

        /// <summary>
        /// Tells the server the trip ended, so it forgets this trip's record.
        /// </summary>
        private void CompleteServerTravel(Session session)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new();
            package.Write(session.Nonce);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcComplete, package);
        }

        private void OnCompleteRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long nonce = pkg.ReadLong();
            // Only the record with the same nonce is removed, so a late message from an old trip
            // leaves a newer one alone.
            if (_serverTravels.TryGetValue(sender, out ServerTravel? travel) && travel.Nonce == nonce)
                _serverTravels.Remove(sender);
        }

        /// <summary>
        /// Asks the server to approve Session.Destination for this trip.
        /// </summary>
        private void RequestDestinationAuthorization(Session session)
        {
            ZPackage package = new();
            package.Write(session.Nonce);
            package.Write(session.Destination);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcResolve, package);
        }

        /// <summary>
        /// Approves a destination only for the sender's current trip, when it differs from the
        /// origin and both are live portals. It records the destination and starts sending the
        /// objects around it.
        /// </summary>
        private void OnResolveRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long nonce = pkg.ReadLong();
            ZDOID destination = pkg.ReadZDOID();
            _serverTravels.TryGetValue(sender, out ServerTravel? travel);
            ZDO? destinationZdo = _enabled.Value && WorldAllowsPortals() && travel != null &&
                                  travel.Nonce == nonce && travel.Origin != destination &&
                                  GetLivePortal(travel.Origin) != null
                ? GetLivePortal(destination)
                : null;
            ZPackage package = new();
            package.Write(nonce);
            package.Write(destinationZdo != null);
            if (destinationZdo != null)
            {
                travel!.Destination = destination;
                travel.DestinationPosition = destinationZdo.GetPosition();
                travel.LastSeen = Time.realtimeSinceStartup;
                // Sending the arrival supports now lets them reach the client while it is still
                // preparing.
                QueueArrivalSupports(sender, destinationZdo.GetPosition());
                package.Write(destination);
                package.Write(destinationZdo.GetPosition());
                package.Write(destinationZdo.GetRotation());
            }
            // A refusal is sent too, carrying only the nonce and false, so the client returns at
            // once instead of timing out.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResolveReply, package);
        }

        /// <summary>
        /// Applies an authorization: checks it names the requested destination, then moves the
        /// player to the arrival point and starts Preparing.
        /// </summary>
        private void OnResolveReply(long sender, ZPackage pkg)
        {
            if (!ServerSupportsNetwork || !IsServerReply(sender)) return;
            Session? session = _session;
            if (session == null || session.Phase != Phase.Authorizing || pkg.ReadLong() != session.Nonce) return;
            if (!pkg.ReadBool())
            {
                BeginReturn("Destination portal unavailable");
                return;
            }
            ZDOID destination = pkg.ReadZDOID();
            if (destination != session.Destination)
            {
                BeginReturn("Invalid destination reply");
                return;
            }
            Vector3 position = pkg.ReadVector3();
            session.ArrivalRotation = pkg.ReadQuaternion();
            // One metre in front of the portal and one metre up. For example, a portal at (100,
            // 30, 200) facing +z gives (100, 31, 201).
            session.Arrival = position + session.ArrivalRotation * Vector3.forward + Vector3.up;
            session.Phase = Phase.Preparing;
            session.PhaseStart = Time.realtimeSinceStartup;
            session.PreparingStartedAt = session.PhaseStart;
            // The first verification may go out as soon as the arrival is ready.
            session.NextVerificationAt = session.PhaseStart;
            session.RequiredSupports.Clear();
            PrioritizeTerrain(session.Arrival);
            Move(session, session.Arrival, session.ArrivalRotation);
            Logger.LogDebug($"Server authorized destination {destination}");
        }

        /// <summary>
        /// Switches to Verifying and asks the server to confirm the destination again.
        /// </summary>
        private void RequestFinalValidation(Session session)
        {
            session.Phase = Phase.Verifying;
            session.PhaseStart = Time.realtimeSinceStartup;
            ZPackage package = new();
            package.Write(session.Nonce);
            package.Write(session.Destination);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcVerify, package);
        }

        /// <summary>
        /// Confirms that the sender's trip still targets the authorized portal, which must still
        /// exist within one metre of its recorded position. It then lists the objects the client
        /// must have before landing.
        /// </summary>
        private void OnVerifyRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long nonce = pkg.ReadLong();
            ZDOID destination = pkg.ReadZDOID();
            _serverTravels.TryGetValue(sender, out ServerTravel? travel);
            ZDO? destinationZdo = _enabled.Value && WorldAllowsPortals() && travel != null &&
                                  travel.Nonce == nonce && travel.Destination == destination
                ? GetLivePortal(destination)
                : null;
            // A portal that moved one metre or more, or was rebuilt with a new id, fails
            // verification.
            bool valid = destinationZdo != null && Vector3.Distance(destinationZdo.GetPosition(), travel!.DestinationPosition) < 1f;
            ZPackage package = new();
            package.Write(nonce);
            package.Write(valid);
            if (valid)
            {
                List<ZDO> supports = GetArrivalSupports(destinationZdo!.GetPosition());
                package.Write(supports.Count);
                foreach (ZDO support in supports)
                {
                    // Each listed object is sent to the client as it is listed.
                    ZDOMan.instance.ForceSendZDO(sender, support.m_uid);
                    package.Write(support.m_uid);
                    package.Write((int)support.Type);
                }
                travel!.LastSeen = Time.realtimeSinceStartup;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcVerifyReply, package);
            // A failed verification also ends the server's record of the trip.
            if (!valid) _serverTravels.Remove(sender);
        }

        /// <summary>
        /// Finishes the trip once the server confirmed it and the arrival is loaded with every
        /// listed object present. Otherwise it goes back to Preparing with a short retry delay.
        /// </summary>
        private void OnVerifyReply(long sender, ZPackage pkg)
        {
            if (!ServerSupportsNetwork || !IsServerReply(sender)) return;
            Session? session = _session;
            if (session == null || session.Phase != Phase.Verifying || pkg.ReadLong() != session.Nonce) return;
            if (!pkg.ReadBool())
            {
                BeginReturn("Destination portal is no longer available");
                return;
            }
            int count = pkg.ReadInt();
            if (count is < 0 or > 10000)
            {
                BeginReturn("Invalid build piece list");
                return;
            }
            session.RequiredSupports.Clear();
            for (int i = 0; i < count; i++)
                session.RequiredSupports[pkg.ReadZDOID()] = (ZDO.ObjectType)(byte)pkg.ReadInt();
            if (ZNetScene.instance == null || ZoneSystem.instance == null ||
                !ZNetScene.instance.IsAreaReady(session.Arrival) ||
                ZNetScene.instance.FindInstance(session.Destination) == null ||
                !ZoneSystem.instance.FindFloor(session.Arrival, out float floor))
            {
                // An area, portal or floor that isn't ready means waiting one more second in
                // Preparing.
                session.Phase = Phase.Preparing;
                session.NextVerificationAt = Time.realtimeSinceStartup + 1f;
                return;
            }
            // A floor above the held point lifts the player and rechecks after 0.25 s.
            if (floor > session.Arrival.y)
            {
                session.Arrival.y = floor + 0.05f;
                Move(session, session.Arrival, session.ArrivalRotation);
                session.Phase = Phase.Preparing;
                session.NextVerificationAt = Time.realtimeSinceStartup + 0.25f;
                return;
            }
            if (!SupportsReady(session))
            {
                // Missing objects are requested from the server, and the check repeats in one
                // second.
                foreach (KeyValuePair<ZDOID, ZDO.ObjectType> support in session.RequiredSupports)
                {
                    bool ready = support.Value == ZDO.ObjectType.Terrain
                        ? ZDOMan.instance.GetZDO(support.Key) != null
                        : ZNetScene.instance.FindInstance(support.Key) != null;
                    if (!ready) ZDOMan.instance.RequestZDO(support.Key);
                }
                session.Phase = Phase.Preparing;
                session.NextVerificationAt = Time.realtimeSinceStartup + 1f;
                Logger.LogDebug($"Waiting for destination build pieces: {count} essential objects");
                return;
            }
            Finish();
        }

        /// <summary>
        /// Lists the objects the arrival must have: terrain from the sectors around the
        /// destination's zone, plus solid objects within 32 m horizontally. Terrain comes first,
        /// then the nearest objects.
        /// </summary>
        private static List<ZDO> GetArrivalSupports(Vector3 point)
        {
            List<ZDO> inArea = new();
            List<ZDO> valid = new();
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return valid;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), inArea, null);
            foreach (ZDO zdo in inArea)
            {
                // Skips objects below the Solid type, without a prefab, or whose prefab this scene
                // doesn't know.
                if (zdo.Type < ZDO.ObjectType.Solid || zdo.GetPrefab() == 0 ||
                    ZNetScene.instance == null || ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null) continue;
                Vector3 delta = zdo.GetPosition() - point;
                delta.y = 0f;
                // Terrain objects count at any distance in the searched sectors; other objects
                // only within 32 m horizontally.
                if (zdo.Type == ZDO.ObjectType.Terrain || delta.sqrMagnitude <= 32f * 32f) valid.Add(zdo);
            }
            // Sorts by type, highest first, then by full distance to the point.
            valid.Sort((a, b) =>
            {
                int type = b.Type.CompareTo(a.Type);
                return type != 0 ? type : (a.GetPosition() - point).sqrMagnitude.CompareTo((b.GetPosition() - point).sqrMagnitude);
            });
            return valid;
        }

        private static void QueueArrivalSupports(long sender, Vector3 point)
        {
            foreach (ZDO support in GetArrivalSupports(point)) ZDOMan.instance.ForceSendZDO(sender, support.m_uid);
        }

        /// <summary>
        /// Server version of CanUse's global-key checks, without messages or the item check.
        /// </summary>
        private static bool WorldAllowsPortals()
        {
            if (ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return false;
            return !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) ||
                   (RandEventSystem.instance.GetBossEvent() == null &&
                    !(ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float bosses) && bosses > 0f));
        }

        private static string Tr(string english)
        {
            // Translates only for Brazilian Portuguese; any other language, or a string with no
            // entry, stays in English.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Portuguese_Brazilian"
                && PortugueseBrazil.TryGetValue(english, out string? portuguese) ? portuguese : english;
        }

        /// <summary>
        /// One file in the config folder holds the order for all worlds, one key per line.
        /// </summary>
        private static string OrderFile => Path.Combine(Paths.ConfigPath, Guid + ".order.txt");

        private static string PositionKey(string world, Vector3 position)
        {
            // Key from the world name and the rounded x and z. For example, world Nord with x
            // 1234.6 and z -88.2 gives "Nord|1235|-88".
            return world + "|" + Mathf.RoundToInt(position.x) + "|" + Mathf.RoundToInt(position.z);
        }

        private string CurrentWorld => ZNet.instance == null ? "" : ZNet.instance.GetWorldName() ?? "";

        private string PortalKey(PortalRecord portal)
        {
            return PositionKey(_orderWorld, portal.Position);
        }

        /// <summary>
        /// Loads the saved order when the world changes, keeping the first copy of any repeated
        /// key.
        /// </summary>
        private void LoadOrder()
        {
            string world = CurrentWorld;
            if (world == _orderWorld) return;
            _orderWorld = world;
            _order.Clear();
            foreach (string key in ReadWorldLines(OrderFile, world))
                if (!_order.Contains(key)) _order.Add(key);
        }

        /// <summary>
        /// Returns the trimmed lines of this world; a missing or unreadable file gives an empty
        /// list.
        /// </summary>
        private IEnumerable<string> ReadWorldLines(string file, string world)
        {
            try
            {
                if (!File.Exists(file)) return Array.Empty<string>();
                return File.ReadAllLines(file)
                    .Select(line => line.Trim())
                    .Where(line => line.StartsWith(world + "|", StringComparison.Ordinal))
                    .ToList();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not read " + Path.GetFileName(file) + ": " + e.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Rewrites the file with other worlds' lines kept, blank lines dropped and this world's
        /// keys in their new order.
        /// </summary>
        private void WriteWorldLines(string file, IEnumerable<string> keys)
        {
            try
            {
                string prefix = _orderWorld + "|";
                List<string> lines = new();
                if (File.Exists(file))
                    lines.AddRange(File.ReadAllLines(file)
                        .Where(line => line.Trim().Length > 0 && !line.StartsWith(prefix, StringComparison.Ordinal)));
                lines.AddRange(keys);
                File.WriteAllLines(file, lines);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not save " + Path.GetFileName(file) + ": " + e.Message);
            }
        }

        /// <summary>
        /// Moves the dragged key before or after the target and saves the order. For example, with
        /// [A, B, C], dragging C after A gives [A, C, B].
        /// </summary>
        private void MoveInOrder(List<PortalRecord> visible, string dragged, string target, bool after)
        {
            // Visible portals not yet in the order are added at its end first, so the target
            // always has a position.
            foreach (PortalRecord portal in visible)
            {
                string key = PortalKey(portal);
                if (!_order.Contains(key)) _order.Add(key);
            }
            _order.Remove(dragged);
            int index = _order.IndexOf(target);
            if (index < 0) return;
            _order.Insert(after ? index + 1 : index, dragged);
            WriteWorldLines(OrderFile, _order);
        }

        /// <summary>
        /// Every portal except the origin: saved order first, then unlisted portals by name,
        /// ignoring case.
        /// </summary>
        private List<PortalRecord> OrderedPortals(ZDOID origin)
        {
            Dictionary<string, int> rank = new();
            for (int i = 0; i < _order.Count; i++) rank[_order[i]] = i;
            return _serverPortals.Values
                .Where(portal => portal.Id != origin)
                .OrderBy(portal => rank.TryGetValue(PortalKey(portal), out int position) ? position : int.MaxValue)
                .ThenBy(portal => DisplayPortalName(portal.Name), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Handles a list click one frame later. Confirm destroys the list, including the clicked
        /// button, so it runs outside that button's own click handler.
        /// </summary>
        private void ProcessPendingPick()
        {
            if (_pendingPick == ZDOID.None) return;
            ZDOID picked = _pendingPick;
            _pendingPick = ZDOID.None;
            Session? session = _session;
            // A pick made stale by a phase change or a newer snapshot is dropped.
            if (session == null || session.Phase != Phase.Selecting ||
                !_serverPortals.TryGetValue(picked, out PortalRecord? record)) return;
            session.Selected = picked;
            session.SelectedName = DisplayPortalName(record.Name);
            Logger.LogDebug($"Destination selected from list: {session.SelectedName} ({picked})");
            Confirm();
        }

        /// <summary>
        /// The map's portal icon, the same one the pins use, cached after the first lookup.
        /// </summary>
        private Sprite? PortalSprite()
        {
            if (_portalSprite != null) return _portalSprite;
            Minimap? map = Minimap.instance;
            if (map == null) return null;
            foreach (Minimap.SpriteData icon in map.m_icons)
                if (icon.m_name == Minimap.PinType.Icon4) _portalSprite = icon.m_icon;
            return _portalSprite;
        }

        /// <summary>
        /// Placement, size, opacity and coordinates settings of the list; the panel code reads them
        /// and saves them back.
        /// </summary>
        private void BindUiConfig()
        {
            _portalListPosition = Config.Bind("Map", "PortalListBox", new Vector3(-1f, -1f, 0f),
                "Portal list on the destination map: x, y, anchor (0 = from top, 1 = from bottom). Set by dragging its title; -1 = default.");
            _portalListSize = Config.Bind("Map", "PortalListBoxSize", new Vector2(-1f, -1f),
                "Width and maximum height of the portal list. Set by dragging its corner; -1 = automatic.");
            _listOpacity = Config.Bind("Map", "PortalListOpacity", 0.8f, new ConfigDescription(
                "How solid the portal list's background is. Set with the slider under the list's title.",
                new AcceptableValueRange<float>(0.1f, 1f)));
            _showCoordinates = Config.Bind("Map", "ShowCoordinates", true,
                "Each portal in the list shows where it is, (x, z). Set with the check box under the list's title.");
        }

        private RectTransform CanvasRect => (RectTransform)_canvas!.transform;

        /// <summary>
        /// True while a drag is running, or when the pointer is inside the list during selection.
        /// The map click and scroll patches use it.
        /// </summary>
        private bool PointerOverPanel()
        {
            if (_session?.Phase != Phase.Selecting || _canvas == null) return false;
            // During a drag the pointer can leave the panel, so every click and scroll is treated
            // as over it.
            if (_rebuildBlockers > 0) return true;
            Vector2 pointer = Input.mousePosition;
            return _listPanel != null && RectTransformUtility.RectangleContainsScreenPoint(_listPanel, pointer, null);
        }

        /// <summary>
        /// Takes the images, fonts, row prefab and scrollbar the list copies from the inventory
        /// screen. It needs only the wood background and the row prefab.
        /// </summary>
        private bool UiReady()
        {
            if (_woodTemplate != null && _rowTemplate != null) return true;
            InventoryGui? gui = InventoryGui.instance;
            if (gui == null) return false;
            Transform root = gui.transform;

            // Gives null when the path doesn't exist, so each lookup can fall back with ??.
            T Find<T>(string path) where T : Component
            {
                Transform found = root.Find(path);
                return found != null ? found.GetComponent<T>() : null!;
            }

            // Each look falls back to a second path, or to a plain colour later, if the first
            // isn't found.
            _woodTemplate = Find<Image>("root/Crafting/Bkg") ?? Find<Image>("root/Player/Bkg");
            _sunkenTemplate = Find<Image>("root/Player/sunken");
            _braidTemplate = Find<Image>("root/Crafting/BraidLineHorisontalMedium");
            _norse = Find<TMP_Text>("root/Crafting/topic")?.font;
            _serif = Find<TMP_Text>("root/Crafting/TabsButtons/Craft/Text")?.font ??
                     Find<TMP_Text>("root/Crafting/Decription/Description")?.font;
            _rowTemplate = gui.m_recipeElementPrefab;
            _scrollbarTemplate = gui.m_recipeListScroll;
            ScrollRect? recipeScroll = gui.GetComponentsInChildren<ScrollRect>(true)
                .FirstOrDefault(scroll => scroll.content == gui.m_recipeListRoot);
            // The recipe list's scroll speed is used when it is positive.
            if (recipeScroll != null && recipeScroll.scrollSensitivity > 0f)
                _scrollSensitivity = recipeScroll.scrollSensitivity;
            if (_woodTemplate == null || _rowTemplate == null)
            {
                Logger.LogWarning("The game's interface was not found where expected; portal boxes unavailable");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the list's overlay canvas next to the inventory screen, or returns the existing
        /// one after matching its scaling.
        /// </summary>
        private Transform? EnsureCanvas()
        {
            if (_canvas != null)
            {
                MatchScaler();
                return _canvas.transform;
            }
            InventoryGui? gui = InventoryGui.instance;
            if (gui == null) return null;
            // Removes any object of the same name under that parent before creating a new one, so
            // only one canvas exists.
            foreach (Transform stale in gui.transform.parent.Cast<Transform>().Where(t => t.name == CanvasName).ToList())
                Destroy(stale.gameObject);
            Canvas? guiCanvas = gui.GetComponentInChildren<Canvas>(true) ?? gui.GetComponentInParent<Canvas>();
            GameObject canvasObject = new(CanvasName, typeof(RectTransform));
            canvasObject.transform.SetParent(gui.transform.parent, false);
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws five steps above the inventory's canvas order.
            _canvas.sortingOrder = (guiCanvas != null ? guiCanvas.sortingOrder : 0) + 5;
            canvasObject.AddComponent<CanvasScaler>();
            canvasObject.AddComponent<GraphicRaycaster>();
            MatchScaler();
            return _canvas.transform;
        }

        /// <summary>
        /// Copies the inventory canvas scaling each time, so the list follows the game's interface
        /// scale.
        /// </summary>
        private void MatchScaler()
        {
            InventoryGui? gui = InventoryGui.instance;
            CanvasScaler? scaler = _canvas != null ? _canvas.GetComponent<CanvasScaler>() : null;
            CanvasScaler? source = gui != null
                ? gui.GetComponentInChildren<CanvasScaler>(true) ?? gui.GetComponentInParent<CanvasScaler>()
                : null;
            if (scaler == null || source == null) return;
            scaler.uiScaleMode = source.uiScaleMode;
            scaler.referenceResolution = source.referenceResolution;
            scaler.screenMatchMode = source.screenMatchMode;
            scaler.matchWidthOrHeight = source.matchWidthOrHeight;
            scaler.scaleFactor = source.scaleFactor;
            scaler.referencePixelsPerUnit = source.referencePixelsPerUnit;
        }

        /// <summary>
        /// Destroys the list and clears the drag state, so a later selection starts clean.
        /// </summary>
        private void ClosePanels()
        {
            if (_listPanel != null) Destroy(_listPanel.gameObject);
            _listPanel = null;
            _panelSignature = "";
            _rebuildBlockers = 0;
            _rowDragKey = "";
        }

        private void OnDestroy()
        {
            ClosePanels();
            if (_canvas != null) Destroy(_canvas.gameObject);
        }

        /// <summary>
        /// Keeps the list while selecting and removes it otherwise. It rebuilds only when its key
        /// changes, and never during a drag.
        /// </summary>
        private void TickPanels()
        {
            Session? session = _session;
            if (session == null || session.Phase != Phase.Selecting)
            {
                if (_listPanel != null) ClosePanels();
                return;
            }
            if (!UiReady() || EnsureCanvas() == null) return;
            LoadOrder();
            if (_rebuildBlockers > 0) return;
            List<PortalRecord> portals = OrderedPortals(session.Origin);
            // The key covers the portals and their names, the screen size, the saved position and
            // size, and the coordinates toggle. Opacity is applied live, so it isn't part of it.
            string signature = string.Join(";", portals.Select(p => PortalKey(p) + "=" + p.Name)) + "|" +
                               Screen.width + "x" + Screen.height + "|" + _portalListPosition.Value +
                               _portalListSize.Value + _showCoordinates.Value;
            if (signature == _panelSignature && _listPanel != null) return;
            _panelSignature = signature;
            BuildPanels(portals);
        }

        /// <summary>
        /// Rebuilds the list and keeps the scroll offset of the old one.
        /// </summary>
        private void BuildPanels(List<PortalRecord> portals)
        {
            float scrolled = ScrollOf(_listPanel);
            if (_listPanel != null) Destroy(_listPanel.gameObject);
            _listPanel = null;
            Rect canvas = CanvasRect.rect;
            // Without a saved position the list may use the canvas height minus 32; with one, 60
            // percent of it, and never less than 180.
            float defaultMax = _portalListPosition.Value.x < 0f ? canvas.height - 32f : canvas.height * 0.6f;
            _listPanel = BuildPanel(2, Tr("Portals"), portals, _portalListPosition, _portalListSize,
                new Vector2(16f, 16f), Mathf.Max(180f, defaultMax), scrolled);
        }

        /// <summary>
        /// Vertical scroll offset of a panel's list, or zero without a panel.
        /// </summary>
        private static float ScrollOf(RectTransform? panel)
        {
            ScrollRect? scroll = panel != null ? panel.GetComponentInChildren<ScrollRect>() : null;
            return scroll != null ? scroll.content.anchoredPosition.y : 0f;
        }

        /// <summary>
        /// Builds one list panel: wood background, title with count, divider, opacity slider,
        /// coordinates toggle, scrolling rows and resize grip.
        /// </summary>
        private RectTransform BuildPanel(int id, string title, List<PortalRecord> portals, ConfigEntry<Vector3> place,
            ConfigEntry<Vector2> size, Vector2 fallback, float defaultMax, float scrolled)
        {
            Rect canvas = CanvasRect.rect;
            float width = size.Value.x > 0f ? size.Value.x : 330f;
            // Height is the smallest of the saved or default height, the rows' height plus 118 for
            // the header and margins, and the canvas height. For example, 5 rows give 104 + 160 +
            // 14 = 278.
            float height = Mathf.Min(Mathf.Min(size.Value.y > 0f ? size.Value.y : defaultMax,
                104f + portals.Count * RowHeight + 14f), canvas.height);
            // A saved position in the lower half is anchored from the bottom; anything else,
            // including no saved position, from the top.
            bool anchoredBottom = place.Value.x >= 0f && place.Value.z >= 0.5f;
            RectTransform panel = NewRect(_canvas!.transform, "GattBox" + id);
            panel.anchorMin = panel.anchorMax = panel.pivot = anchoredBottom ? Vector2.zero : new Vector2(0f, 1f);
            panel.sizeDelta = new Vector2(width, height);
            Vector2 position = place.Value.x >= 0f ? new Vector2(place.Value.x, place.Value.y) : fallback;
            // Clamped so the panel stays inside the canvas after a resolution change.
            position.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, canvas.width - width));
            position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, canvas.height - height));
            // Top-anchored y is the distance from the top, so it is negated.
            panel.anchoredPosition = anchoredBottom ? position : new Vector2(position.x, -position.y);
            Image wood = panel.gameObject.AddComponent<Image>();
            CopyImage(_woodTemplate, wood);
            // The template's own alpha, which the opacity setting multiplies.
            float woodAlpha = wood.color.a;

            RectTransform header = NewRect(panel, "Header");
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, 50f);
            header.anchoredPosition = Vector2.zero;
            header.gameObject.AddComponent<Image>().color = Color.clear;
            // The title is centred; the portal count sits on the right of the same header.
            Text(header, title, 26f, WarmText, _norse, TextAlignmentOptions.Center, 0f, 0f, 0f, 4f);
            Text(header, portals.Count.ToString(), 17f, DimText, _serif, TextAlignmentOptions.Right, 0f, 0f, 20f, 6f);
            // Dragging the header moves the panel and saves its placement.
            PanelDrag drag = header.gameObject.AddComponent<PanelDrag>();
            drag.Owner = this;
            drag.Panel = panel;
            drag.Place = place;

            if (_braidTemplate != null)
            {
                RectTransform braid = NewRect(panel, "Braid");
                braid.anchorMin = new Vector2(0f, 1f);
                braid.anchorMax = new Vector2(1f, 1f);
                braid.pivot = new Vector2(0.5f, 0.5f);
                float braidHeight = _braidTemplate.rectTransform.rect.height > 1f
                    ? _braidTemplate.rectTransform.rect.height
                    : 16f;
                // The divider is centred on the header's lower edge, 50 units below the top.
                braid.offsetMin = new Vector2(10f, -50f - braidHeight / 2f);
                braid.offsetMax = new Vector2(-10f, -50f + braidHeight / 2f);
                Image braidImage = braid.gameObject.AddComponent<Image>();
                CopyImage(_braidTemplate, braidImage);
                braidImage.raycastTarget = false;
            }

            RectTransform box = NewRect(panel, "Box");
            box.anchorMin = Vector2.zero;
            box.anchorMax = Vector2.one;
            box.pivot = new Vector2(0.5f, 0.5f);
            box.offsetMin = new Vector2(Inset, Inset);
            // The row box fills the panel inside the inset, starting 92 units below the top, under
            // the slider and toggle.
            box.offsetMax = new Vector2(-Inset, -92f);
            Image boxImage = box.gameObject.AddComponent<Image>();
            if (_sunkenTemplate != null) CopyImage(_sunkenTemplate, boxImage);
            else boxImage.color = new Color(0f, 0f, 0f, 0.35f);
            float boxAlpha = boxImage.color.a;

            // Always scales the captured original alphas, so repeated slider moves don't compound.
            void ApplyOpacity(float opacity)
            {
                wood.color = new Color(wood.color.r, wood.color.g, wood.color.b, woodAlpha * opacity);
                boxImage.color = new Color(boxImage.color.r, boxImage.color.g, boxImage.color.b, boxAlpha * opacity);
            }

            ApplyOpacity(_listOpacity.Value);
            OpacitySlider(panel, ApplyOpacity);
            CoordinatesCheckBox(panel);
            RectTransform content = ScrollArea(box, portals.Count * RowHeight);
            for (int i = 0; i < portals.Count; i++) BuildRow(content, i, portals[i], portals);
            // Restores the previous scroll offset; the scroll rect clamps it if the list got
            // shorter.
            content.anchoredPosition = new Vector2(0f, scrolled);

            RectTransform resize = NewRect(panel, "Resize");
            // The grip sits at the free bottom-right corner for a top-anchored panel and at the
            // top-right corner, flipped, for a bottom-anchored one, since a panel grows away from
            // its anchor.
            resize.anchorMin = resize.anchorMax = resize.pivot =
                anchoredBottom ? new Vector2(1f, 1f) : new Vector2(1f, 0f);
            resize.sizeDelta = new Vector2(18f, 18f);
            resize.anchoredPosition = anchoredBottom ? new Vector2(-3f, -3f) : new Vector2(-3f, 3f);
            Image grip = resize.gameObject.AddComponent<Image>();
            grip.sprite = ResizeSprite();
            grip.color = new Color(0.85f, 0.68f, 0.4f, 0.9f);
            if (anchoredBottom) resize.localScale = new Vector3(1f, -1f, 1f);
            PanelResize resizer = resize.gameObject.AddComponent<PanelResize>();
            resizer.Owner = this;
            resizer.Panel = panel;
            resizer.Place = place;
            resizer.Size = size;
            resizer.FromTop = anchoredBottom;
            return panel;
        }

        /// <summary>
        /// Copies the split dialog's slider as the opacity control. Its gamepad hints and old
        /// listeners are dropped, and it does nothing when the template is missing.
        /// </summary>
        private void OpacitySlider(RectTransform panel, Action<float> apply)
        {
            Slider? template = InventoryGui.instance != null && InventoryGui.instance.m_splitDialog != null
                ? InventoryGui.instance.m_splitDialog.m_splitSlider
                : null;
            if (template == null) return;
            GameObject copy = Instantiate(template.gameObject, panel, false);
            copy.name = "Opacity";
            copy.SetActive(true);
            foreach (Transform hint in copy.GetComponentsInChildren<Transform>(true)
                         .Where(t => t.name.StartsWith("gamepad_hint")).ToList())
                Destroy(hint.gameObject);
            foreach (UIGamePad gamePad in copy.GetComponentsInChildren<UIGamePad>(true)) Destroy(gamePad);
            RectTransform rect = (RectTransform)copy.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(18f, -86f);
            rect.offsetMax = new Vector2(-138f, -66f);
            Slider slider = copy.GetComponent<Slider>();
            slider.onValueChanged = new Slider.SliderEvent();
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.wholeNumbers = false;
            slider.minValue = 0.1f;
            slider.maxValue = 1f;
            slider.SetValueWithoutNotify(_listOpacity.Value);
            slider.interactable = true;
            slider.onValueChanged.AddListener(value =>
            {
                // Snaps to 0.05 steps between 0.1 and 1. For example, 0.437 × 20 = 8.74, which
                // rounds to 9, giving 0.45.
                float opacity = Mathf.Round(Mathf.Clamp(value, 0.1f, 1f) * 20f) / 20f;
                apply(opacity);
                // The setting is written only when the snapped value changed.
                if (!Mathf.Approximately(_listOpacity.Value, opacity)) _listOpacity.Value = opacity;
            });
        }

        /// <summary>
        /// Copies the inventory's take-all button as a toggle for the coordinates; clicking it
        /// flips the setting, which changes the list key and triggers a rebuild.
        /// </summary>
        private void CoordinatesCheckBox(RectTransform panel)
        {
            Transform? takeAll = InventoryGui.instance != null
                ? InventoryGui.instance.transform.Find("root/Player/Container/TakeAll")
                : null;
            Button? template = takeAll != null ? takeAll.GetComponent<Button>() : null;
            if (template == null) return;
            GameObject copy = Instantiate(template.gameObject, panel, false);
            copy.name = "Coordinates";
            copy.SetActive(true);
            foreach (Transform child in copy.transform.Cast<Transform>().ToList())
                if (child.name.StartsWith("gamepad_hint")) Destroy(child.gameObject);
            foreach (UIGamePad gamePad in copy.GetComponentsInChildren<UIGamePad>(true)) Destroy(gamePad);
            foreach (ButtonTextColor textColor in copy.GetComponentsInChildren<ButtonTextColor>(true)) Destroy(textColor);
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true)) Destroy(localize);
            RectTransform rect = (RectTransform)copy.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(114f, 22f);
            rect.anchoredPosition = new Vector2(-16f, -76f);
            TMP_Text[] texts = copy.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text? label = texts.FirstOrDefault(t => t.name == "Text") ?? texts.FirstOrDefault();
            foreach (TMP_Text other in texts)
                if (other != label) other.gameObject.SetActive(false);
            if (label != null)
            {
                label.text = Tr("Coordinates");
                label.enableAutoSizing = false;
                label.fontSize = 15f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.alignment = TextAlignmentOptions.Center;
                RectTransform labelRect = (RectTransform)label.transform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(4f, 0f);
                labelRect.offsetMax = new Vector2(-4f, 0f);
                // Gold when coordinates are on, dim when off.
                label.color = _showCoordinates.Value ? OnGold : DimText;
            }
            Button button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = true;
            button.onClick.AddListener(() => _showCoordinates.Value = !_showCoordinates.Value);
        }

        /// <summary>
        /// Builds a masked, vertical-only scroll view inside the box and returns its content rect,
        /// with a copied scrollbar when one was found.
        /// </summary>
        private RectTransform ScrollArea(RectTransform box, float contentHeight)
        {
            float scrollbarWidth = _scrollbarTemplate != null
                ? Mathf.Max(8f, ((RectTransform)_scrollbarTemplate.transform).rect.width)
                : 0f;
            RectTransform view = NewRect(box, "View");
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.pivot = new Vector2(0.5f, 0.5f);
            view.offsetMin = new Vector2(6f, 6f);
            // The right margin makes room for the scrollbar plus four units.
            view.offsetMax = new Vector2(-(6f + (scrollbarWidth > 0f ? scrollbarWidth + 4f : 0f)), -6f);
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = Color.clear;
            RectTransform content = NewRect(view, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, contentHeight);
            content.anchoredPosition = Vector2.zero;
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = _scrollSensitivity;
            scroll.inertia = false;
            if (_scrollbarTemplate != null)
            {
                GameObject bar = Instantiate(_scrollbarTemplate.gameObject, box, false);
                bar.name = "Scrollbar";
                bar.SetActive(true);
                foreach (UIGamePad gamePad in bar.GetComponentsInChildren<UIGamePad>(true)) Destroy(gamePad);
                RectTransform barRect = (RectTransform)bar.transform;
                barRect.anchorMin = new Vector2(1f, 0f);
                barRect.anchorMax = new Vector2(1f, 1f);
                barRect.pivot = new Vector2(1f, 0.5f);
                barRect.sizeDelta = new Vector2(scrollbarWidth, -12f);
                barRect.anchoredPosition = new Vector2(-4f, 0f);
                Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
                scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
                scroll.verticalScrollbar = scrollbar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return content;
        }

        /// <summary>
        /// Adds one row from the recipe row prefab: icon, name, optional coordinates, a click that
        /// picks the portal, and a drag that reorders it.
        /// </summary>
        private void BuildRow(RectTransform content, int index, PortalRecord portal, List<PortalRecord> list)
        {
            GameObject row = Instantiate(_rowTemplate!, content, false);
            row.name = "Portal";
            row.SetActive(true);
            foreach (UIGamePad gamePad in row.GetComponentsInChildren<UIGamePad>(true)) Destroy(gamePad);
            RectTransform rect = (RectTransform)row.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, 30f);
            // Rows are 30 tall on a 32-unit pitch, so a 2-unit gap separates them.
            rect.anchoredPosition = new Vector2(0f, -index * RowHeight);
            Image? icon = row.transform.Find("icon")?.GetComponent<Image>();
            if (icon != null)
            {
                icon.sprite = PortalSprite();
                icon.color = Color.white;
            }
            TMP_Text? label = row.transform.Find("name")?.GetComponent<TMP_Text>();
            if (label != null)
            {
                // Wraps the name in noparse after removing any closing noparse tag, so tags typed
                // into a portal name show as plain text.
                label.text = "<noparse>" + DisplayPortalName(portal.Name).Replace("</noparse>", "") + "</noparse>";
                label.color = PlainText;
                label.enableAutoSizing = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // Coordinates are a right-aligned copy of the name label, and the name is
                // shortened by their width plus the inset.
                if (_showCoordinates.Value)
                {
                    string coordinates = "(" + Mathf.RoundToInt(portal.Position.x) + ", " +
                                         Mathf.RoundToInt(portal.Position.z) + ")";
                    RectTransform labelRect = (RectTransform)label.transform;
                    TMP_Text coordinatesText = Instantiate(label, label.transform.parent, false);
                    coordinatesText.name = "coords";
                    coordinatesText.text = coordinates;
                    coordinatesText.color = DimText;
                    coordinatesText.alignment = TextAlignmentOptions.Right;
                    coordinatesText.overflowMode = TextOverflowModes.Overflow;
                    float coordinatesWidth = coordinatesText.GetPreferredValues(coordinates).x + 4f;
                    RectTransform coordinatesRect = (RectTransform)coordinatesText.transform;
                    coordinatesRect.anchorMin = new Vector2(1f, labelRect.anchorMin.y);
                    coordinatesRect.anchorMax = new Vector2(1f, labelRect.anchorMax.y);
                    coordinatesRect.pivot = new Vector2(1f, labelRect.pivot.y);
                    coordinatesRect.sizeDelta = new Vector2(coordinatesWidth, labelRect.sizeDelta.y);
                    coordinatesRect.anchoredPosition = new Vector2(-6f, labelRect.anchoredPosition.y);
                    labelRect.anchorMax = new Vector2(1f, labelRect.anchorMax.y);
                    labelRect.offsetMax = new Vector2(-(coordinatesWidth + Inset), labelRect.offsetMax.y);
                }
            }
            // Hides the parts of the recipe row that have no meaning for a portal.
            row.transform.Find("Durability")?.gameObject.SetActive(false);
            row.transform.Find("QualityLevel")?.gameObject.SetActive(false);
            row.transform.Find("selected")?.gameObject.SetActive(false);
            Button button = row.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            ZDOID id = portal.Id;
            button.onClick.AddListener(() =>
            {
                // A click that ends a row drag is ignored, since _rowDragKey is still set for 0.1
                // s.
                if (_rowDragKey.Length == 0) _pendingPick = id;
            });
            RowReorder reorder = row.AddComponent<RowReorder>();
            reorder.Owner = this;
            reorder.Key = PortalKey(portal);
            reorder.List = list;
            reorder.Content = content;
        }

        private static RectTransform NewRect(Transform parent, string name)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Creates a stretched, non-clickable text with margins, no wrapping and an ellipsis.
        /// </summary>
        private static TMP_Text Text(Transform parent, string text, float size, Color color, TMP_FontAsset? font,
            TextAlignmentOptions align, float left, float bottom, float right, float top)
        {
            RectTransform rect = NewRect(parent, "Text");
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            // The component is added while the object is inactive and the font is set before the
            // object is enabled.
            rect.gameObject.SetActive(false);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            rect.gameObject.SetActive(true);
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.richText = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Copies the visual settings of an image; a missing template leaves the target as it is.
        /// </summary>
        private static void CopyImage(Image? from, Image to)
        {
            if (from == null) return;
            to.sprite = from.sprite;
            to.type = from.type;
            to.material = from.material;
            to.color = from.color;
            to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
            to.fillCenter = from.fillCenter;
        }

        /// <summary>
        /// Builds the resize grip once: a 16×16 texture with three two-pixel diagonal stripes where
        /// x − y is 0–1, 5–6 or 10–11.
        /// </summary>
        private Sprite ResizeSprite()
        {
            if (_resizeSprite != null) return _resizeSprite;
            Texture2D texture = new(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    int diagonal = x - y;
                    bool on = diagonal is 0 or 1 or 5 or 6 or 10 or 11;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, on ? 1f : 0f));
                }
            }
            texture.Apply();
            _resizeSprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            return _resizeSprite;
        }

        /// <summary>
        /// Counts a starting drag; only the first of overlapping drags records the start time.
        /// </summary>
        private void BeginInteraction()
        {
            if (_rebuildBlockers++ == 0) _interactionStartedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Ends one drag. When the last ends, PhaseStart moves forward by the drag time. For
        /// example, 40 s into a 60 s limit, a 15 s drag leaves the trip at 40 s again.
        /// </summary>
        private void EndInteraction()
        {
            if (_rebuildBlockers <= 0) return;
            _rebuildBlockers--;
            if (_rebuildBlockers == 0 && _session != null)
                _session.PhaseStart += Time.realtimeSinceStartup - _interactionStartedAt;
        }

        /// <summary>
        /// Divides the pointer movement by the canvas scale to convert screen pixels to canvas
        /// units.
        /// </summary>
        private Vector2 CanvasDelta(PointerEventData data)
        {
            return data.delta / (_canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f);
        }

        /// <summary>
        /// Saves the panel's placement from its actual corners, anchored to whichever half of the
        /// canvas holds its centre, then forces a rebuild with that anchor.
        /// </summary>
        private void SavePlacement(RectTransform panel, ConfigEntry<Vector3> place)
        {
            Rect canvas = CanvasRect.rect;
            Vector3[] corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            Vector2 bottomLeft = CanvasRect.InverseTransformPoint(corners[0]);
            Vector2 topRight = CanvasRect.InverseTransformPoint(corners[2]);
            // A negative x would read back as the default placement.
            float left = Mathf.Max(0f, bottomLeft.x - canvas.xMin);
            float bottom = bottomLeft.y - canvas.yMin;
            float top = canvas.yMax - topRight.y;
            // The lower half stores the distance from the bottom with anchor 1; the upper half
            // stores the distance from the top with anchor 0.
            bool lowerHalf = (bottomLeft.y + topRight.y) / 2f < canvas.center.y;
            place.Value = lowerHalf
                ? new Vector3(Mathf.Round(left), Mathf.Round(bottom), 1f)
                : new Vector3(Mathf.Round(left), Mathf.Round(top), 0f);
            _panelSignature = "";
        }

        /// <summary>
        /// Called through Invoke 0.1 s after a row drag, which lets the click fired at the end of
        /// the drag be ignored.
        /// </summary>
        private void ClearRowDrag()
        {
            _rowDragKey = "";
        }

        /// <summary>
        /// Header handler: moves the panel with the pointer and saves its placement when the drag
        /// ends.
        /// </summary>
        private sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public PortalNetworkPlugin Owner = null!;
            public RectTransform Panel = null!;
            public ConfigEntry<Vector3> Place = null!;

            public void OnBeginDrag(PointerEventData data)
            {
                Owner.BeginInteraction();
            }

            public void OnDrag(PointerEventData data)
            {
                Panel.anchoredPosition += Owner.CanvasDelta(data);
            }

            public void OnEndDrag(PointerEventData data)
            {
                Owner.SavePlacement(Panel, Place);
                Owner.EndInteraction();
            }
        }

        /// <summary>
        /// Grip handler: resizes the panel during the drag, then saves size and placement.
        /// </summary>
        private sealed class PanelResize : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public PortalNetworkPlugin Owner = null!;
            public RectTransform Panel = null!;
            public ConfigEntry<Vector3> Place = null!;
            public ConfigEntry<Vector2> Size = null!;
            public bool FromTop;

            public void OnBeginDrag(PointerEventData data)
            {
                Owner.BeginInteraction();
            }

            public void OnDrag(PointerEventData data)
            {
                Vector2 delta = Owner.CanvasDelta(data);
                Vector2 size = Panel.sizeDelta;
                size.x = Mathf.Clamp(size.x + delta.x, 220f, 900f);
                // Height stays between 168 and 2000 and width between 220 and 900. Dragging up
                // grows a bottom-anchored panel, and dragging down grows a top-anchored one.
                size.y = Mathf.Clamp(size.y + (FromTop ? delta.y : -delta.y), 168f, 2000f);
                Panel.sizeDelta = size;
            }

            public void OnEndDrag(PointerEventData data)
            {
                Size.Value = new Vector2(Mathf.Round(Panel.sizeDelta.x), Mathf.Round(Panel.sizeDelta.y));
                Owner.SavePlacement(Panel, Place);
                Owner.EndInteraction();
            }
        }

        /// <summary>
        /// Row handler: shows a drop line under the pointer and reorders on release.
        /// </summary>
        private sealed class RowReorder : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public PortalNetworkPlugin Owner = null!;
            public string Key = "";
            public List<PortalRecord> List = null!;
            public RectTransform Content = null!;
            private RectTransform? _marker;
            private bool _after;
            private string _target = "";

            public void OnBeginDrag(PointerEventData data)
            {
                Owner.BeginInteraction();
                Owner._rowDragKey = Key;
                _marker = NewRect(Content, "DropLine");
                _marker.anchorMin = new Vector2(0f, 1f);
                _marker.anchorMax = new Vector2(1f, 1f);
                _marker.pivot = new Vector2(0.5f, 0.5f);
                _marker.sizeDelta = new Vector2(0f, 3f);
                Image line = _marker.gameObject.AddComponent<Image>();
                line.color = WarmText;
                line.raycastTarget = false;
                _marker.gameObject.SetActive(false);
            }

            public void OnDrag(PointerEventData data)
            {
                if (_marker == null || List.Count == 0) return;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Content, data.position, null, out Vector2 local))
                    return;
                // Row under the pointer, from its distance below the content's top, clamped to the
                // list. The lower half of a row means after it. For example, 75 units down gives
                // row 2 with 11 left over, so the drop goes before row 2.
                float fromTop = Content.rect.yMax - local.y;
                int index = Mathf.Clamp(Mathf.FloorToInt(fromTop / RowHeight), 0, List.Count - 1);
                _after = fromTop - index * RowHeight > RowHeight / 2f;
                _target = Owner.PortalKey(List[index]);
                // The line is hidden while the pointer is over the dragged row itself.
                _marker.gameObject.SetActive(_target != Key);
                _marker.anchoredPosition = new Vector2(0f, -(index + (_after ? 1 : 0)) * RowHeight + 1f);
            }

            public void OnEndDrag(PointerEventData data)
            {
                if (_marker != null) Destroy(_marker.gameObject);
                // Saves only a real move onto another row; the rebuild runs either way once the
                // drag ends.
                if (_target.Length > 0 && _target != Key) Owner.MoveInOrder(List, Key, _target, _after);
                Owner._panelSignature = "";
                Owner.EndInteraction();
                Owner.Invoke(nameof(ClearRowDrag), 0.1f);
            }
        }
    }
}
