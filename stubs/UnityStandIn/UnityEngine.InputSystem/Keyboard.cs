// Stand-in for UnityEngine.InputSystem.Keyboard (Input System package): the keyboard whose keys the host presses through UnityStandIn.Engine.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The one keyboard. Keys are pressed and released by the host (Engine.PressKey / ReleaseKey / TapKey);
    /// shiftKey follows either shift key and anyKey follows every key.
    /// </summary>
    public class Keyboard
    {
        /// <summary>
        /// Null until ResetDevice runs at boot, whereas the package sets it when a keyboard device
        /// is added and made current.
        /// </summary>
        public static Keyboard current { get; private set; }

        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public ButtonControl shiftKey { get; } = new ButtonControl();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    throw new ArgumentOutOfRangeException(nameof(key), key, "Key has no control on the keyboard");
                }
                return control;
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None) keys[key] = new KeyControl(key);
            }
        }

        /// <summary>Boot: a fresh keyboard with nothing held.</summary>
        internal static void ResetDevice()
        {
            current = new Keyboard();
        }

        internal void SetKey(Key key, bool pressed)
        {
            this[key].SetPressed(pressed);
            shiftKey.SetPressed(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
            bool any = false;
            foreach (KeyControl control in keys.Values)
            {
                if (control.isPressed) { any = true; break; }
            }
            anyKey.SetPressed(any);
        }

        internal void ClearEdges()
        {
            foreach (KeyControl control in keys.Values) control.ClearEdges();
            shiftKey.ClearEdges();
            anyKey.ClearEdges();
        }
    }
}
