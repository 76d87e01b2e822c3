/*
 * Runs a server-authoritative service for binding a tamed, saddled animal to a player and
 * whistling it to that player, over peer RPCs. Tick drives it every frame: it resets on a host or
 * world change, registers handlers on each connected peer, and runs queued owner tasks. On the
 * server, Tick also loads the world-scoped bond and progression stores and advances pending
 * bindings and summons. A summon goes request, client arrival check, windup, final check,
 * temperament roll, then a move done by the server or by the animal's owning peer. Binding stamps
 * a GUID marker onto the animal's ZDO. Stamina costs and Riding XP reach players as numbered
 * receipts that each client applies once and acknowledges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.Mounts
{
    /// <summary>
    /// One live instance is kept in Instance. Dictionaries keyed by player ID hold server-side
    /// state. ownerTasks and executed hold client-side state, for work the server asks the animal's
    /// owner to do.
    /// </summary>
    internal sealed class MountService : IDisposable
    {
        /// <summary>
        /// All twelve names are registered per connection in Register and removed in Unregister.
        /// Both ends must use identical names, or the calls go unanswered.
        /// </summary>
        private const string RequestRpc = "Ragnarok_MountRequest1", ReplyRpc = "Ragnarok_MountReply1",
            MoveRpc = "Ragnarok_MountMove1", AckRpc = "Ragnarok_MountAck1",
            GestureRpc = "Ragnarok_MountGesture1", CombatRpc = "Ragnarok_MountCombat1",
            SpotRpc = "Ragnarok_MountSpot3", SpotReplyRpc = "Ragnarok_MountSpotReply3",
            MarkRpc = "Ragnarok_MountMark1", MarkAckRpc = "Ragnarok_MountMarkAck1",
            ReceiptRpc = "Ragnarok_MountReceipt3", ReceiptAckRpc = "Ragnarok_MountReceiptAck3";
        /// <summary>
        /// ZDO string key holding a 32-hex-digit GUID in "N" format. It is written onto the
        /// animal's network record and persists with the world, so it can find the animal after a
        /// reload.
        /// </summary>
        internal const string MarkerKey = "ragnarok.mount.identity";
        /// <summary>
        /// Compared by value in Finish, to grant progression, and in Message, to raise
        /// ArrivalConfirmed. Both paths rely on this exact constant being the arrival text.
        /// </summary>
        private const string ArrivedMessage = "Your mount has arrived.";
        /// <summary>
        /// Set by the constructor; Dispose clears it only while it still points at this instance.
        /// </summary>
        internal static MountService Instance;
        internal readonly MountSettings Settings;
        private readonly ManualLogSource log;
        /// <summary>
        /// Cached so Tick can detect a new ZNet or world UID; world 0 means no world is loaded.
        /// </summary>
        private ZNet net; private long world;
        private MountBondStore store;
        private MountProgressStore progress;
        /// <summary>
        /// storeFailed stops Tick from retrying a failed store load every frame until Reset.
        /// serverSeen only chooses which "not ready" text Send shows.
        /// </summary>
        private bool storeFailed, serverSeen;
        /// <summary>
        /// Deadlines in Time.unscaledTime seconds. saveMarkersAt of 0 means no deferred world save
        /// is scheduled.
        /// </summary>
        private float helloAt, pruneAt, saveMarkersAt;
        /// <summary>
        /// Raised with the whistling player's ZDOID, directly on the server and via GestureRpc on
        /// clients.
        /// </summary>
        internal Action<ZDOID> Whistled;
        /// <summary>
        /// Raised from Message when the arrival text is shown and a bound mount ID is known.
        /// </summary>
        internal Action<ZDOID> ArrivalConfirmed;
        /// <summary>
        /// registered prevents duplicate handler registration on one connection. greeted limits the
        /// handshake log and the outdated-client text to once per connection.
        /// </summary>
        private readonly HashSet<ZRpc> registered = new HashSet<ZRpc>(), greeted = new HashSet<ZRpc>();
        /// <summary>
        /// At most one summon per player ID; Request refuses a new one while an entry exists.
        /// </summary>
        private readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Absolute server times before which another whistle is refused. The entry is removed on
        /// failures so the player can retry at once.
        /// </summary>
        private readonly Dictionary<long, double> cooldowns = new Dictionary<long, double>();
        /// <summary>
        /// Last accepted request time per player, for the 0.75 second throttle in Request.
        /// </summary>
        private readonly Dictionary<long, double> requests = new Dictionary<long, double>();
        /// <summary>
        /// Tokens of owner tasks already accepted, so a repeated Move or Mark with the same token
        /// is never run twice. Once 4096 tokens are held, QueueOwnerTask accepts nothing more until
        /// Reset.
        /// </summary>
        private readonly HashSet<string> executed = new HashSet<string>();
        /// <summary>
        /// Last combat time in server seconds per ZDO, fed by MarkCombat and CombatRpc, read by
        /// Validate, pruned every 30 seconds in Tick.
        /// </summary>
        private readonly Dictionary<ZDOID, double> combat = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Absolute server time until which an animal that just hesitated or refused is treated
        /// with grace by MountTemperament.Respond.
        /// </summary>
        private readonly Dictionary<ZDOID, double> temperamentGrace = new Dictionary<ZDOID, double>();
        private readonly System.Random temperamentRandom = new System.Random();
        /// <summary>
        /// Marker to ZDO index built by IndexBonds. A null value records that two or more ZDOs
        /// carry the same marker, so Resolve treats it as unresolved.
        /// </summary>
        private readonly Dictionary<string, ZDO> marked = new Dictionary<string, ZDO>(StringComparer.Ordinal);
        /// <summary>
        /// In-progress bindings per player; a player cannot bind and summon at once.
        /// </summary>
        private readonly Dictionary<long, Binding> binding = new Dictionary<long, Binding>();
        private readonly Dictionary<string, OwnerTask> ownerTasks = new Dictionary<string, OwnerTask>();
        /// <summary>
        /// Protocol number each connection sent with its last request; only 3 is accepted for
        /// requests and owner work.
        /// </summary>
        private readonly Dictionary<ZRpc, int> protocols = new Dictionary<ZRpc, int>();
        /// <summary>
        /// Field accessor for ZDOMan's private ID-to-ZDO dictionary. It is used for full scans of
        /// every known record when indexing and checking marker uniqueness.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Records = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        /// <summary>
        /// Delegate to ZNet's non-public SaveWorld(bool), used to persist freshly written markers.
        /// </summary>
        private static readonly Action<ZNet, bool> SaveWorld = AccessTools.MethodDelegate<Action<ZNet, bool>>(AccessTools.Method(typeof(ZNet), "SaveWorld", new[] { typeof(bool) }));
        internal bool Available { get; private set; }
        internal ZDOID Bound { get; private set; }
        internal string BoundName { get; private set; } = "No mount bound";
        internal string LastMessage { get; private set; } = "";
        internal string BoundCondition { get; private set; } = "";
        /// <summary>
        /// Player-facing estimate built from the local Riding level. The percent shown is the
        /// configured StaminaPercent scaled by one minus MountProgression.Factor(ride), beside the
        /// absolute cost and the windup in seconds.
        /// </summary>
        internal string SummonEstimate
        {
            get
            {
                var player = Player.m_localPlayer;
                if (!player) return "";
                float ride = LocalRide(player);
                float cost = MountProgression.Cost(player.GetMaxStamina(), ride, Settings.StaminaPercent.Value);
                return $"Riding {ride:0} · summon {cost:0.#} stamina ({Settings.StaminaPercent.Value * (1f - MountProgression.Factor(ride)):0.#}%) · whistle {MountProgression.Windup(ride, Settings.ExpertWindup.Value):0.##}s";
            }
        }
        /// <summary>
        /// Condition is inserted on its own line only when non-empty.
        /// </summary>
        internal string CompanionSummary => BoundName + (BoundCondition.Length > 0 ? "\n" + BoundCondition : "") + "\n" + SummonEstimate;
        internal MountService(MountSettings settings, ManualLogSource log) { Settings = settings; this.log = log; Instance = this; }
        /// <summary>
        /// Runs every frame on both host and clients. The order matters: detect a reset, register
        /// peers, run owner tasks, then either server work or the client hello.
        /// </summary>
        internal void Tick()
        {
            var n = ZNet.instance;
            // A missing ZNet or world yields 0, which makes the guard below return early.
            long id = n != null && n.GetWorld() != null ? n.GetWorldUID() : 0;
            // Any change of ZNet or world wipes every session dictionary and handler, so nothing
            // from a previous world can act on the new one.
            if (n != net || id != world) { Reset(); net = n; world = id; }
            if (!net || world == 0 || !ZNetScene.instance || ZDOMan.instance is not { })
                return;
            // Every 30 seconds, combat entries older than CombatQuiet plus 5 seconds are dropped.
            // For example, with CombatQuiet 10 at time 100, entries before 85 go. Grace entries
            // whose time has passed are also dropped.
            if (Time.unscaledTime >= pruneAt)
            {
                pruneAt = Time.unscaledTime + 30f;
                double stale = net.GetTimeSeconds() - Settings.CombatQuiet.Value - 5d;
                foreach (var k in combat.Where(p => p.Value < stale).Select(p => p.Key).ToArray()) combat.Remove(k);
                foreach (var k in temperamentGrace.Where(p => p.Value <= net.GetTimeSeconds()).Select(p => p.Key).ToArray()) temperamentGrace.Remove(k);
            }
            // Peers with a zero UID or no RPC are skipped until their handshake completes.
            foreach (var peer in net.GetPeers())
                if (peer.m_rpc != null && peer.m_uid != 0) Register(peer.m_rpc);
            // Connections no longer in the peer list lose their handlers and per-connection state.
            foreach (var rpc in registered.ToArray()) if (Peer(rpc) == null) Unregister(rpc);
            // On the server FromServer is false for any sender, so tasks there are simply
            // discarded; tasks are only queued on clients.
            RunOwnerTasks();
            if (net.IsServer())
            {
                // The store loads lazily once the server tick first runs. Its path is a per-world
                // file named by the world UID, with sibling progress and recovery files. Legacy
                // recovery runs before IndexBonds so any markers it writes are indexed.
                if (store == null && !storeFailed) try
                {
                    string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "ragnarok", "mount-bonds", world.ToString(CultureInfo.InvariantCulture) + ".txt");
                    store = new MountBondStore(path, world);
                    progress = new MountProgressStore(path + ".progress", world);
                    RecoverLegacyBonds(path + ".recover");
                    log.LogInfo("Mount server ready; world-scoped bond store loaded."); IndexBonds();
                    // Only the first 32 bond records are logged at load, to bound log size.
                    foreach (var saved in store.Current.Mounts.Take(32))
                    {
                        var animal = Resolve(saved);
                        if (animal != null) LogMountState(animal, "bound record loaded");
                        else if (string.IsNullOrEmpty(saved.Marker)) log.LogWarning("Legacy mount bond requires recovery/rebinding; cached network IDs cannot identify an animal after save/load.");
                    }
                }
                catch (Exception error) { store = null; progress = null; storeFailed = true; log.LogError("Mount bonds/progression could not load; feature disabled: " + error); }
                // The host's own availability follows the store directly, with no handshake
                // needed.
                Available = store != null;
                // A host player refreshes the displayed bond every frame. Every 3 seconds, any
                // pending receipt is applied locally, since the host has no RPC round trip.
                if (Player.m_localPlayer)
                {
                    UpdateLocalBond(Player.m_localPlayer.GetPlayerID());
                    if (Time.unscaledTime >= helloAt)
                    {
                        helloAt = Time.unscaledTime + 3f;
                        DeliverReceipt(null, Player.m_localPlayer.GetPlayerID());
                    }
                }
                // ToArray copies are needed because advancing can remove the entry being visited.
                foreach (var active in binding.ToArray()) AdvanceBinding(active.Key, active.Value);
                foreach (var item in pending.ToArray()) Advance(item.Key, item.Value);
                // The save is deferred 5 seconds after a bind or recovery, so the new marker lands
                // in the world file; a failing save is only logged.
                if (saveMarkersAt > 0 && Time.unscaledTime >= saveMarkersAt) { saveMarkersAt = 0; try { SaveWorld(net, false); } catch (Exception error) { log.LogError("Mount marker world save failed: " + error); } }
            }
            else if (Player.m_localPlayer && Time.unscaledTime >= helloAt)
            {
                helloAt = Time.unscaledTime + 3f;
                net.GetServerPeer()?.m_rpc?.Invoke(RequestRpc, Package(0, ZDOID.None));
            }
        }
        /// <summary>
        /// Request wire format is action, mount ID, then protocol 3. The server reads a missing
        /// trailing int as protocol 1 and rejects it.
        /// </summary>
        private static ZPackage Package(int action, ZDOID mount)
        { var p = new ZPackage(); p.Write(action); p.Write(mount); p.Write(3); return p; }
        private void Register(ZRpc rpc)
        {
            // HashSet.Add returns false for a known connection, so handlers are registered once.
            if (!registered.Add(rpc)) return;
            // Client side. The receipt is applied only if it names this world, and the
            // acknowledgement is sent only when ApplyReceipt returns true. That includes receipts
            // already applied, so a lost acknowledgement is repeated.
            rpc.Register<ZPackage>(ReceiptRpc, (sender, p) => Guard(() =>
            {
                if (!FromServer(sender)) return;
                long worldId = p.ReadLong(), user = p.ReadLong(), sequence = p.ReadLong();
                float cost = p.ReadSingle(), xp = p.ReadSingle();
                if (worldId != world || !ApplyReceipt(user, sequence, cost, xp)) return;
                var ack = new ZPackage(); ack.Write(worldId); ack.Write(sequence);
                sender.Invoke(ReceiptAckRpc, ack);
            }));
            // Server side. The acknowledgement is attributed to the player behind the sending
            // connection, not to an ID in the packet.
            rpc.Register<ZPackage>(ReceiptAckRpc, (sender, p) => Guard(() =>
            {
                if (!net || !net.IsServer() || p.ReadLong() != world) return;
                var player = RequestPlayer(sender);
                long sequence = p.ReadLong();
                if (player != null) progress?.Ack(player.User, sequence);
            }));
            // Combat reports from clients count only for ZDOs owned by the reporting peer.
            rpc.Register<ZDOID>(CombatRpc, (sender, id) =>
            {
                if (!net || !net.IsServer()) return;
                var mount = ZDOMan.instance.GetZDO(id); var peer = Peer(sender);
                if (mount != null && peer != null && mount.GetOwner() == peer.m_uid) combat[id] = net.GetTimeSeconds();
            });
            // The protocol is recorded before Request runs, because Request reads it to decide
            // whether to serve this connection.
            rpc.Register<ZPackage>(RequestRpc, (sender, p) => Guard(() =>
            {
                int action = p.ReadInt(); var mount = p.ReadZDOID();
                protocols[sender] = p.GetPos() < p.Size() ? p.ReadInt() : 1;
                Request(sender, action, mount);
            }));
            // Field order mirrors Reply's writer: availability, bond ID, name, message, then an
            // optional condition string.
            rpc.Register<ZPackage>(ReplyRpc, (sender, p) => Guard(() =>
            {
                if (!FromServer(sender)) return;
                // Marks that the server answered at least once, which changes Send's wording when
                // the service is unavailable.
                serverSeen = true;
                bool available = Available;
                Available = p.ReadBool(); Bound = p.ReadZDOID(); BoundName = p.ReadString();
                if (Available && !available) log.LogInfo("Mount server handshake received.");
                string message = p.ReadString();
                BoundCondition = p.GetPos() < p.Size() ? p.ReadString() : "";
                if (message.Length > 0) Message(message);
            }));
            // The server asks this client, as the animal's owner, to move it; the work is queued
            // and acknowledged via AckRpc.
            rpc.Register<ZPackage>(MoveRpc, (sender, p) => Guard(() =>
            {
                if (!FromServer(sender)) return;
                string token = p.ReadString(); var mount = p.ReadZDOID(); var point = p.ReadVector3(); var rotation = p.ReadQuaternion();
                QueueOwnerTask(token, new OwnerTask { Server = sender, Animal = mount, Position = point, Rotation = rotation });
            }));
            // The server asks this client, as owner, to write the identity marker; anything not a
            // GUID in "N" format is ignored.
            rpc.Register<ZPackage>(MarkRpc, (sender, p) => Guard(() =>
            {
                if (!FromServer(sender)) return;
                string token = p.ReadString(); var mount = p.ReadZDOID(); string marker = p.ReadString();
                if (!Guid.TryParseExact(marker, "N", out _)) return;
                QueueOwnerTask(token, new OwnerTask { Server = sender, Animal = mount, Marker = marker });
            }));
            // Matches the binding by both the owning connection and the token, so a reply from
            // another peer or for an older binding is ignored. Success only sets Acknowledged;
            // AdvanceBinding finishes the bind on a later tick.
            rpc.Register<ZPackage>(MarkAckRpc, (sender, p) => Guard(() =>
            {
                if (!net || !net.IsServer()) return;
                string token = p.ReadString(); bool ok = p.ReadBool(); string why = p.ReadString();
                foreach (var active in binding.ToArray())
                {
                    var tx = active.Value;
                    if (!ReferenceEquals(tx.Owner, sender) || tx.Token != token) continue;
                    if (!ok) { binding.Remove(active.Key); Reply(tx.Requester, active.Key, why); }
                    else tx.Acknowledged = true;
                    return;
                }
            }));
            // Only summons already sent to an owner are matched. A failure removes the cooldown so
            // the player may retry. Success still waits for Advance to see the animal within 1
            // unit of the destination.
            rpc.Register<ZPackage>(AckRpc, (sender, p) => Guard(() =>
            {
                if (!net || !net.IsServer()) return;
                string token = p.ReadString(); bool ok = p.ReadBool(); string why = p.ReadString();
                foreach (var item in pending.ToArray())
                {
                    var tx = item.Value;
                    if (!tx.Sent || !ReferenceEquals(tx.Owner, sender) || tx.Token != token) continue;
                    if (!ok) { cooldowns.Remove(item.Key); Finish(item.Key, tx, why); }
                    else tx.Acknowledged = true;
                    break;
                }
            }));
            rpc.Register<ZDOID>(GestureRpc, (sender, id) => { if (FromServer(sender)) Whistled?.Invoke(id); });
            // Client side arrival check. It answers with acceptance, the chosen spot and a reason,
            // plus a snapshot of Riding level, max stamina and current stamina. The server
            // recomputes the cost from that snapshot.
            rpc.Register<ZPackage>(SpotRpc, (sender, p) => Guard(() =>
            {
                if (!FromServer(sender)) return;
                string token = p.ReadString(); int prefab = p.ReadInt();
                // Spot tokens are 32-character GUID strings; anything else is dropped unanswered.
                if (token.Length != 32) return;
                string reason; var player = Player.m_localPlayer;
                // Default reason used when there is no local player; the check chain overwrites
                // it.
                reason = "Player is unavailable.";
                var spot = Vector3.zero;
                bool ok = Settings.Enabled.Value && player && MountSafety.PlayerReady(player, Settings.CombatQuiet.Value, out reason)
                    && MountSafety.Arrival(player, prefab, out spot, out reason);
                float ride = player ? LocalRide(player) : 0f;
                float maxStamina = player ? player.GetMaxStamina() : 0f;
                // Current stamina is max times the percentage, clamped to 0..max.
                float stamina = player ? Mathf.Clamp(maxStamina * player.GetStaminaPercentage(), 0f, maxStamina) : 0f;
                float estimatedCost = MountProgression.Cost(maxStamina, ride, Settings.StaminaPercent.Value);
                // The 0.001 margin keeps float rounding from refusing a player whose stamina
                // equals the cost.
                if (ok && stamina + .001f < estimatedCost)
                {
                    ok = false;
                    reason = $"You need {estimatedCost:0.#} stamina to summon your mount.";
                }
                var r = new ZPackage(); r.Write(token); r.Write(ok); r.Write(spot); r.Write(reason);
                r.Write(ride); r.Write(maxStamina); r.Write(stamina);
                log.LogInfo("Mount arrival check: " + (ok ? "safe" : reason));
                sender.Invoke(SpotReplyRpc, r);
            }));
            // Server side. It matches the reply by requester connection and current SpotToken, so
            // replies to an older AskSpot are ignored.
            rpc.Register<ZPackage>(SpotReplyRpc, (sender, p) => Guard(() =>
            {
                if (!net || !net.IsServer()) return;
                string token = p.ReadString(); bool accepted = p.ReadBool(); var spot = p.ReadVector3(); string reason = p.ReadString();
                float ride = p.ReadSingle(), maxStamina = p.ReadSingle(), stamina = p.ReadSingle();
                foreach (var item in pending.ToArray())
                {
                    var tx = item.Value;
                    if (!tx.AwaitingSpot || !ReferenceEquals(tx.Requester, sender) || tx.SpotToken != token) continue;
                    tx.AwaitingSpot = false;
                    if (!accepted) Finish(item.Key, tx, reason);
                    else if (!MountProgression.Snapshot(ride, maxStamina, stamina)) Finish(item.Key, tx, "Invalid Riding or stamina snapshot; summon cancelled.");
                    else
                    {
                        tx.Ride = ride;
                        // The cost is recomputed on the server from the snapshot, not taken from
                        // the client.
                        tx.Cost = MountProgression.Cost(maxStamina, ride, Settings.StaminaPercent.Value);
                        if (stamina + .001f < tx.Cost) Finish(item.Key, tx, $"You need {tx.Cost:0.#} stamina to summon your mount.");
                        else
                        {
                            tx.Destination = spot;
                            // If the windup is already running, this was the final check, so
                            // CommitReady lets Advance proceed. Otherwise this was the initial
                            // check and the windup starts now.
                            if (!Validate(tx, out reason) || !DestinationValid(tx)) Finish(item.Key, tx, reason.Length > 0 ? reason : "Arrival check expired. Whistle again outdoors.");
                            else if (tx.Winding) tx.CommitReady = true;
                            else StartWhistle(item.Key, tx);
                        }
                    }
                    break;
                }
            }));
        }
        /// <summary>
        /// True only on a client when the sender is the connection to the server; always false on
        /// the server.
        /// </summary>
        private bool FromServer(ZRpc sender) { return net && !net.IsServer() && ReferenceEquals(net.GetServerPeer()?.m_rpc, sender); }
        /// <summary>
        /// Null when the connection has dropped, which callers treat as a disconnect.
        /// </summary>
        private ZNetPeer Peer(ZRpc rpc) { return net ? net.GetPeers().Find(p => ReferenceEquals(p.m_rpc, rpc)) : null; }
        /// <summary>
        /// Any exception inside a handler, such as a read past the end of a short package, becomes
        /// a warning and the operation is dropped.
        /// </summary>
        private void Guard(Action action) { try { action(); } catch (Exception error) { log.LogWarning("Rejected mount operation: " + error.Message); } }
        /// <summary>
        /// Entry point for UI commands. On the host it calls Request directly with a null sender,
        /// which means the local player throughout.
        /// </summary>
        internal void Send(int action, ZDOID mount)
        {
            if (!Available || !net) { Message(serverSeen ? "The server mount service is not ready. Check its mount settings/log." : "Waiting for the mount server handshake. Check that Ironbound is loaded on the server."); return; }
            if (net.IsServer()) Guard(() => Request(null, action, mount));
            else net.GetServerPeer()?.m_rpc?.Invoke(RequestRpc, Package(action, mount));
        }
        /// <summary>
        /// Data is the player's network record; Live is the loaded Player and may be null on the
        /// server when the character isn't loaded nearby.
        /// </summary>
        private sealed class Actor { internal ZDO Data; internal Player Live; internal long User => Data.GetLong(ZDOVars.s_playerID); }
        /// <summary>
        /// Null sender resolves the host's local player. For a remote sender, the character record
        /// must be owned by that peer and carry a nonzero player ID. That ID must match the peer's
        /// reported ID when one is given, and the prefab must be a Player.
        /// </summary>
        private Actor RequestPlayer(ZRpc sender)
        {
            if (sender == null)
            {
                var local = Player.m_localPlayer;
                var identity = local ? local.GetComponent<ZNetView>() : null;
                return identity && identity.IsValid() ? new Actor { Data = identity.GetZDO(), Live = local } : null;
            }
            var peer = Peer(sender);
            if (peer == null || peer.m_uid == 0 || peer.m_characterID == ZDOID.None) return null;
            var data = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (data == null || data.GetOwner() != peer.m_uid || data.GetLong(ZDOVars.s_playerID) == 0 || peer.m_playerID != 0 && peer.m_playerID != data.GetLong(ZDOVars.s_playerID)) return null;
            var prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            if (!prefab || !prefab.GetComponent<Player>()) return null;
            var live = ZNetScene.instance.FindInstance(peer.m_characterID);
            return new Actor { Data = data, Live = live ? live.GetComponent<Player>() : null };
        }
        /// <summary>
        /// Action codes: 0 handshake, 4 combat cancel, and the MountCommand values. Checks run in
        /// order of cost: connection, protocol, handshake, store, player record, throttle, receipt
        /// backlog, enabled, busy, alive.
        /// </summary>
        private void Request(ZRpc sender, int action, ZDOID id)
        {
            if (!net || !net.IsServer() || sender != null && Peer(sender) == null) return;
            var player = RequestPlayer(sender);
            // Falls back to the peer's reported player ID when the character record isn't
            // resolvable, so Reply can still fill in bond details.
            long user = player?.User ?? (sender == null ? 0L : Peer(sender).m_playerID);
            // Outdated clients get the update text for any real action, or for their first
            // handshake only, with availability forced to false.
            if (sender != null && (!protocols.TryGetValue(sender, out int protocol) || protocol != 3))
            { Reply(sender, user, action != 0 || greeted.Add(sender) ? "Reload Ironbound with F6: the server requires mount progression 0.5.4 or newer." : "", false); return; }
            // The handshake also pushes any unacknowledged receipt for this player.
            if (action == 0) { if (sender != null && greeted.Add(sender)) log.LogInfo($"Mount handshake answered; player record ready={player != null}, loaded player={player?.Live != null}."); Reply(sender, user, ""); DeliverReceipt(sender, user); return; }
            if (store == null) { Reply(sender, user, "Server mount bonds could not load. Check the server log."); return; }
            if (player == null || user == 0) { Reply(sender, user, "Your player record is still loading. Try again shortly."); return; }
            // Combat cancels a summon only before it is sent; once the move is dispatched it is
            // left to finish.
            if (action == 4) { if (pending.TryGetValue(user, out var summonTx) && !summonTx.Sent) Finish(user, summonTx, "Summon cancelled by combat."); return; }
            double now = net.GetTimeSeconds();
            // Requests within 0.75 seconds of the last accepted one are dropped silently; a
            // dropped request does not update the time.
            if (requests.TryGetValue(user, out var last) && now - last < .75) return;
            requests[user] = now;
            // When the progression store has no room for this player, the pending receipt is
            // pushed first and the action refused, until acknowledgements clear the backlog.
            if (progress == null || !progress.HasRoom(user)) { DeliverReceipt(sender, user); Reply(sender, user, "Mount reward delivery is pending; reload and try again shortly."); return; }
            if (!Settings.Enabled.Value) { Reply(sender, user, "Mount summoning is disabled by the server."); return; }
            if (pending.ContainsKey(user) || binding.ContainsKey(user)) { Reply(sender, user, "A mount action is already in progress."); return; }
            if (player.Data.GetFloat(ZDOVars.s_health) <= 0f || player.Data.GetBool(ZDOVars.s_dead)) { Reply(sender, user, "Finish your current action first."); return; }
            if (action == MountCommand.Release)
            {
                // Ledgers are edited on a copy and committed whole.
                var releaseLedger = store.Current.Copy();
                releaseLedger.Release(user); store.Commit(releaseLedger); Reply(sender, user, "Mount bond released."); return;
            }
            if (action == MountCommand.Bind)
            {
                var target = ZDOMan.instance.GetZDO(id);
                string why = "Approach a tamed, saddled mount first.";
                // Binding needs the animal within 6 units, ready with no combat quiet period, and
                // accessible under wards. A ready animal with blocked access leaves why empty, so
                // the ward text is shown.
                if (target == null || Vector3.Distance(player.Data.GetPosition(), target.GetPosition()) > 6f || !MountSafety.MountReady(target, 0f, out why) || !MountSafety.WardAccess(target.GetPosition(), user, true)) { Reply(sender, user, why.Length > 0 ? why : "That mount is inside a protected area."); return; }
                var bindLedger = store.Current.Copy();
                // Binding the mount already bound toggles the bond off instead.
                if (Bond(user) == id) { bindLedger.Release(user); store.Commit(bindLedger); Reply(sender, user, "Mount bond released."); return; }
                BeginBinding(user, player, target, sender);
                return;
            }
            if (action != MountCommand.Whistle) return;
            // Whistle path: cooldown, a bond that has a marker, then a fresh Pending with a 15
            // second overall deadline from now.
            if (cooldowns.TryGetValue(user, out var cool) && now < cool) { Reply(sender, user, "Your mount needs a moment. Try again shortly."); return; }
            if (!store.Current.TryGet(user, out var bond)) { Reply(sender, user, "Bind a saddled, tamed mount first."); return; }
            if (string.IsNullOrEmpty(bond.Marker)) { Reply(sender, user, "Your old mount bond needs recovery or rebinding after this update."); return; }
            var animal = Resolve(bond);
            var tx = new Pending { Player = player, Requester = sender, Animal = animal, Deadline = now + 15 };
            if (!Validate(tx, out string reason)) { Reply(sender, user, reason); return; }
            pending.Add(user, tx);
            // Remote players get an arrival check round trip. The host computes stamina and
            // arrival locally and starts the windup at once.
            if (sender != null) AskSpot(tx);
            else if (LocalSnapshot(tx, out reason) && MountSafety.Arrival(player.Live, animal, out tx.Destination, out reason)) StartWhistle(user, tx);
            else Finish(user, tx, reason);
        }
        /// <summary>
        /// Starts the windup: Due is now plus the Riding-dependent windup. The whistle gesture is
        /// raised locally and sent to every connected peer.
        /// </summary>
        private void StartWhistle(long user, Pending tx)
        {
            tx.Winding = true;
            tx.Due = net.GetTimeSeconds() + MountProgression.Windup(tx.Ride, Settings.ExpertWindup.Value);
            LogMountState(tx.Animal, "whistle windup");
            var playerId = tx.Player.Data.m_uid;
            Whistled?.Invoke(playerId);
            foreach (var peer in net.GetPeers()) if (peer.m_uid != 0) peer.m_rpc.Invoke(GestureRpc, playerId);
            Reply(tx.Requester, user, $"Calling your mount… ({tx.Cost:0.#} stamina on arrival)");
        }
        private void AskSpot(Pending tx)
        {
            // A fresh token per check makes replies to an earlier check fail the match in
            // SpotReplyRpc.
            tx.AwaitingSpot = true; tx.SpotToken = Guid.NewGuid().ToString("N");
            log.LogInfo("Mount summon: requesting " + (tx.Winding ? "final" : "initial") + " arrival check.");
            var p = new ZPackage(); p.Write(tx.SpotToken); p.Write(tx.Animal.GetPrefab());
            tx.Requester.Invoke(SpotRpc, p);
        }
        /// <summary>
        /// Rechecks the chosen spot against the player's current position, plus the interior and
        /// ward rules, since the player may have moved during the windup.
        /// </summary>
        private bool DestinationValid(Pending tx)
        {
            var spot = tx.Destination;
            return MountArrivalPolicy.WithinReach(tx.Player.Data.GetPosition().x, tx.Player.Data.GetPosition().y, tx.Player.Data.GetPosition().z,
                spot.x, spot.y, spot.z)
                && !Character.InInterior(spot) && MountSafety.WardAccess(spot, tx.Player.User, true);
        }
        /// <summary>
        /// Rechecks identity and readiness before each stage. The requester must still resolve to
        /// the same player record object, and the animal's ZDO must still be the registered
        /// instance for its ID. On success Rotation becomes the player's yaw only.
        /// </summary>
        private bool Validate(Pending tx, out string reason)
        {
            reason = "Your mount is unavailable. Rebind another mount, or release the bond.";
            var player = RequestPlayer(tx.Requester);
            if (!Settings.Enabled.Value || tx.Animal == null || player == null || !ReferenceEquals(player.Data, tx.Player.Data)
                || player.User != tx.Player.User || !ReferenceEquals(ZDOMan.instance.GetZDO(tx.Animal.m_uid), tx.Animal))
                return false;
            long user = tx.Player.User;
            if (player.Data.GetFloat(ZDOVars.s_health) <= 0f || player.Data.GetBool(ZDOVars.s_dead) || !MountSafety.Quiet(player.Data, Settings.CombatQuiet.Value))
            { reason = "You cannot summon a mount during combat or while dead."; return false; }
            if (player.Live && !MountSafety.PlayerReady(player.Live, Settings.CombatQuiet.Value, out reason)
                || !MountSafety.MountReady(tx.Animal, Settings.CombatQuiet.Value, out reason)) return false;
            double now = net.GetTimeSeconds();
            // Either the player or the mount having fought within CombatQuiet seconds blocks the
            // summon.
            if (combat.TryGetValue(tx.Player.Data.m_uid, out var playerCombat) && now - playerCombat < Settings.CombatQuiet.Value
                || combat.TryGetValue(tx.Animal.m_uid, out var mountCombat) && now - mountCombat < Settings.CombatQuiet.Value)
            { reason = "You or your mount are still in combat."; return false; }
            if (!MountSafety.WardAccess(tx.Animal.GetPosition(), user, true)) { reason = "Your mount is inside a protected area."; return false; }
            tx.Rotation = Quaternion.Euler(0f, tx.Player.Data.GetRotation().eulerAngles.y, 0f);
            return true;
        }
        /// <summary>
        /// Per-tick state machine for one summon: awaiting spot, windup, final check, temperament,
        /// dispatch, then confirmation. Any exception finishes the summon instead of leaving it
        /// pending.
        /// </summary>
        private void Advance(long user, Pending tx)
        {
            try
            {
                double now = net.GetTimeSeconds();
                // The 15 second deadline and a dropped requester end the summon at any stage.
                if (now >= tx.Deadline || tx.Requester != null && Peer(tx.Requester) == null)
                { Finish(user, tx, tx.Sent ? "Mount transfer was not confirmed. Check nearby before trying again." : "Summon timed out or player disconnected."); return; }
                if (tx.Sent)
                {
                    // Arrival is confirmed only when the owner acknowledged and the animal is
                    // within 1 unit of the destination.
                    if (tx.Acknowledged && Vector3.Distance(tx.Animal.GetPosition(), tx.Destination) < 1f) Finish(user, tx, ArrivedMessage);
                    else if (now >= tx.Deadline || tx.Owner != null && Peer(tx.Owner) == null) Finish(user, tx, "Mount transfer was not confirmed. Check nearby before trying again.");
                    return;
                }
                // Waits while a spot reply is outstanding, before the windup starts, or until Due.
                if (tx.AwaitingSpot || !tx.Winding || now < tx.Due) return;
                if (!Validate(tx, out string reason)) { Finish(user, tx, reason); return; }
                if (tx.Requester != null)
                {
                    // After the windup a remote player is asked for a final spot. Its reply sets
                    // CommitReady, and the next tick passes here.
                    if (!tx.CommitReady) { AskSpot(tx); return; }
                    if (!DestinationValid(tx)) { Finish(user, tx, "Arrival check expired. Whistle again outdoors."); return; }
                }
                else if (!LocalSnapshot(tx, out reason) || !MountSafety.Arrival(tx.Player.Live, tx.Animal, out tx.Destination, out reason))
                { Finish(user, tx, reason); return; }
                // Temperament is rolled once per summon. A non-willing response grants the animal
                // 30 seconds of grace. Refuse ends the summon with a 5 second cooldown. Hesitation
                // delays 2 seconds, extends the deadline by 2 and clears CommitReady, so a new
                // spot check runs before dispatch.
                if (!tx.TemperamentChecked)
                {
                    tx.TemperamentChecked = true;
                    MountSafety.Temperament(tx.Animal, out bool hungry, out bool frightened);
                    bool grace; grace = temperamentGrace.TryGetValue(tx.Animal.m_uid, out double until) && now < until;
                    var response = MountTemperament.Respond(hungry, frightened, tx.Ride, temperamentRandom.NextDouble(), grace);
                    if (response != MountResponse.Willing)
                    {
                        temperamentGrace[tx.Animal.m_uid] = now + 30;
                        string why = MountTemperament.Message(hungry, frightened, response);
                        if (response == MountResponse.Refuse) { cooldowns[user] = now + 5; Finish(user, tx, why); return; }
                        tx.Due = now + 2; tx.Deadline += 2; tx.CommitReady = false; Reply(tx.Requester, user, why); return;
                    }
                }
                // Sent and the cooldown are set before the move, so a move that fails mid-way
                // cannot be resent by a later tick.
                tx.Sent = true; cooldowns[user] = now + Settings.Cooldown.Value;
                long owner = tx.Animal.GetOwner();
                var peer = net.GetPeer(owner);
                // The server moves the animal itself when it owns it or the owner isn't connected,
                // choosing the owned or unloaded path. The cooldown is refunded on failure.
                if (owner == ZNet.GetUID() || peer == null)
                {
                    bool moved = tx.Animal.IsOwner() ? MountTransport.MoveOwned(tx.Animal, tx.Destination, tx.Rotation, out reason)
                        : MountTransport.MoveUnloadedOnServer(tx.Animal, tx.Destination, tx.Rotation, out reason);
                    if (!moved) cooldowns.Remove(user);
                    Finish(user, tx, moved ? ArrivedMessage : reason);
                }
                else
                {
                    // Remote owners need protocol 3 to understand MoveRpc; otherwise the summon
                    // ends with the cooldown refunded.
                    if (!protocols.TryGetValue(peer.m_rpc, out int protocol) || protocol != 3)
                    { cooldowns.Remove(user); Finish(user, tx, "The mount's current owner must update/reload Ironbound before summoning."); return; }
                    tx.Owner = peer.m_rpc;
                    var p = new ZPackage(); p.Write(tx.Token); p.Write(tx.Animal.m_uid); p.Write(tx.Destination); p.Write(tx.Rotation);
                    peer.m_rpc.Invoke(MoveRpc, p);
                }
            }
            catch (Exception error) { log.LogError("Mount summon failed: " + error); Finish(user, tx, "Mount summon failed safely. Try again shortly."); }
        }
        // The saved marker survives save/load; ZDO numeric IDs do not.
        private void IndexBonds()
        {
            // Rebuilds the index by scanning every known ZDO for markers named in the ledger. A
            // marker seen twice maps to null.
            marked.Clear();
            var values = new HashSet<string>(store.Current.Mounts.Where(m => !string.IsNullOrEmpty(m.Marker)).Select(m => m.Marker), StringComparer.Ordinal);
            foreach (var zdo in Records.Invoke(ZDOMan.instance).Values)
            {
                var marker = zdo.GetString(MarkerKey);
                if (values.Contains(marker)) marked[marker] = marked.ContainsKey(marker) ? null : zdo;
            }
        }
        /// <summary>
        /// Resolves only when the marker maps to a single ZDO that is still registered under its ID
        /// and still carries the same marker. This rejects stale or reassigned records.
        /// </summary>
        private ZDO Resolve(MountIdentity id) { return !string.IsNullOrEmpty(id.Marker) && marked.TryGetValue(id.Marker, out var z) && z != null && ZDOMan.instance.GetZDO(z.m_uid) == z && z.GetString(MarkerKey) == id.Marker ? z : null; }

        /// <summary>
        /// Starts a binding: rejects an animal already being bound and reuses or creates a GUID
        /// marker. TryBind on a discarded ledger copy checks early for a conflict with another
        /// player's bond. An existing marker, or a server-owned animal, is acknowledged at once. A
        /// remote owner gets the record pushed and a MarkRpc.
        /// </summary>
        private void BeginBinding(long user, Actor player, ZDO animal, ZRpc requester)
        {
            if (binding.Values.Any(b => ReferenceEquals(b.Animal, animal))) { Reply(requester, user, "That mount is being bound. Try again shortly."); return; }
            string marker = animal.GetString(MarkerKey);
            bool existing = marker.Length > 0;
            if (!existing) marker = Guid.NewGuid().ToString("N");
            if (!Guid.TryParseExact(marker, "N", out _)) { Reply(requester, user, "This mount has an invalid identity marker."); return; }
            if (!store.Current.Copy().TryBind(user, new MountIdentity(animal.m_uid.UserID, animal.m_uid.ID, marker)))
            { Reply(requester, user, "That mount is already bound to another player."); return; }
            var tx = new Binding { Animal = animal, Player = player.Data, Requester = requester, Marker = marker, Deadline = net.GetTimeSeconds() + 8 };
            binding.Add(user, tx);
            if (existing) { tx.Acknowledged = true; }
            else if (animal.IsOwner()) { animal.Set(MarkerKey, marker); ZDOMan.instance.ForceSendZDO(animal.m_uid); tx.Acknowledged = true; }
            else
            {
                var owner = net.GetPeer(animal.GetOwner());
                if (owner == null || !protocols.TryGetValue(owner.m_rpc, out int protocol) || protocol != 3)
                { binding.Remove(user); Reply(requester, user, "The mount's owner must update/reload Ironbound before binding."); return; }
                tx.Owner = owner.m_rpc;
                ZDOMan.instance.ForceSendZDO(owner.m_uid, animal.m_uid);
                var p = new ZPackage(); p.Write(tx.Token); p.Write(animal.m_uid); p.Write(marker);
                owner.m_rpc.Invoke(MarkRpc, p);
            }
            AdvanceBinding(user, tx);
        }
        /// <summary>
        /// Revalidates every tick: same player record, animal record still registered, 8 second
        /// deadline, 6 unit distance, readiness and ward access. It then waits until the owner
        /// acknowledged and the marker is visible on the record.
        /// </summary>
        private void AdvanceBinding(long user, Binding tx)
        {
            try
            {
                var player = RequestPlayer(tx.Requester);
                string why = "Mount binding cancelled; approach it and try again.";
                if (!Settings.Enabled.Value || player == null || player.User != user || !ReferenceEquals(player.Data, tx.Player)
                    || !ReferenceEquals(ZDOMan.instance.GetZDO(tx.Animal.m_uid), tx.Animal)
                    || net.GetTimeSeconds() >= tx.Deadline || Vector3.Distance(player.Data.GetPosition(), tx.Animal.GetPosition()) > 6f
                    || !MountSafety.MountReady(tx.Animal, 0f, out why) || !MountSafety.WardAccess(tx.Animal.GetPosition(), user, true))
                { binding.Remove(user); Reply(tx.Requester, user, why.Length > 0 ? why : "That mount is inside a protected area."); return; }
                if (!tx.Acknowledged || tx.Animal.GetString(MarkerKey) != tx.Marker) return;
                // The marker must appear on exactly one ZDO; a copy of the animal would otherwise
                // make the bond ambiguous.
                if (Records.Invoke(ZDOMan.instance).Values.Count(z => z.GetString(MarkerKey) == tx.Marker) != 1)
                { binding.Remove(user); Reply(tx.Requester, user, "Duplicate mount identity detected; binding cancelled."); return; }
                var ledger = store.Current.Copy();
                if (!ledger.TryBind(user, new MountIdentity(tx.Animal.m_uid.UserID, tx.Animal.m_uid.ID, tx.Marker)))
                { binding.Remove(user); Reply(tx.Requester, user, "That mount is already bound to another player."); return; }
                // Commit, reindex, and schedule a world save 5 seconds out, then grant bind XP
                // tagged with the marker.
                store.Commit(ledger); IndexBonds(); binding.Remove(user); saveMarkersAt = Time.unscaledTime + 5;
                CompleteProgress(tx.Requester, user, 0, Settings.BindXp.Value, tx.Marker);
                Reply(tx.Requester, user, "Mount bound. Whistle outdoors to call it.");
            }
            catch (Exception error) { binding.Remove(user); log.LogError("Mount binding failed: " + error); Reply(tx.Requester, user, "Could not save the mount bond; try again shortly."); }
        }
        /// <summary>
        /// Owner tasks need a 32-character token never seen before. At most 16 wait at once, each
        /// for up to 5 seconds, and are run immediately once queued.
        /// </summary>
        private void QueueOwnerTask(string token, OwnerTask task)
        {
            if (token.Length != 32 || executed.Contains(token)) return;
            if (executed.Count >= 4096 || ownerTasks.Count >= 16) return;
            executed.Add(token); task.Deadline = Time.unscaledTime + 5; ownerTasks.Add(token, task);
            RunOwnerTasks();
        }
        /// <summary>
        /// Client side owner work. A task whose ZDO isn't local yet requests it once and waits
        /// until its deadline. Every task that gets processed, successful or not, is answered on
        /// MarkAckRpc or AckRpc according to whether it carries a marker.
        /// </summary>
        private void RunOwnerTasks()
        {
            foreach (var active in ownerTasks.ToArray())
            {
                var task = active.Value;
                if (!FromServer(task.Server)) { ownerTasks.Remove(active.Key); continue; }
                var animal = ZDOMan.instance.GetZDO(task.Animal);
                if (animal == null && Time.unscaledTime < task.Deadline)
                {
                    if (!task.Requested) { task.Requested = true; ZDOMan.instance.RequestZDO(task.Animal); }
                    continue;
                }
                string reason = "Mount authority changed or its record is unavailable; try again.";
                bool ok = false;
                try
                {
                    if (Settings.Enabled.Value && animal != null && animal.IsOwner())
                    {
                        // Marker writes check readiness with no combat quiet period; moves use the
                        // configured CombatQuiet.
                        if (MountSafety.MountReady(animal, task.Marker.Length > 0 ? 0f : Settings.CombatQuiet.Value, out reason))
                        {
                            if (task.Marker.Length > 0)
                            {
                                string current = animal.GetString(MarkerKey);
                                // The marker is written only onto an animal with no marker or the
                                // same one, never over a different identity.
                                ok = current.Length == 0 || current == task.Marker;
                                if (ok) { animal.Set(MarkerKey, task.Marker); ZDOMan.instance.ForceSendZDO(animal.m_uid); }
                                else reason = "Mount identity changed; binding cancelled.";
                            }
                            else ok = MountTransport.MoveOwned(animal, task.Position, task.Rotation, out reason);
                        }
                    }
                }
                catch (Exception error) { reason = "Mount owner operation failed safely."; log.LogWarning(reason + " " + error); }
                ownerTasks.Remove(active.Key);
                log.LogInfo("Mount owner " + (task.Marker.Length > 0 ? "identity" : "movement") + " result: " + (ok ? "OK" : reason));
                var p = new ZPackage(); p.Write(active.Key); p.Write(ok); p.Write(reason);
                task.Server.Invoke(task.Marker.Length > 0 ? MarkAckRpc : AckRpc, p);
            }
        }
        /// <summary>
        /// Reads up to 32 "playerID, tab, display name" lines for bonds that lack a marker. An
        /// animal is bound only when exactly one tamed, saddled, valid record has that exact name.
        /// It must also have no loaded instance and no connected owner, and carry a unique marker
        /// or none. The server then takes ownership and writes the marker.
        /// </summary>
        private void RecoverLegacyBonds(string path)
        {
            if (!File.Exists(path)) return; bool changed = false;
            foreach (string line in File.ReadAllLines(path).Take(32))
            {
                var parts = line.Split('\t');
                if (parts.Length != 2 || !long.TryParse(parts[0], out var user) || parts[1].Length == 0 || !store.Current.TryGet(user, out var bond) || !string.IsNullOrEmpty(bond.Marker)) continue;
                // Legacy bonds carry no marker. An exact display name is only
                // evidence: recover a single unloaded, tamed and saddled match.
                var candidates = Records.Invoke(ZDOMan.instance).Values.Where(z =>
                    z.GetBool(ZDOVars.s_tamed) && z.GetBool(ZDOVars.s_haveSaddleHash)
                    && Name(z.m_uid) == parts[1] && MountSafety.MountValid(z, out _)).ToList();
                if (candidates.Count != 1)
                {
                    log.LogWarning("Legacy mount recovery refused: exact display-name matches=" + candidates.Count);
                    foreach (var candidate in Records.Invoke(ZDOMan.instance).Values.Where(z => z.GetBool(ZDOVars.s_tamed)).Take(16))
                        LogMountState(candidate, "recovery candidate display-name=" + Name(candidate.m_uid));
                    continue;
                }
                var animal = candidates[0];
                if (ZNetScene.instance.FindInstance(animal.m_uid) || net.GetPeer(animal.GetOwner()) != null)
                { log.LogWarning("Legacy mount recovery refused: animal has a live instance or connected owner."); continue; }
                string marker = animal.GetString(MarkerKey);
                if (marker.Length > 0 && Records.Invoke(ZDOMan.instance).Values.Count(z => z.GetString(MarkerKey) == marker) != 1)
                { log.LogWarning("Legacy mount recovery refused: duplicate identity marker."); continue; }
                if (marker.Length == 0) marker = Guid.NewGuid().ToString("N");
                var ledger = store.Current.Copy();
                if (!ledger.TryBind(user, new MountIdentity(animal.m_uid.UserID, animal.m_uid.ID, marker)))
                    continue;
                animal.SetOwner(ZNet.GetUID()); animal.Set(MarkerKey, marker);
                ZDOMan.instance.ForceSendZDO(animal.m_uid); store.Commit(ledger); changed = true;
                LogMountState(animal, "legacy exact-name recovery");
            }
            // The file is renamed with a random suffix whether or not anything was recovered, so
            // it is processed only once.
            File.Move(path, path + ".processed-" + Guid.NewGuid().ToString("N"));
            // A deferred save is scheduled only when a bond changed.
            if (changed) saveMarkersAt = Time.unscaledTime + 5;
        }
        private void Finish(long user, Pending tx, string message)
        {
            // Removal comes first, so a second Finish for the same summon does nothing.
            if (!pending.Remove(user)) return;
            // Write a progression intent before revealing arrival.
            if (message == ArrivedMessage) CompleteProgress(tx.Requester, user, tx.Cost, Settings.SummonXp.Value);
            log.LogInfo("Mount summon result: " + message); Reply(tx.Requester, user, message);
        }
        /// <summary>
        /// Riding level clamped to 0..100 before cost and windup are derived.
        /// </summary>
        private static float LocalRide(Player player) { return Mathf.Clamp(player.GetSkills().GetSkillLevel(ModSkills.Riding), 0f, 100f); }
        /// <summary>
        /// Host counterpart of the client snapshot in SpotRpc: same clamp, Snapshot check, cost
        /// formula and 0.001 margin.
        /// </summary>
        private bool LocalSnapshot(Pending tx, out string reason)
        {
            reason = "Player stamina is unavailable.";
            var player = tx.Player.Live; if (!player) return false;
            tx.Ride = LocalRide(player); float maxStamina = player.GetMaxStamina(), stamina = Mathf.Clamp(maxStamina * player.GetStaminaPercentage(), 0, maxStamina);
            if (!MountProgression.Snapshot(tx.Ride, maxStamina, stamina)) return false;
            tx.Cost = MountProgression.Cost(maxStamina, tx.Ride, Settings.StaminaPercent.Value);
            if (stamina + .001f < tx.Cost) { reason = $"You need {tx.Cost:0.#} stamina to summon your mount."; return false; }
            reason = ""; return true;
        }
        /// <summary>
        /// Records the completion in the progression store, then delivers the resulting receipt. A
        /// commit failure disables the whole service until Reset.
        /// </summary>
        private void CompleteProgress(ZRpc requester, long user, float cost, float xp, string marker = "")
        {
            try
            {
                progress.Complete(user, cost, xp, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Settings.XpCooldown.Value, marker);
                DeliverReceipt(requester, user);
            }
            catch (Exception error)
            { storeFailed = true; store = null; Available = false; log.LogError("Mount progression could not commit; service disabled until reload: " + error); }
        }
        /// <summary>
        /// The host applies its receipt directly and acknowledges on success; remote players get
        /// ReceiptRpc and acknowledge with ReceiptAckRpc.
        /// </summary>
        private void DeliverReceipt(ZRpc requester, long user)
        {
            var receipt = progress?.Next(user); if (receipt == null) return;
            if (requester == null)
            {
                if (ApplyReceipt(user, receipt.Sequence, receipt.Cost, receipt.Xp)) progress.Ack(user, receipt.Sequence);
                return;
            }
            var p = new ZPackage(); p.Write(world); p.Write(user); p.Write(receipt.Sequence); p.Write(receipt.Cost); p.Write(receipt.Xp);
            requester.Invoke(ReceiptRpc, p);
        }
        private bool ApplyReceipt(long user, long sequence, float cost, float xp)
        {
            // PlayerID + per-world sequence identifies a receipt and cannot replay across worlds.
            var player = Player.m_localPlayer;
            // Rejects receipts for another player, non-positive sequences, and cost or XP that are
            // non-finite, negative, above 1,000,000 or above 5.
            if (!player || player.GetPlayerID() != user || sequence <= 0 || !MountProgression.Finite(cost) || cost < 0 || cost > 1000000f
                || !MountProgression.Finite(xp) || xp < 0 || xp > 5f) return false;
            string key = "ragnarok.mount.receipt." + world.ToString(CultureInfo.InvariantCulture);
            // One key per world stores the highest applied sequence. A receipt at or below it
            // counts as done and returns true so it is acknowledged again.
            if (player.m_customData.TryGetValue(key, out string old) && long.TryParse(old, out long seen) && seen >= sequence) return true;
            // Remember before applying so a receipt is never applied twice.
            player.m_customData[key] = sequence.ToString(CultureInfo.InvariantCulture);
            // The cost is divided by Game.m_staminaRate before UseStamina, and skipped when that
            // rate is not positive and finite.
            if (cost > 0) { float rate = Game.m_staminaRate; if (rate > 0 && MountProgression.Finite(rate)) player.UseStamina(cost / rate); }
            if (xp > 0) player.RaiseSkill(ModSkills.Riding, xp);
            log.LogInfo($"Mount completion applied once: receipt={sequence}, stamina={cost}, Riding XP factor={xp}.");
            return true;
        }
        /// <summary>
        /// Summarises health, saddle, temperament and recent combat. For example health 150 of max
        /// 300 on a saddled, calm animal gives "50% health · saddled". Max falls back to the
        /// prefab's base health.
        /// </summary>
        private string Condition(ZDOID id)
        {
            var z = id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
            if (z == null) return "";
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab()); var c = prefab ? prefab.GetComponent<Character>() : null;
            float max = z.GetFloat(ZDOVars.s_maxHealth, c ? c.m_health : 0f), health = z.GetFloat(ZDOVars.s_health, max);
            return (health <= 0 ? "dead" : max > 0 ? $"{Mathf.Clamp01(health / max) * 100f:0}% health" : "health unavailable")
                + (z.GetBool(ZDOVars.s_haveSaddleHash) ? " · saddled" : " · no saddle")
                + TemperamentDetails(z)
                + (QuietForDetails(z) ? "" : " · recent combat");
        }
        private static string TemperamentDetails(ZDO animal)
        { MountSafety.Temperament(animal, out bool hungry, out bool frightened); return (hungry ? " · hungry" : "") + (frightened ? " · frightened" : ""); }
        private bool QuietForDetails(ZDO animal)
        { return MountSafety.Quiet(animal, Settings.CombatQuiet.Value); }
        /// <summary>
        /// A null connection means the host player: the local properties are refreshed and any
        /// message shown. Otherwise the packet field order must match ReplyRpc's reader.
        /// </summary>
        private void Reply(ZRpc rpc, long user, string message, bool? available = null)
        {
            if (rpc == null) { UpdateLocalBond(user); if (message.Length > 0) Message(message); return; }
            var z = Bond(user); var p = new ZPackage();
            p.Write(available ?? store != null); p.Write(z); p.Write(BondName(user)); p.Write(message); p.Write(Condition(z)); rpc.Invoke(ReplyRpc, p);
        }
        /// <summary>
        /// Returns ZDOID.None when there is no bond or its marker doesn't resolve.
        /// </summary>
        private ZDOID Bond(long user)
        {
            if (store == null || !store.Current.TryGet(user, out var bond)) return ZDOID.None;
            return Resolve(bond)?.m_uid ?? ZDOID.None;
        }
        /// <summary>
        /// Distinguishes no bond, a marked bond whose animal isn't resolvable, and a legacy bond
        /// without a marker.
        /// </summary>
        private string BondName(long user)
        {
            if (store == null || !store.Current.TryGet(user, out var bond)) return "No mount bound";
            return !string.IsNullOrEmpty(bond.Marker) ? (Resolve(bond) != null ? Name(Bond(user)) : "Bound mount unavailable") : "Old bond needs recovery or rebinding";
        }
        private void UpdateLocalBond(long user) { Bound = Bond(user); BoundName = BondName(user); BoundCondition = Condition(Bound); }
        /// <summary>
        /// Prefers the tamed name, then the localized prefab name, then a generic label.
        /// </summary>
        private static string Name(ZDOID id)
        {
            if (id == ZDOID.None) return "No mount bound";
            var z = ZDOMan.instance.GetZDO(id);
            if (z == null) return "Bound mount unavailable";
            string custom = z.GetString(ZDOVars.s_tamedName);
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab()); var c = prefab ? prefab.GetComponent<Character>() : null;
            return custom.Length > 0 ? custom : (c ? Localization.instance.Localize(c.m_name) : "Bound mount");
        }
        /// <summary>
        /// Records and logs the text, raises ArrivalConfirmed for the arrival text, and shows it
        /// centre screen.
        /// </summary>
        internal void Message(string message)
        {
            LastMessage = message; log.LogInfo("Mount message: " + message);
            if (message == ArrivedMessage && Bound != ZDOID.None) ArrivalConfirmed?.Invoke(Bound);
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// NaN defaults in the log show health values missing from the record.
        /// </summary>
        internal void LogMountState(ZDO animal, string stage)
        {
            var prefab = ZNetScene.instance.GetPrefab(animal.GetPrefab());
            var character = prefab ? prefab.GetComponent<Character>() : null;
            var tameable = prefab ? prefab.GetComponent<Tameable>() : null;
            log.LogInfo($"Mount {stage}: id={animal.m_uid}, marker={animal.GetString(MarkerKey)}, name={animal.GetString(ZDOVars.s_tamedName)}, "
                + $"prefab={(prefab ? prefab.name : "missing")}, position={animal.GetPosition()}, "
                + $"owner={animal.GetOwner()}, loaded={ZNetScene.instance.FindInstance(animal.m_uid) != null}, "
                + $"tamed={animal.GetBool(ZDOVars.s_tamed)}, saddle={animal.GetBool(ZDOVars.s_haveSaddleHash)}, "
                + $"health={animal.GetFloat(ZDOVars.s_health, float.NaN)}, max={animal.GetFloat(ZDOVars.s_maxHealth, float.NaN)}, "
                + $"base={(character ? character.m_health : 0f)}, saddleComponent={(tameable && tameable.m_saddle)}.");
        }

        /// <summary>
        /// Builds an identity with an empty marker, which Resolve never matches.
        /// </summary>
        internal static MountIdentity Identity(ZDOID id) { return new MountIdentity(id.UserID, id.ID, ""); }
        internal static ZDOID NetworkId(MountIdentity id) { return new ZDOID(id.User, id.Object); }
        /// <summary>
        /// Records combat on the owning side. Only players and tamed, saddled animals count, and
        /// repeats within 0.5 seconds are ignored. The time in milliseconds is stored on the ZDO
        /// under MountSafety.CombatKey and pushed to peers. A client also reports to the server and
        /// asks it to cancel the local player's unsent summon.
        /// </summary>
        internal void MarkCombat(Character character)
        {
            if (!net || world == 0 || !character) return;
            // Mark players, and of other characters only saddled tamed animals.
            if (character is not Player)
            {
                var tameable = character.GetComponent<Tameable>();
                if (!tameable || !tameable.IsTamed() || !MountTransport.HasSaddle(tameable)) return;
            }
            var view = character.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO(); double now = net.GetTimeSeconds();
            if (combat.TryGetValue(zdo.m_uid, out var last) && now - last < .5d) return;
            // The local map is updated too, so Validate sees combat without waiting for the ZDO to
            // sync.
            combat[zdo.m_uid] = now; zdo.Set(MountSafety.CombatKey, (long)(now * 1000d)); ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            if (net.IsServer())
            {
                // Mirror client-local combat immediately on the server-owned tx.
                if (ReferenceEquals(character, Player.m_localPlayer) && pending.TryGetValue(Player.m_localPlayer.GetPlayerID(), out var tx) && !tx.Sent)
                    Finish(Player.m_localPlayer.GetPlayerID(), tx, "Summon cancelled by combat.");
            }
            else
            {
                net.GetServerPeer()?.m_rpc?.Invoke(CombatRpc, zdo.m_uid);
                // Ask the server to cancel the local player's pending summon.
                if (ReferenceEquals(character, Player.m_localPlayer)) net.GetServerPeer()?.m_rpc?.Invoke(RequestRpc, Package(4, ZDOID.None));
            }
        }
        /// <summary>
        /// Removes every handler registered in Register plus the per-connection state, so a
        /// reconnect registers fresh.
        /// </summary>
        private void Unregister(ZRpc rpc)
        {
            rpc.Unregister(RequestRpc); rpc.Unregister(ReplyRpc); rpc.Unregister(MoveRpc); rpc.Unregister(AckRpc);
            rpc.Unregister(GestureRpc); rpc.Unregister(CombatRpc); rpc.Unregister(SpotRpc);
            rpc.Unregister(SpotReplyRpc); rpc.Unregister(MarkRpc); rpc.Unregister(MarkAckRpc);
            rpc.Unregister(ReceiptRpc); rpc.Unregister(ReceiptAckRpc);
            registered.Remove(rpc); greeted.Remove(rpc); protocols.Remove(rpc);
        }
        /// <summary>
        /// Returns to the state of a fresh instance: no handlers, transactions, stores, index or
        /// cached bond display.
        /// </summary>
        private void Reset()
        {
            foreach (var rpc in registered.ToArray()) Unregister(rpc);
            pending.Clear(); cooldowns.Clear(); requests.Clear(); executed.Clear(); combat.Clear();
            store = null; progress = null; storeFailed = false; marked.Clear(); binding.Clear(); ownerTasks.Clear(); temperamentGrace.Clear(); protocols.Clear(); saveMarkersAt = 0;
            Available = false; serverSeen = false; Bound = ZDOID.None; BoundName = "No mount bound"; BoundCondition = ""; helloAt = 0;
        }
        /// <summary>
        /// Also drops event subscribers and releases Instance only if it still refers to this
        /// object.
        /// </summary>
        public void Dispose() { Reset(); Whistled = null; ArrivalConfirmed = null; if (Instance == this) Instance = null; }
        /// <summary>
        /// One summon transaction. Token identifies the owner move; SpotToken identifies the
        /// current arrival check. The flags track the stages walked by Advance.
        /// </summary>
        private sealed class Pending
        {
            internal Actor Player; internal ZRpc Requester, Owner; internal ZDO Animal;
            internal Vector3 Destination; internal Quaternion Rotation;
            internal double Due, Deadline; internal bool Sent, Acknowledged, Winding;
            internal bool AwaitingSpot, CommitReady, TemperamentChecked;
            internal float Ride, Cost;
            internal readonly string Token = Guid.NewGuid().ToString("N");
            internal string SpotToken = "";
        }
        /// <summary>
        /// One binding transaction; Token matches the owner's MarkAckRpc reply.
        /// </summary>
        private sealed class Binding
        {
            internal ZDO Animal, Player; internal ZRpc Requester, Owner; internal double Deadline;
            internal bool Acknowledged; internal readonly string Token = Guid.NewGuid().ToString("N"); internal string Marker = "";
        }
        /// <summary>
        /// Owner-side work order. A non-empty Marker makes it an identity write; otherwise it is a
        /// move to Position and Rotation. Requested ensures the ZDO is requested once.
        /// </summary>
        private sealed class OwnerTask
        {
            internal ZRpc Server; internal ZDOID Animal; internal Vector3 Position; internal Quaternion Rotation;
            internal float Deadline; internal bool Requested; internal string Marker = "";
        }
    }
}
