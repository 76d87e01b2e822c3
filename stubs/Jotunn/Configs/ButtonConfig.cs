// Working replacement of Jotunn's ButtonConfig: a named key or gamepad button a mod registers with the InputManager.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        /// <summary>The short name; the InputManager adds "!" and the mod's GUID.</summary>
        public string Name { get; set; }

        public KeyCode Key { get; set; } = KeyCode.None;

        public InputManager.GamepadButton GamepadButton { get; set; } = InputManager.GamepadButton.None;

        /// <summary>Whether the button answers while a game menu is open.</summary>
        public bool ActiveInGUI { get; set; }

        /// <summary>Whether the button answers while GUIManager blocks input.</summary>
        public bool ActiveInCustomGUI { get; set; }
    }
}
