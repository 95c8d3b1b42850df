using TorviTor.Host;
using UnityEngine;

// The start: loads the plug-in into the stand-in world with a local player and a tamed wolf in
// front of them (after the other plug-ins' stand-ins named on the command line, e.g. TamedRegen),
// then runs one second of frames after each typed line. A line is a key to press
// (a KeyCode name such as E, Mouse2 or H, with LeftAlt+I for a chord) or a console command.
var world = StandInWorld.Start(Directory.GetCurrentDirectory(), args);
// What the last frame drew (the plug-in's panel, a settings window), printed when it changes.
var drawn = new List<string>();
int drawnFrame = 0;
string[] printed = [];
GUI.Drawn += (_, text) =>
{
    if (drawnFrame != Time.frameCount) { drawnFrame = Time.frameCount; drawn.Clear(); }
    drawn.Add(text);
};
void PrintDrawn()
{
    string[] now = drawnFrame == Time.frameCount ? drawn.ToArray() : [];
    if (!now.SequenceEqual(printed)) foreach (var text in printed = now) System.Console.WriteLine("[GUI] " + text);
}
world.SpawnTamed("Wolf", new Vector3(0, 0, 2.5f));
world.Frames(50);
System.Console.WriteLine("Ready: type a key (E uses the wolf ahead, Mouse2 the escort key, LeftAlt+I the status) or a console command (torvitor_perf); an empty line quits.");
string line;
while (!string.IsNullOrEmpty(line = System.Console.ReadLine()?.Trim()))
{
    string[] keys = line.Split('+');
    if (keys.All(k => Enum.TryParse(k, true, out KeyCode _)))
    {
        var codes = keys.Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
        foreach (var code in codes) Input.SetKey(code, true);
        world.Frames(1);
        foreach (var code in codes) Input.SetKey(code, false);
    }
    else world.Command(line);
    world.Frames(50);
    PrintDrawn();
}
world.Stop();
