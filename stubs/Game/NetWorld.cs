// Stand-in for the game's world keeping: the world's records saved and loaded, objects made for records near a player, and records sent between peers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDO
{
    /// <summary>Whether the world save keeps the record (a player's is not kept).</summary>
    public bool Persistent = true;

    /// <summary>Reads what Save wrote after the id, replacing the record's prefab, place, owner and values.</summary>
    public void Load(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        m_floats.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        m_ints.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_longs.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_strings.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_vectors.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_vectors[pkg.ReadInt()] = pkg.ReadVector3();
    }
}

public partial class ZDOMan
{
    private readonly HashSet<ZDO> m_unloaded = new HashSet<ZDO>();
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, byte[]>> m_peerSent = new Dictionary<ZNetPeer, Dictionary<ZDOID, byte[]>>();
    private float m_sendTimer;

    /// <summary>Records loaded or received that have no object yet.</summary>
    internal HashSet<ZDO> Unloaded => m_unloaded;

    /// <summary>Reads the records of a world save; no one owns them until their object is made.</summary>
    public void Load(ZPackage pkg)
    {
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        for (int i = pkg.ReadInt(); i > 0; i--) Take(pkg.ReadZDOID(), pkg).SetOwner(0L);
    }

    private ZDO Take(ZDOID id, ZPackage pkg)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
        {
            zdo = new ZDO(id, Vector3.zero);
            m_objectsByID[id] = zdo;
            m_unloaded.Add(zdo);
        }
        zdo.Load(pkg);
        return zdo;
    }

    /// <summary>
    /// Sends each ready peer, twenty times a second, the records that changed since it last had
    /// them: a client sends what it owns, the server every record but the peer's own.
    /// </summary>
    internal void SendZDOs(ZNet net, float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (!peer.IsReady()) continue;
            Dictionary<ZDOID, byte[]> sent = Sent(peer);
            var records = new List<byte[]>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (zdo.GetOwner() == peer.m_uid || !net.IsServer() && !zdo.IsOwner()) continue;
                var data = new ZPackage();
                zdo.Save(data);
                byte[] bytes = data.GetArray();
                if (sent.TryGetValue(zdo.m_uid, out byte[] last) && last.AsSpan().SequenceEqual(bytes)) continue;
                sent[zdo.m_uid] = bytes;
                records.Add(bytes);
            }
            if (records.Count == 0) continue;
            var pkg = new ZPackage();
            pkg.Write(records.Count);
            foreach (byte[] record in records) pkg.Write(record);
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    /// <summary>Records from a peer; one this side owns is written by this side alone.</summary>
    internal void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc) : null;
        if (peer == null) return;
        Dictionary<ZDOID, byte[]> sent = Sent(peer);
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            byte[] bytes = pkg.ReadByteArray();
            var data = new ZPackage(bytes);
            ZDOID id = data.ReadZDOID();
            ZDO zdo = GetZDO(id);
            if (zdo != null && zdo.IsOwner()) continue;
            Take(id, data);
            sent[id] = bytes;
        }
    }

    internal void RemovePeer(ZNetPeer peer) => m_peerSent.Remove(peer);

    private Dictionary<ZDOID, byte[]> Sent(ZNetPeer peer)
    {
        if (!m_peerSent.TryGetValue(peer, out var sent)) m_peerSent[peer] = sent = new Dictionary<ZDOID, byte[]>();
        return sent;
    }
}

public partial class ZNetScene
{
    /// <summary>
    /// Makes the objects of records loaded or received without one once a player is within a zone
    /// of them (the game's active area); an object no one owns is this peer's.
    /// </summary>
    private void CreateObjects()
    {
        ZDOMan records = ZDOMan.instance;
        if (records == null || records.Unloaded.Count == 0) return;
        var near = new List<Vector2i>();
        if (Player.m_localPlayer) near.Add(ZoneSystem.GetZone(Player.m_localPlayer.transform.position));
        if (ZNet.instance)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = records.GetZDO(peer.m_characterID);
                if (character != null) near.Add(ZoneSystem.GetZone(character.GetPosition()));
            }
        }
        foreach (ZDO zdo in new List<ZDO>(records.Unloaded))
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            bool gone = records.GetZDO(zdo.m_uid) != zdo;
            if (!gone && !near.Exists(z => Math.Abs(z.x - zone.x) <= 1 && Math.Abs(z.y - zone.y) <= 1)) continue;
            records.Unloaded.Remove(zdo);
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (gone || !prefab) continue;
            if (!zdo.HasOwner()) zdo.SetOwner(ZNet.GetUID());
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }
}

public partial class ZNet
{
    /// <summary>Loads the world's saved records, as a server does when it opens the world.</summary>
    public void LoadWorld()
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds", (m_world != null ? m_world.m_name : "") + ".db");
        if (m_world == null || !File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
    }

    /// <summary>Leaving the world: a server saves it.</summary>
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) SaveWorld(true);
    }
}
