/*
 * Mirrors a list of BepInEx config entries from a hosting ZNet to its clients over ZRpc. Tick does
 * most of the work: it follows ZNet changes, registers RPC handlers per peer, applies file reloads
 * flagged by a watcher, and broadcasts when a host-side setting changed. On a client, ApplyPackage
 * checks a received table first, then Hold overwrites entries with server values while keeping the
 * player's own values aside, and Release puts those back. An applying flag marks this class's own
 * writes, so the change handler and the SetSerializedValue patch ignore them. The Save patch
 * briefly swaps the own values in, so the file on disk keeps the player's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Ironbound.Configuration;

namespace Ironbound.Networking
{
    // Host-authored configuration. The host sends the current synced values when a player joins, when the
    // host changes a file setting, or when the host reloads the file. While connected to a server, those values
    // are held in place of the local ones, then released when the game ends.
    internal sealed class ServerConfig : IDisposable
    {
        /// <summary>
        /// Both names are registered on every tracked peer; the first carries the settings table,
        /// the second is a request with no payload that makes the host reply with the table.
        /// </summary>
        private const string ConfigRpc = "Ragnarok_ServerConfig";
        private const string RequestRpc = "Ragnarok_ServerConfigRequest";

        /// <summary>
        /// Set by the constructor and cleared by Dispose; the static Harmony patches and Register
        /// route through it, so only the latest instance receives events.
        /// </summary>
        internal static ServerConfig Instance;

        internal readonly ConfigEntry<bool> Lock;
        /// <summary>
        /// Null while no server table is applied; set by ApplyPackage and cleared by Release.
        /// </summary>
        internal string RemoteVersion { get; private set; }

        private readonly ConfigFile config;
        private readonly ManualLogSource log;
        private readonly string version;
        private readonly List<ConfigEntryBase> synced;
        private readonly HashSet<ConfigEntryBase> mandatory;
        private readonly FileSystemWatcher watcher;
        /// <summary>
        /// Entries currently forced by the server, mapped to the clamped, serialized server value.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> held = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// The player's own serialized value for each held entry, saved on first hold and updated
        /// by local edits, so Release can restore it.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> own = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// RPCs that already carry both handlers, which prevents double registration and lets
        /// Unregister undo exactly these.
        /// </summary>
        private readonly HashSet<ZRpc> registered = new HashSet<ZRpc>();
        private ZNet net;
        /// <summary>
        /// True only inside Set, so writes made by this class are not mistaken for player edits.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Set when a synced value or the lock changes; on a host, Tick then broadcasts once and
        /// clears it.
        /// </summary>
        private bool dirty;
        private bool serverLocked;
        /// <summary>
        /// Written by the watcher thread and read by Tick through Interlocked; 1 means a reload is
        /// due.
        /// </summary>
        private int reloadPending;

        internal ServerConfig(ConfigFile config, ManualLogSource log, string version,
            IEnumerable<ConfigEntryBase> synced, IEnumerable<ConfigEntryBase> mandatory = null)
        {
            this.config = config;
            this.log = log;
            this.version = version;
            this.synced = synced.ToList();
            this.mandatory = new HashSet<ConfigEntryBase>(mandatory ?? Enumerable.Empty<ConfigEntryBase>());
            // Bound before the change handlers are attached, so creating it does not mark the
            // table dirty.
            Lock = config.Bind("Gameplay.Server", "LockSettings", defaultValue: true,
                "When you host or run a dedicated server: players who join use this file's values for the gameplay settings (nearby chests, inventory and QoL gameplay settings including skills, resource costs, stations, sailing and ballistas) and cannot change them. Off: other gameplay settings are personal. Nearby Chests enable state and shared range, and death-reclaim auto equip are always defined and locked by a modded server.");
            config.SettingChanged += OnSettingChanged;
            config.ConfigReloaded += OnReloaded;
            // The file is watched for outside edits only when Unity runs without a graphics
            // device, as on a headless server.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath),
                    Path.GetFileName(config.ConfigFilePath)) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size };
                // Watcher events arrive on another thread, so the handler only raises a flag and
                // Tick does the reload.
                watcher.Changed += (_, _) => Interlocked.Exchange(ref reloadPending, 1);
                watcher.EnableRaisingEvents = true;
            }
            Instance = this;
        }

        /// <summary>
        /// True when the entry's value currently comes from the server: either it is held, or it is
        /// the lock entry while the server's lock is on.
        /// </summary>
        internal bool Controlled(ConfigEntryBase entry)
        {
            return held.ContainsKey(entry) || (entry == Lock && serverLocked);
        }

        /// <summary>
        /// Polls rather than subscribes: each call compares the current ZNet with the tracked one,
        /// so a new session is noticed on the first call after it starts.
        /// </summary>
        internal void Tick()
        {
            var current = ZNet.instance;
            // A new or destroyed ZNet ends the old session: held values go back to the player's,
            // and the old peers' handlers are dropped before the new ZNet is hooked.
            if (current != net)
            {
                Release();
                Unregister();
                net = current;
                if (net) Hook(net);
            }
            // A client that lost its server peer while ZNet still exists also gets its own values
            // back; the inner check avoids a redundant release on every call.
            if (!net || (!net.IsServer() && net.GetServerPeer() == null))
                if (held.Count > 0 || serverLocked || RemoteVersion != null)
                    Release();
            if (Interlocked.Exchange(ref reloadPending, 0) != 0)
                try { config.Reload(); }
                catch (Exception e) { log.LogError("Could not reload configuration: " + e.Message); }
            // Only the host broadcasts; peers with uid 0 have not finished the handshake and get
            // the table from HandshakePatch instead.
            if (dirty && net && net.IsServer())
            {
                dirty = false;
                foreach (var peer in net.GetPeers())
                    if (peer.m_uid != 0 && peer.m_rpc != null) Send(peer.m_rpc);
            }
        }

        public void Dispose()
        {
            Release();
            config.SettingChanged -= OnSettingChanged;
            config.ConfigReloaded -= OnReloaded;
            watcher?.Dispose();
            Unregister();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Covers peers connected before this instance saw ZNet. A host schedules a broadcast, and
        /// a client asks the server for the table, whose reply arrives through Receive.
        /// </summary>
        private void Hook(ZNet net)
        {
            foreach (var peer in net.GetPeers())
                if (peer.m_rpc != null) Register(peer.m_rpc);
            if (net.IsServer())
            {
                dirty = true;
                return;
            }
            net.GetServerPeer()?.m_rpc?.Invoke(RequestRpc);
        }

        /// <summary>
        /// Static because the connection patch calls it; the handlers capture the instance current
        /// at registration.
        /// </summary>
        private static void Register(ZRpc rpc)
        {
            var owner = Instance;
            if (owner == null || !owner.registered.Add(rpc)) return;
            rpc.Register<ZPackage>(ConfigRpc, (sender, package) => owner.Receive(sender, package));
            rpc.Register(RequestRpc, (sender) => owner.Answer(sender));
        }

        private void Unregister()
        {
            foreach (var rpc in registered)
            {
                rpc.Unregister(ConfigRpc);
                rpc.Unregister(RequestRpc);
            }
            registered.Clear();
        }

        /// <summary>
        /// Removes one peer's handlers and does nothing for a peer that was never registered.
        /// </summary>
        private void Unregister(ZRpc rpc)
        {
            if (!registered.Remove(rpc)) return;
            rpc.Unregister(ConfigRpc);
            rpc.Unregister(RequestRpc);
        }

        /// <summary>
        /// A client receiving a request ignores it, so only the host answers.
        /// </summary>
        private void Answer(ZRpc rpc)
        {
            if (net && net.IsServer()) Send(rpc);
        }

        /// <summary>
        /// ApplyPackage reads this layout back in the same order: version string, lock bool, entry
        /// count, then section, key and serialized value for each entry.
        /// </summary>
        private void Send(ZRpc rpc)
        {
            var package = new ZPackage();
            package.Write(version);
            package.Write(Lock.Value);
            package.Write(synced.Count);
            foreach (var entry in synced)
            {
                package.Write(ConfigSchema.WireSection(entry.Definition.Section, entry.Definition.Key));
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            rpc.Invoke(ConfigRpc, package);
        }

        private void Receive(ZRpc sender, ZPackage package)
        {
            // Accepts tables only on a client and only from the RPC of the current server peer;
            // any other sender is ignored.
            if (!net || net.IsServer() || net.GetServerPeer()?.m_rpc != sender) return;
            // A malformed table is logged and dropped; because ApplyPackage validates before
            // changing state, the previous values stay in effect.
            try { ApplyPackage(package); }
            catch (Exception e) { log.LogWarning("Rejected invalid server configuration: " + e.Message); }
        }

        internal void ApplyPackage(ZPackage package)
        {
            var remoteVersion = package.ReadString();
            var remoteLock = package.ReadBool();
            var values = new Dictionary<ConfigDefinition, string>();
            var count = package.ReadInt();
            // Bounds the loop before any entries are read, so a count such as -1 or 5000 rejects
            // the whole table.
            if (count < 0 || count > 1024) throw new InvalidDataException("Invalid setting count.");
            for (var i = 0; i < count; i++)
            {
                var section = package.ReadString();
                var name = package.ReadString();
                var value = package.ReadString();
                // The section is normalised so a wire section maps to the local definition; a
                // repeated key keeps its last value.
                values[new ConfigDefinition(ConfigSchema.CanonicalSection(section, name), name)] = value;
            }

            // A version mismatch only warns; the table is still applied.
            if (remoteVersion != version)
                log.LogWarning($"The server runs Ironbound {remoteVersion}; this is {version}.");
            foreach (var entry in synced)
                if (values.TryGetValue(entry.Definition, out var value))
                {
                    // Validate the entire table before changing any running setting.
                    var converted = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
                    // Conversion throws on text it cannot parse, and NaN or infinite floats are
                    // refused; both happen before any held value changes.
                    if (converted is float number && (float.IsNaN(number) || float.IsInfinity(number)))
                        throw new InvalidDataException("Non-finite setting value.");
                }
            serverLocked = remoteLock;
            RemoteVersion = remoteVersion;
            foreach (var entry in synced)
                if ((remoteLock || mandatory.Contains(entry)) && values.TryGetValue(entry.Definition, out var value)) Hold(entry, value);
                else Release(entry);
            log.LogInfo($"The server sets {held.Count} of Ironbound's settings: " +
                        string.Join(", ", held.Select(kv => $"{kv.Key.Definition.Section}.{kv.Key.Definition.Key}={kv.Value}")));
        }

        /// <summary>
        /// Values are clamped to the entry's acceptable values first, so with a range of 1 to 10, a
        /// sent "25" is held as "10".
        /// </summary>
        private void Hold(ConfigEntryBase entry, string value)
        {
            var converted = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            converted = entry.Description.AcceptableValues?.Clamp(converted) ?? converted;
            value = TomlTypeConverter.ConvertToString(converted, entry.SettingType);
            // The player's value is saved only on the first hold, so a later table cannot
            // overwrite it with an earlier server value.
            if (!own.ContainsKey(entry)) own[entry] = entry.GetSerializedValue();
            held[entry] = value;
            Set(entry, value);
        }

        private void Release()
        {
            RemoteVersion = null;
            serverLocked = false;
            // ToList copies the keys because releasing each one removes it from held.
            foreach (var entry in held.Keys.ToList()) Release(entry);
        }

        private void Release(ConfigEntryBase entry)
        {
            held.Remove(entry);
            // An entry without a saved own value is only dropped from held and keeps its current
            // value.
            if (!own.TryGetValue(entry, out var value)) return;
            own.Remove(entry);
            Set(entry, value);
        }

        /// <summary>
        /// try/finally clears the flag even if the write throws, so later player edits are still
        /// noticed.
        /// </summary>
        private void Set(ConfigEntryBase entry, string value)
        {
            applying = true;
            try { entry.SetSerializedValue(value); }
            finally { applying = false; }
        }

        /// <summary>
        /// Serializes the live typed value in the same form as held values, so the two can be
        /// compared as strings.
        /// </summary>
        private static string Current(ConfigEntryBase entry)
        {
            return TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType);
        }

        /// <summary>
        /// A player edit of a held entry becomes the new own value and is then reverted to the
        /// server value. An edit of an unheld synced entry or of the lock only marks the table
        /// dirty, which has an effect only on a host.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (applying) return;
            var entry = e.ChangedSetting;
            if (held.TryGetValue(entry, out var value))
            {
                own[entry] = Current(entry);
                // Set raises the applying flag, so this revert does not re-enter the branch.
                if (own[entry] != value) Set(entry, value);
                return;
            }
            if (entry == Lock || synced.Contains(entry)) dirty = true;
        }

        /// <summary>
        /// A reload writes file values into held entries; those become the player's own values and
        /// the server values are put back. Marking dirty makes a host rebroadcast the reloaded
        /// table.
        /// </summary>
        private void OnReloaded(object sender, EventArgs e)
        {
            foreach (var pair in held.ToList())
            {
                var current = Current(pair.Key);
                if (current == pair.Value) continue;
                own[pair.Key] = current;
                Set(pair.Key, pair.Value);
            }
            dirty = true;
        }

        /// <summary>
        /// Registers handlers on each new peer's RPC as soon as ZNet creates the connection.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ConnectionPatch
        {
            private static void Postfix(ZNetPeer peer)
            {
                if (Instance != null && peer.m_rpc != null) Register(peer.m_rpc);
            }
        }

        /// <summary>
        /// Runs before ZNet disconnects the peer, dropping its handlers and its entry in
        /// registered.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class DisconnectPatch
        {
            private static void Prefix(ZNetPeer peer)
            {
                if (peer.m_rpc != null) Instance?.Unregister(peer.m_rpc);
            }
        }

        /// <summary>
        /// After the host processes a peer's info, a peer that now has a uid is sent the table at
        /// once.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class HandshakePatch
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (Instance == null || !__instance.IsServer()) return;
                var peer = __instance.GetPeers().Find(p => p.m_rpc == rpc);
                if (peer != null && peer.m_uid != 0) Instance.Send(rpc);
            }
        }

        /// <summary>
        /// A write to a held entry that did not come from this class is kept as the clamped own
        /// value before the write runs; text that fails to parse is ignored and leaves own
        /// unchanged. If the write raises a change event, OnSettingChanged reverts it.
        /// </summary>
        [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
        private static class SerializedEditPatch
        {
            private static void Prefix(ConfigEntryBase __instance, string value)
            {
                var owner = Instance;
                if (owner == null || owner.applying || !owner.held.ContainsKey(__instance)) return;
                try
                {
                    var converted = TomlTypeConverter.ConvertToValue(value, __instance.SettingType);
                    converted = __instance.Description.AcceptableValues?.Clamp(converted) ?? converted;
                    owner.own[__instance] = TomlTypeConverter.ConvertToString(converted, __instance.SettingType);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// During each save, held entries carry the player's own values, so the file keeps those.
        /// Finalizer restores the live server values even when saving throws.
        /// </summary>
        [HarmonyPatch(typeof(ConfigFile), "Save")]
        private static class SavePatch
        {
            private static void Prefix(ConfigFile __instance, out Dictionary<ConfigEntryBase, object> __state)
            {
                __state = Instance?.BeforeSave(__instance);
            }

            private static void Finalizer(Dictionary<ConfigEntryBase, object> __state)
            {
                if (__state == null) return;
                foreach (var pair in __state) QuietSet(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Returns null for other files or when nothing is held, which makes the save patch do
        /// nothing.
        /// </summary>
        private Dictionary<ConfigEntryBase, object> BeforeSave(ConfigFile file)
        {
            if (!ReferenceEquals(file, config) || held.Count == 0) return null;
            var live = new Dictionary<ConfigEntryBase, object>();
            foreach (var pair in held)
            {
                live[pair.Key] = pair.Key.BoxedValue;
                var value = Current(pair.Key);
                // A live value that differs from the held one came from a write no handler saw, so
                // it is taken as the player's value.
                if (!applying && value != pair.Value) own[pair.Key] = value;
                // QuietSet skips the setter, so no change event fires and nothing is clamped
                // during the swap.
                if (own.TryGetValue(pair.Key, out var serialized))
                    QuietSet(pair.Key, TomlTypeConverter.ConvertToValue(serialized, pair.Key.SettingType));
            }
            return live;
        }

        /// <summary>
        /// Writes the private backing field by reflection, bypassing the setter and its change
        /// event.
        /// </summary>
        private static void QuietSet(ConfigEntryBase entry, object value)
        {
            AccessTools.Field(entry.GetType(), "_typedValue").SetValue(entry, value);
        }
    }
}
