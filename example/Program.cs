// The start: a short host program standing in for the game. It loads the
// plugin as BepInEx would, loads a level, then runs one frame for each line
// of standard input. A line lists the keys held in that frame ("F", "W A",
// "Space", "E"; empty for an idle frame) and may add a mouse move such as
// "Mouse:20,0". After each frame it prints the time, the camera's position,
// yaw and FOV, and the text OnGUI drew. --alive loads a living player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DeadPossession;
using UnityEngine;

const float FrameSeconds = 0.05f;

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
GameScene.Load(dead: !args.Contains("--alive"));

string line;
while ((line = Console.ReadLine()) != null)
{
    var keys = new List<KeyCode>();
    Vector2 mouse = default;
    foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        if (token.StartsWith("Mouse:", StringComparison.OrdinalIgnoreCase))
        {
            float[] xy = token.Substring(6).Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            mouse = new Vector2(xy[0], xy[1]);
        }
        else keys.Add(Enum.Parse<KeyCode>(token, true));
    }
    EngineLoop.Frame(FrameSeconds, mouse, keys.ToArray());
    Camera cam = Camera.main;
    Console.WriteLine(FormattableString.Invariant(
        $"t={Time.time:F2} camera {cam.transform.position} yaw {cam.transform.eulerAngles.y:F0} fov {cam.fieldOfView:F0} | {string.Join(" | ", GUI.Drawn)}"));
}
