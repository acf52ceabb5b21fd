// Plays the game's part: starts the stand-in in single player (or a dedicated server) with the
// add-on loaded, then reads lines from standard input while the game loop runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.Common;

string data = "./data", world = null;
bool dedicated = false;
for (int i = 0; i < args.Length; i++)
{
    // Options taking a value consume the next argument. A missing value, or any unknown argument,
    // prints usage and exits with code 2.
    if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
    else if (args[i] == "--world" && i + 1 < args.Length) world = args[++i];
    else if (args[i] == "--server") dedicated = true;
    else { Console.Error.WriteLine("usage: example [--data DIR] [--world FILE] [--server]"); return 2; }
}
// Blank lines of the world file are dropped. Without --world the list is empty.
var worldLines = world == null ? new List<string>() : File.ReadAllLines(world).Where(l => l.Trim().Length > 0).ToList();
using var host = GameHost.Start(Path.GetFullPath(data), AppContext.BaseDirectory, dedicated, worldLines);
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Blank lines and lines starting with # are skipped without being echoed.
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    // The line splits into at most three fields, so the last one keeps the rest: "type 3 hello
    // world" gives w[2] = "hello world".
    string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    string reply;
    try
    {
        // Lines starting with "." or "/" go to the client or server as commands, whatever the
        // first word is. A verb missing its argument throws on w[1] or w[2], and the catch reports
        // that as an error.
        reply = w[0] switch
        {
            _ when line.StartsWith(".") => host.ClientCommand(line),
            _ when line.StartsWith("/") => host.ServerCommand(line),
            "wait" => Wait(double.Parse(w[1], CultureInfo.InvariantCulture)),
            "hotkey" => host.Hotkey(w[1]) ? "" : "no such hotkey: " + w[1],
            "screen" => Gui(GuiScreen.Screen),
            "click" => Gui(() => GuiScreen.Click(int.Parse(w[1]))),
            "hold" => Hold(int.Parse(w[1]), int.Parse(w[2])),
            "scroll" => Gui(() => GuiScreen.Scroll(int.Parse(w[1]), float.Parse(w[2], CultureInfo.InvariantCulture))),
            "type" => Gui(() => GuiScreen.Type(int.Parse(w[1]), w.Length > 2 ? w[2] : "")),
            "pick" => Gui(() => GuiScreen.Pick(int.Parse(w[1]), w.Length > 2 ? w[2] : "")),
            "chisel" => host.Chisel(line),
            _ => "unknown line: " + line,
        };
    }
    catch (Exception e) { reply = "error: " + e.Message; }
    // Empty replies print nothing, so a successful wait or hotkey gives no output.
    if (!string.IsNullOrEmpty(reply)) Console.WriteLine(reply);
}
return 0;

string Wait(double seconds) { host.Wait(seconds); return ""; }

// Presses element n, lets ms of frames pass while the game runs, then releases it.
string Hold(int n, int ms)
{
    string pressed = Gui(() => GuiScreen.Press(n));
    // A non-empty reply from the press is returned as is, and the wait and release are skipped.
    if (pressed != "") return pressed;
    // The milliseconds are converted to seconds: 250 becomes 0.25.
    host.Wait(ms / 1000.0);
    return Gui(() => GuiScreen.Release(n));
}

string Gui(Func<string> action)
{
    string result = null;
    // The GuiScreen call runs through host.Invoke, and the string it assigned is returned.
    host.Invoke(() => result = action());
    return result;
}
