// Working replacement of Jotunn's InputManager: mods' buttons, kept by full name and registered in the game's ZInput tables.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public class InputManager
    {
        /// <summary>Gamepad buttons a mod can bind; None binds nothing.</summary>
        public enum GamepadButton
        {
            None,
            ButtonSouth,
            ButtonEast,
            ButtonWest,
            ButtonNorth,
            LeftShoulder,
            RightShoulder,
            SelectButton,
            StartButton,
            LeftStickButton,
            RightStickButton,
            LeftTrigger,
            RightTrigger
        }

        private static InputManager instance;

        /// <summary>Every registered button under its full name, Name + "!" + mod GUID.</summary>
        private static readonly Dictionary<string, ButtonConfig> Buttons = new Dictionary<string, ButtonConfig>();

        private ZInput registeredIn;

        public static InputManager Instance => instance ??= new InputManager();

        /// <summary>
        /// Keeps the button under its full name and registers it with the game's input: the key
        /// under that name and a gamepad button under "Joy!" + that name.
        /// </summary>
        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (string.IsNullOrEmpty(buttonConfig?.Name))
            {
                throw new ArgumentException("A button needs a name.", nameof(buttonConfig));
            }
            var name = buttonConfig.Name + "!" + modGuid;
            if (!Buttons.TryAdd(name, buttonConfig))
            {
                throw new InvalidOperationException("Button " + name + " is already registered.");
            }
            if (registeredIn != null && ReferenceEquals(registeredIn, ZInput.instance))
            {
                Register(registeredIn, name, buttonConfig);
            }
            else
            {
                Update();
            }
        }

        /// <summary>A new game input system gets every button registered so far.</summary>
        internal void Update()
        {
            if (ReferenceEquals(registeredIn, ZInput.instance))
            {
                return;
            }
            registeredIn = ZInput.instance;
            if (registeredIn != null)
            {
                foreach (var pair in Buttons)
                {
                    Register(registeredIn, pair.Key, pair.Value);
                }
            }
        }

        internal void Reset()
        {
            Buttons.Clear();
            registeredIn = null;
        }

        private static void Register(ZInput input, string name, ButtonConfig config)
        {
            if (config.Key != KeyCode.None)
            {
                input.AddButton(name, config.Key);
            }
            // The game numbers its pad buttons in the enum's order, from JoystickButton0 (South).
            if (config.GamepadButton != GamepadButton.None)
            {
                input.AddGamepadButton(name, KeyCode.JoystickButton0 + (int)config.GamepadButton - 1);
            }
        }
    }
}
