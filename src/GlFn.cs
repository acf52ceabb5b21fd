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
    public static unsafe class GlFn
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
        internal static IntPtr GetProc(string n)
        {
            var p = GLFW.GetProcAddress(n);
            if (p == IntPtr.Zero) throw new Exception(n);
            return p;
        }
        static delegate* unmanaged<int, uint*, void> genQueries, deleteQueries;
        static delegate* unmanaged<uint, uint, void> beginQuery, beginConditional;
        static delegate* unmanaged<uint, void> endQuery;
        static delegate* unmanaged<void> endConditional;
        static delegate* unmanaged<uint, uint, uint*, void> getQueryObjectuiv;
        static delegate* unmanaged<uint, byte*, void> getBooleanv;
        static delegate* unmanaged<byte, byte, byte, byte, void> colorMask;
        static delegate* unmanaged<byte, void> depthMask;

        /// <summary>
        /// Resolves every entry point once; later calls hand back the cached outcome, and Error
        /// names the first function GLFW could not give.
        /// </summary>
        public static bool Init()
        {
            if (tried) return Ok;
            tried = true;
            try
            {
                genQueries = (delegate* unmanaged<int, uint*, void>)GetProc("glGenQueries");
                deleteQueries = (delegate* unmanaged<int, uint*, void>)GetProc("glDeleteQueries");
                beginQuery = (delegate* unmanaged<uint, uint, void>)GetProc("glBeginQuery");
                endQuery = (delegate* unmanaged<uint, void>)GetProc("glEndQuery");
                getQueryObjectuiv = (delegate* unmanaged<uint, uint, uint*, void>)GetProc("glGetQueryObjectuiv");
                beginConditional = (delegate* unmanaged<uint, uint, void>)GetProc("glBeginConditionalRender");
                endConditional = (delegate* unmanaged<void>)GetProc("glEndConditionalRender");
                getBooleanv = (delegate* unmanaged<uint, byte*, void>)GetProc("glGetBooleanv");
                colorMask = (delegate* unmanaged<byte, byte, byte, byte, void>)GetProc("glColorMask");
                depthMask = (delegate* unmanaged<byte, void>)GetProc("glDepthMask");
                Ok = true;
            }
            catch (Exception e) { Error = e.Message; }
            return Ok;
        }

        public static uint GenQuery() { uint id = 0; genQueries(1, &id); return id; }
        public static void DeleteQuery(uint id) => deleteQueries(1, &id);
        public static void BeginQuery(uint target, uint id) => beginQuery(target, id);
        public static void EndQuery(uint target) => endQuery(target);
        public static uint QueryUint(uint id, uint pname) { uint v = 0; getQueryObjectuiv(id, pname, &v); return v; }
        public static void BeginConditionalRender(uint id, uint mode) => beginConditional(id, mode);
        public static void EndConditionalRender() => endConditional();

        // The four colour masks and the depth mask, as GL reports them now.
        public static void GetMasks(bool[] color, out bool depth)
        {
            byte* c = stackalloc byte[4];
            byte d = 0;
            getBooleanv(COLOR_WRITEMASK, c);
            getBooleanv(DEPTH_WRITEMASK, &d);
            for (int i = 0; i < 4; i++) color[i] = c[i] != 0;
            depth = d != 0;
        }

        public static void ColorMask(bool r, bool g, bool b, bool a) => colorMask(B(r), B(g), B(b), B(a));
        public static void DepthMask(bool on) => depthMask(B(on));
        static byte B(bool v) => v ? (byte)1 : (byte)0;
    }
}
