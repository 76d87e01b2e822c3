// Stand-in for the game's bed: using it makes it the player's spawn point (home).
using UnityEngine;

/// <summary>A bed; the Use key on it sets the local player's spawn point there.</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_bed";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_setspawn";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !Game.instance) return false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(transform.position);
        user.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
