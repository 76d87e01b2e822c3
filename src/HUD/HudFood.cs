/*
 * Value struct holding one food's icon, timers, edibility and stat amounts.
 */
using UnityEngine;

namespace Ironbound.HUD
{
    internal struct HudFood
    {
        internal Sprite Icon;
        internal float Remaining; internal float Seconds;
        internal bool CanEat; internal float Health, Stamina, Eitr;
    }
}
