// Stand-in of the game's OpenTK pieces (vector, window, monitors, GLFW with stand-in GL functions), written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OpenTK.Mathematics
{
    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }
}

namespace OpenTK.Windowing.Desktop
{
    public class MonitorInfo
    {
        public string Name;
    }

    public class NativeWindow
    {
        public MonitorInfo CurrentMonitor = Monitors.Primary;
    }

    public static class Monitors
    {
        internal static readonly MonitorInfo Primary = new MonitorInfo { Name = "stand-in monitor" };
        public static MonitorInfo GetMonitorFromWindow(NativeWindow window) => window.CurrentMonitor;
        /// <summary>
        /// This stub gives one fixed monitor, unlike OpenTK, which lists the monitors connected to
        /// the system.
        /// </summary>
        public static List<MonitorInfo> GetMonitors() => new List<MonitorInfo> { Primary };
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    public static unsafe class GLFW
    {
        /// <summary>Pointers to the stand-in GL functions below; zero for any other name.</summary>
        public static IntPtr GetProcAddress(string procName) => procName switch
        {
            "glGenQueries" => (IntPtr)(delegate* unmanaged<int, uint*, void>)&StandInGl.GenQueries,
            "glDeleteQueries" => (IntPtr)(delegate* unmanaged<int, uint*, void>)&StandInGl.DeleteQueries,
            "glBeginQuery" => (IntPtr)(delegate* unmanaged<uint, uint, void>)&StandInGl.BeginQuery,
            "glEndQuery" => (IntPtr)(delegate* unmanaged<uint, void>)&StandInGl.EndQuery,
            "glGetQueryObjectuiv" => (IntPtr)(delegate* unmanaged<uint, uint, uint*, void>)&StandInGl.GetQueryObjectuiv,
            "glBeginConditionalRender" => (IntPtr)(delegate* unmanaged<uint, uint, void>)&StandInGl.BeginConditionalRender,
            "glEndConditionalRender" => (IntPtr)(delegate* unmanaged<void>)&StandInGl.EndConditionalRender,
            "glGetBooleanv" => (IntPtr)(delegate* unmanaged<uint, byte*, void>)&StandInGl.GetBooleanv,
            "glColorMask" => (IntPtr)(delegate* unmanaged<byte, byte, byte, byte, void>)&StandInGl.ColorMask,
            "glDepthMask" => (IntPtr)(delegate* unmanaged<byte, void>)&StandInGl.DepthMask,
            _ => IntPtr.Zero
        };
    }

    /// <summary>GL state kept by the stand-in: live query ids, the active query, the conditional render and the write masks.
    /// Every query reports that samples passed.</summary>
    public static unsafe class StandInGl
    {
        const uint QueryResult = 0x8866, QueryResultAvailable = 0x8867, ColorWritemask = 0x0C23, DepthWritemask = 0x0B72;
        static uint nextQuery;
        public static readonly HashSet<uint> Queries = new HashSet<uint>();
        public static uint ActiveQuery, ConditionalQuery;
        public static int QueriesIssued;
        public static readonly byte[] ColorWrite = { 1, 1, 1, 1 };
        public static byte DepthWrite = 1;

        [UnmanagedCallersOnly]
        internal static void GenQueries(int n, uint* ids)
        {
            for (int i = 0; i < n; i++) { ids[i] = ++nextQuery; Queries.Add(ids[i]); }
        }

        [UnmanagedCallersOnly]
        internal static void DeleteQueries(int n, uint* ids)
        {
            for (int i = 0; i < n; i++) Queries.Remove(ids[i]);
        }

        [UnmanagedCallersOnly]
        internal static void BeginQuery(uint target, uint id) { ActiveQuery = id; QueriesIssued++; }

        [UnmanagedCallersOnly]
        internal static void EndQuery(uint target) => ActiveQuery = 0;

        /// <summary>
        /// Any query id still live gives 1 for both the result and its availability, a deleted one
        /// gives 0, and any other pname gives 0, unlike GL, which reports the real result of the
        /// query.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static void GetQueryObjectuiv(uint id, uint pname, uint* value)
            => *value = pname == QueryResult || pname == QueryResultAvailable ? (Queries.Contains(id) ? 1u : 0u) : 0u;

        [UnmanagedCallersOnly]
        internal static void BeginConditionalRender(uint id, uint mode) => ConditionalQuery = id;

        [UnmanagedCallersOnly]
        internal static void EndConditionalRender() => ConditionalQuery = 0;

        /// <summary>
        /// Any pname other than the two write masks leaves data unwritten in this stub, unlike GL,
        /// which fills in the asked state.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static void GetBooleanv(uint pname, byte* data)
        {
            if (pname == ColorWritemask) for (int i = 0; i < 4; i++) data[i] = ColorWrite[i];
            else if (pname == DepthWritemask) *data = DepthWrite;
        }

        [UnmanagedCallersOnly]
        internal static void ColorMask(byte r, byte g, byte b, byte a) { ColorWrite[0] = r; ColorWrite[1] = g; ColorWrite[2] = b; ColorWrite[3] = a; }

        [UnmanagedCallersOnly]
        internal static void DepthMask(byte flag) => DepthWrite = flag;
    }
}
