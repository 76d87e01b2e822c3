/*
 * Groups status effects into three kinds: passive, ongoing or debuff.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    internal enum StatusCategory { Passive, Ongoing, Debuff }
}
