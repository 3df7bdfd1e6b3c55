// Stand-in for the player's devices and display around the game: the host's controls of keyboard, mouse and screen, and their reset.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityStandIn
{
    public static partial class Engine
    {
        // Keys pressed by TapKey: released when the frame that saw them pressed ends.
        private static readonly List<Key> tappedKeys = new List<Key>();

        /// <summary>Holds the key down from now on: wasPressedThisFrame is true during the next frame.</summary>
        public static void PressKey(Key key)
        {
            tappedKeys.Remove(key);
            Keyboard.current.SetKey(key, true);
        }

        /// <summary>Lets the key go: isPressed is false from now on.</summary>
        public static void ReleaseKey(Key key)
        {
            tappedKeys.Remove(key);
            Keyboard.current.SetKey(key, false);
        }

        /// <summary>Presses the key for the next frame and releases it when that frame ends.</summary>
        public static void TapKey(Key key)
        {
            Keyboard.current.SetKey(key, true);
            if (!tappedKeys.Contains(key)) tappedKeys.Add(key);
        }

        /// <summary>Moves the pointer to a screen point in pixels (origin bottom left); the move counts as the next frame's delta.</summary>
        public static void SetPointer(Vector2 screenPoint)
        {
            Mouse.current.MoveTo(screenPoint);
        }

        /// <summary>Holds a mouse button (0 left, 1 right, 2 middle) from now on.</summary>
        public static void PressMouse(int button)
        {
            Mouse.current.Button(button).Press();
        }

        /// <summary>Lets a mouse button (0 left, 1 right, 2 middle) go.</summary>
        public static void ReleaseMouse(int button)
        {
            Mouse.current.Button(button).Release();
        }

        static partial void InputFrameEnd()
        {
            Keyboard.current.ClearEdges();
            Mouse.current.EndFrame();
            // Taps are released after their frame, so the release is seen by the frame after.
            foreach (Key key in tappedKeys) Keyboard.current.SetKey(key, false);
            tappedKeys.Clear();
        }

        static partial void ResetInput()
        {
            tappedKeys.Clear();
            Keyboard.ResetDevice();
            Mouse.ResetDevice();
            UnityEngine.Screen.ResetForBoot();
            UnityEngine.QualitySettings.ResetForBoot();
            UnityEngine.Gizmos.ResetForBoot();
            UnityEngine.GUI.ResetForBoot();
            UnityEngine.Event.ResetForBoot();
        }

        static partial void ResetPhysics()
        {
            UnityEngine.Camera.ResetForBoot();
        }
    }
}
