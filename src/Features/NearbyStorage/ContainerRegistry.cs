/*
 * Tracks registered containers with their network views, works out which ones a player may draw
 * from, and caches those answers briefly. Nearby builds a distance-sorted list, and PreviewCount
 * layers a per-item count cache over it; both reuse results for 0.2 seconds while the player stays
 * within 1 unit of the cached position. Request sends an RPC that is handled by GrantOwnership,
 * which acts only on the peer owning the chest and checks the sender before handing over the
 * chest's ZDO. Register installs that handler per container, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.NearbyStorage;

internal sealed class ContainerRegistry : IDisposable
{
    private const string RequestRpc = "Ragnarok_RequestNearbyChest_v1";
    /// <summary>
    /// Accessors for private game members, resolved once when the type loads.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static readonly Func<Container, long, bool> CheckAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    private static readonly FieldInfo AllWards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly Func<PrivateArea, bool> WardEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    private static readonly Func<PrivateArea, Vector3, float, bool> WardInside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
    private static readonly Func<PrivateArea, long, bool> WardPermitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), nameof(PrivateArea.IsPermitted)));
    private readonly StorageSettings settings;
    private readonly Dictionary<Container, ZNetView> containers = [];
    /// <summary>
    /// Time of the last ownership request per container, used to send at most one per second.
    /// </summary>
    private readonly Dictionary<Container, float> requests = [];
    /// <summary>
    /// Frame of the last Load per container, so Refresh reloads each chest at most once per frame.
    /// </summary>
    private readonly Dictionary<Container, int> loadedFrames = [];
    private List<Container> nearby = [];
    private Player nearbyPlayer;
    private float nearbyUntil;
    private float nearbyRange;
    private Vector3 nearbyPosition;
    private int nearbyFrame = -1;
    private readonly List<Inventory> previewSources = [];
    private readonly Dictionary<(string Name, int Quality, bool MatchWorldLevel), int> previewCounts = [];
    private Player previewPlayer;
    private float previewUntil;
    private float previewRange;
    private int previewWorld;
    private Vector3 previewPosition;
    private float messageTime;

    internal ContainerRegistry(StorageSettings settings) => this.settings = settings;

    /// <summary>
    /// Registers every container already in the scene, since the Awake postfix only sees containers
    /// that wake afterward.
    /// </summary>
    internal void Initialize()
    {
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            Register(container);
    }

    internal void Register(Container container)
    {
        // Destroyed or duplicate containers and containers without a valid view are ignored.
        if (!container || containers.ContainsKey(container)) return;
        var view = View(container);
        if (!view || !view.IsValid()) return;
        containers.Add(container, view);
        // Invalidates both caches so the next Nearby or PreviewCount call includes the new chest.
        nearbyFrame = -1;
        nearbyUntil = previewUntil = 0f;
        view.Register<long>(RequestRpc, (sender, playerId) => GrantOwnership(container, sender, playerId));
    }

    /// <summary>
    /// The cached list is reused when the player, range and position (moved less than 1 unit)
    /// match, and either it was built this frame or fresh is false and 0.2 s has not passed. With
    /// fresh set, a second call in the same frame still reuses the list.
    /// </summary>
    internal List<Container> Nearby(Player player, bool fresh = false)
    {
        var range = settings.EffectiveRange;
        var position = player.transform.position;
        if (nearbyPlayer == player && nearbyRange == range && (position - nearbyPosition).sqrMagnitude < 1f &&
            (nearbyFrame == Time.frameCount || (!fresh && Time.unscaledTime < nearbyUntil))) return nearby;
        // Removes destroyed containers from all three maps before rebuilding.
        foreach (var stale in containers.Keys.Where(c => !c).ToArray()) { containers.Remove(stale); requests.Remove(stale); loadedFrames.Remove(stale); }
        nearbyFrame = Time.frameCount;
        nearbyUntil = Time.unscaledTime + 0.2f;
        nearbyPosition = position;
        nearbyRange = range;
        nearbyPlayer = player;
        nearby = containers.Keys
            .Where(c => CanAccess(c, player))
            .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude)
            .ThenBy(c => c.GetInstanceID())
            .ToList();
        return nearby;
    }

    /// <summary>
    /// Returns 0 when the feature is off. It counts chests only, not the player's inventory.
    /// Example: chests holding 5 and 3 of an item give 8, which is memoised per key until the
    /// sources are rebuilt.
    /// </summary>
    internal int PreviewCount(Player player, string name, int quality, bool matchWorldLevel)
    {
        if (!settings.Enabled.Value) return 0;
        var position = player.transform.position;
        // The sources are rebuilt when the player, range or world level changes, when the player
        // moves 1 unit or more, or when 0.2 s has passed.
        if (previewPlayer != player || Time.unscaledTime >= previewUntil || previewRange != settings.EffectiveRange || previewWorld != Game.m_worldLevel || (position - previewPosition).sqrMagnitude >= 1f)
        {
            previewPlayer = player;
            previewUntil = Time.unscaledTime + 0.2f;
            previewRange = settings.EffectiveRange;
            previewWorld = Game.m_worldLevel;
            previewPosition = position;
            previewSources.Clear();
            previewCounts.Clear();
            foreach (var container in Nearby(player))
                if (CanAccess(container, player))
                {
                    Refresh(container);
                    previewSources.Add(container.GetInventory());
                }
        }

        var key = (name, quality, matchWorldLevel);
        if (previewCounts.TryGetValue(key, out var sourceCount)) return sourceCount;
        foreach (var source in previewSources) sourceCount += source.CountItems(name, quality, matchWorldLevel);
        previewCounts[key] = sourceCount;
        return sourceCount;
    }

    internal void InvalidatePreview() => previewUntil = 0f;

    internal bool CanAccess(Container container, Player player, bool allowOpen = false)
    {
        // Only player-built pieces with a creator qualify. Tombstones, wagons, root-override
        // containers and auto-destroying containers are excluded.
        if (!settings.Enabled.Value || !container || !player || !container.isActiveAndEnabled) return false;
        var piece = container.GetComponent<Piece>();
        if (!piece || piece.GetCreator() == 0L || container.GetComponent<TombStone>() || container.m_wagon ||
            container.m_rootObjectOverride || container.m_autoDestroyEmpty) return false;
        var view = View(container);
        // Busy chests are rejected, either in use locally or flagged in use on a ZDO this peer
        // doesn't own. The exception is when allowOpen is set and this peer owns the view.
        if (!view || !view.IsValid() || container.GetInventory() == null ||
            ((!allowOpen || !view.IsOwner()) && (container.IsInUse() || (!view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse) != 0))))
            return false;
        // Remote players use the configured Range value, as when GrantOwnership checks a
        // requester. Example: with range 10, a chest 10.5 away fails, since 110.25 > 100.
        var range = player == Player.m_localPlayer ? settings.EffectiveRange : settings.Range.Value;
        if ((container.transform.position - player.transform.position).sqrMagnitude > range * range) return false;
        return CheckAccess(container, player.GetPlayerID()) && HasWardAccess(container.transform.position, player.GetPlayerID());
    }

    /// <summary>
    /// A covering, enabled ward blocks access unless the player created it or is permitted by it. A
    /// single ward that allows the player is enough. Example: with two overlapping wards, being
    /// permitted in either one returns true, and with no covering ward the result is true.
    /// </summary>
    internal static bool HasWardAccess(Vector3 position, long playerId)
    {
        var blocked = false;
        foreach (var area in (List<PrivateArea>)AllWards.GetValue(null))
        {
            if (!area || !WardEnabled(area) || !WardInside(area, position, 0f)) continue;
            blocked = true;
            var piece = area.GetComponent<Piece>();
            if ((piece && piece.GetCreator() == playerId) || WardPermitted(area, playerId)) return true;
        }
        return !blocked;
    }

    internal void Refresh(Container container)
    {
        if (!loadedFrames.TryGetValue(container, out var frame) || frame != Time.frameCount)
        {
            Load(container);
            loadedFrames[container] = Time.frameCount;
        }
    }

    /// <summary>
    /// False for a destroyed container or a missing view.
    /// </summary>
    internal bool IsOwned(Container container) => container && View(container) && View(container).IsOwner();

    internal void Request(Container container, Player player)
    {
        if (IsOwned(container) || !CanAccess(container, player)) return;
        // Example: a request at 3.0 s makes a second call at 3.5 s return early, while a call at
        // 4.0 s is sent.
        if (requests.TryGetValue(container, out var time) && Time.unscaledTime - time < 1f) return;
        requests[container] = Time.unscaledTime;
        View(container).InvokeRPC(RequestRpc, player.GetPlayerID());
    }

    internal void ShowPending(Player player)
    {
        // Shows the waiting message at most once every 2 seconds.
        if (Time.unscaledTime < messageTime) return;
        messageTime = Time.unscaledTime + 2f;
        player.Message(MessageHud.MessageType.Center, "Ironbound: waiting for access to a shared chest.");
    }

    private void GrantOwnership(Container container, long sender, long playerId)
    {
        if (!IsOwned(container)) return;
        var player = Player.GetPlayer(playerId);
        if (!player) return;
        var playerView = player.GetComponent<ZNetView>();
        // The sender must own the player's ZDO, which ties the request to the peer controlling
        // that player. Access is then rechecked from this side using the remote range.
        if (!playerView || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender || !CanAccess(container, player))
            return;
        var view = View(container);
        // Essential ordering: the client first needs the chest ZDO so Container.Load can
        // replace its local inventory. Only after that does ownership flip so the client
        // still has permission to apply the fresh snapshot.
        ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
        view.GetZDO().SetOwner(sender);
    }

    /// <summary>
    /// Unregisters the handler on every view that still exists, then empties all caches.
    /// </summary>
    public void Dispose()
    {
        foreach (var view in containers.Values)
            if (view) view.Unregister(RequestRpc);
        containers.Clear(); requests.Clear(); loadedFrames.Clear(); nearby.Clear();
        previewSources.Clear(); previewCounts.Clear();
        previewPlayer = null; nearbyPlayer = null; nearbyFrame = -1;
    }
}
