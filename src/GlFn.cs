/*
 * Holds a few OpenGL constants and a helper that resolves OpenGL function entry points through
 * GLFW, which must already be initialised.
 */
using System;
using HarmonyLib;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Vintagestory.API.Common;
using Vintagestory.API.Client;

namespace CyriDex
{
    /// <summary>Константы и загрузчик функций через уже проинициализированный GLFW.</summary>
    public static class GlFn
    {
        public const uint ANY_SAMPLES_PASSED = 0x8C2F;
        public const uint QUERY_WAIT = 0x8E13;
        public const uint QUERY_RESULT = 0x8866;
        public const uint QUERY_RESULT_AVAILABLE = 0x8867;
        public const uint COLOR_WRITEMASK = 0x0C23;
        public const uint DEPTH_WRITEMASK = 0x0B72;

        static bool tried;
        public static bool Ok { get; private set; }
        public static string? Error;

        /// <summary>
        /// Throws, with the function name as the message, when GLFW returns a zero pointer, so no
        /// caller gets an unbound entry point.
        /// </summary>
        internal static IntPtr fv(string n)
        {
            var p = GLFW.GetProcAddress(n);
            if (p == IntPtr.Zero) throw new Exception(n);
            return p;
        }
    }
}
