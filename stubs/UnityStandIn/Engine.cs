// Stand-in for what the Unity editor and player do around the game: the host's controls of the stand-in engine.
using System;
using System.Collections.Generic;

namespace UnityStandIn
{
    /// <summary>
    /// The engine's own controls for the host (a test or the start): Boot, scenes, resources, frames.
    /// Other parts of the stand-in add their controls in partial files (Engine.Input.cs, Engine.UI.cs, ...)
    /// and their reset in the partial methods below, which Boot calls.
    /// </summary>
    public static partial class Engine
    {
        static partial void ResetCore();
        static partial void ResetMath();
        static partial void ResetUI();
        static partial void ResetInput();
        static partial void ResetPhysics();
        static partial void ResetRendering();
        static partial void ResetAudio();
        static partial void ResetPlayables();
        static partial void ResetLocalization();
        static partial void ResetMisc();
        /// <summary>Called at the start of each frame, before any Update (input edges).</summary>
        static partial void InputFrameStart();
        /// <summary>Called at the end of each frame, after LateUpdate and end-of-frame destruction.</summary>
        static partial void InputFrameEnd();

        public static void Boot()
        {
            ResetCore();
            ResetMath();
            ResetUI();
            ResetInput();
            ResetPhysics();
            ResetRendering();
            ResetAudio();
            ResetPlayables();
            ResetLocalization();
            ResetMisc();
        }
    }
}
