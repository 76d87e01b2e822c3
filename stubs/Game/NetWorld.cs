// Stand-in for the game's world keeping: the world's records saved on leaving and loaded on opening, their objects made once a player comes near.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDOMan
{
    /// <summary>Loaded records whose object is not made yet.</summary>
    private readonly HashSet<ZDO> m_unloaded = new HashSet<ZDO>();

    internal HashSet<ZDO> Unloaded => m_unloaded;

    /// <summary>Reads the records of a world save; no one owns them until their object is made.</summary>
    public void Load(ZPackage pkg)
    {
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.Load(pkg, 0);
            zdo.SetOwner(0L);
            m_objectsByID[zdo.m_uid] = zdo;
            m_unloaded.Add(zdo);
        }
    }

    /// <summary>The save keeps the records of objects that persist (a player's does not).</summary>
    private static bool Persistent(ZDO zdo)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        ZNetView view = prefab ? prefab.GetComponent<ZNetView>() : null;
        return !view || view.m_persistent;
    }
}

public partial class ZNetScene
{
    /// <summary>
    /// Makes the objects of loaded records once a player is within a zone of them (the game's
    /// active area); an object no one owns becomes this host's.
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
            if (gone) continue;
            if (!zdo.HasOwner()) zdo.SetOwner(ZNet.GetUID());
            CreateObject(zdo);
        }
    }
}

public partial class ZNet
{
    /// <summary>Loads the world's saved records, as a server does when it opens the world; false for a new world.</summary>
    public bool LoadWorld()
    {
        if (m_world == null) return false;
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds", m_world.m_name + ".db");
        if (!File.Exists(path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
        return true;
    }

    /// <summary>Leaving the world: a server saves it.</summary>
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) SaveWorld(true);
    }
}
