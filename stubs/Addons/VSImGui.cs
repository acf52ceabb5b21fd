// Stand-in of the VSImGui add-on: only the members CyriDex's patch names, written from that patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OpenTK.Windowing.Desktop;

namespace VSImGui
{
    // Asks for the window's monitor on every frame.
    public class Controller
    {
        public NativeWindow window;
        public MonitorInfo monitor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float deltaSeconds, bool focused) => monitor = Monitors.GetMonitorFromWindow(window);
    }
}

namespace ImGuiController_OpenTK
{
    // Asks for the monitor list on every render.
    public class ImGuiController
    {
        public List<MonitorInfo> monitors;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(float deltaSeconds, bool focused) => UpdateMonitors();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMonitors() => monitors = Monitors.GetMonitors();
    }
}
