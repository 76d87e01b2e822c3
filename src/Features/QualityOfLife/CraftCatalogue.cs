/*
 * Crafting categories and armor slots, each with Other as a catch-all member.
 */
namespace Ironbound.Features.QualityOfLife
{
    internal enum CraftCategory { Weapons, Armor, Ammo, Tools, Health, Stamina, Eitr, Materials, Other, Shields, Meads }

    internal enum CraftArmorSlot { All, Head, Chest, Legs, Cape, Utility, Other }
}
