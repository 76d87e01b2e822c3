/*
 * Pack categories, with All as the first value ahead of four specific groups.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    internal enum PackCategory { All, Gear, Materials, Food, Trophies }
}
