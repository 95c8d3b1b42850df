using System.Diagnostics;
using System.Globalization;
using TorviTor.Host;
using UnityEngine;

// The start: loads the plug-in into the stand-in world with a local player and a tamed wolf in
// front of them (after the other plug-ins' stand-ins named on the command line, e.g. TamedRegen),
// then runs one second of frames after each typed line. A line is a key to press (a KeyCode name
// such as E, Mouse2 or 1 for the hotbar's first slot, with LeftAlt+I for a chord; several keys
// apart, as "Mouse2 Mouse2", are pressed in quick succession), "turn <right> [up]" in degrees,
// "wait <seconds>" (frames at the wall clock's pace), "drag <item> [amount]" (from the inventory into
// the open container), or a console command.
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
System.Console.WriteLine("Ready: type a key (E uses the wolf ahead, Mouse2 the escort key, LeftAlt+I the status), turn 90, wait 10 or a console command (torvitor_perf); an empty line quits.");
string line;
while (!string.IsNullOrEmpty(line = System.Console.ReadLine()?.Trim()))
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var chords = words.Select(word => word.Split('+').Select(Key).ToArray()).ToArray();
    if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
    {
        // The frames keep pace with the wall clock, which the plug-in's measurements read.
        var clock = Stopwatch.StartNew();
        for (int frame = 1; frame <= Mathf.RoundToInt(seconds * 50); frame++)
        {
            world.Frames(1);
            Thread.Sleep((int)Math.Max(0, frame * 20 - clock.ElapsedMilliseconds));
        }
        continue;
    }
    if (words[0] == "turn" && words.Length is 2 or 3 && words.Skip(1).All(word => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
        world.Player.SetMouseLook(new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 0f));
    else if (words[0] == "drag" && words.Length is 2 or 3)
        System.Console.WriteLine(world.Drag(words[1], words.Length > 2 && int.TryParse(words[2], out int amount) ? amount : 0)
            ? "[Drag] " + words[1] + " into the open container" : "[Drag] nothing dragged");
    else if (chords.All(chord => chord.All(code => code != KeyCode.None)))
        foreach (var codes in chords)
        {
            foreach (var code in codes) Input.SetKey(code, true);
            world.Frames(1);
            foreach (var code in codes) Input.SetKey(code, false);
            world.Frames(4);
        }
    else world.Command(line);
    world.Frames(50);
    PrintDrawn();
}
world.Stop();

// A key's KeyCode name; a digit is that number key.
static KeyCode Key(string name) =>
    name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0')
    : !name.All(char.IsDigit) && Enum.TryParse(name, true, out KeyCode code) ? code : KeyCode.None;
