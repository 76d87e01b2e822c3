using System.Collections.Generic;

namespace Ironbound.HUD;

/// <summary>Decides whether a held item changes the reserve shown in the lower-right weapon readout.</summary>
internal static class RangedAmmo
{
    /// <summary>True only for bows and crossbows that require a real stack of arrows or bolts.</summary>
    internal static bool UsesArrowsOrBolts(ItemDrop.ItemData weapon)
    {
        if (weapon == null) return false;
        var skill = weapon.m_shared.m_skillType;
        // Ranged weapons with no ammo type, such as thrown items, are excluded.
        return (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows) &&
               !string.IsNullOrEmpty(weapon.m_shared.m_ammoType);
    }

    /// <summary>Count inventory entries using Valheim's usual item identity: name plus ammo type.</summary>
    internal static int Count(IEnumerable<ItemDrop.ItemData> inventory, ItemDrop.ItemData ammo)
    {
        // Adds into a long and caps at int.MaxValue so very large stacks cannot overflow; negative
        // stacks count as zero.
        long total = 0;
        foreach (var item in inventory)
            if (item.m_shared.m_name == ammo.m_shared.m_name &&
                item.m_shared.m_ammoType == ammo.m_shared.m_ammoType)
                total += System.Math.Max(0, item.m_stack);
        return (int)System.Math.Min(int.MaxValue, total);
    }
}
