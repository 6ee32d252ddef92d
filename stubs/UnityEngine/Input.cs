// Stand-in for UnityEngine's input, time and screen: Input, KeyCode, Cursor,
// the Input System's Mouse, Time, Screen and the immediate-mode GUI. The host
// sets the keys and the mouse delta for each frame through EngineLoop, and
// GUI keeps what OnGUI drew in the last frame.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None,
    Space,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}

public static class Input
{
    private static HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static HashSet<KeyCode> previous = new HashSet<KeyCode>();

    internal static void NextFrame(IEnumerable<KeyCode> keys)
    {
        previous = held;
        held = new HashSet<KeyCode>(keys);
    }

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);

    public static float GetAxis(string axisName)
    {
        Vector2 delta = InputSystem.Mouse.current.delta.ReadValue();
        return axisName == "Mouse X" ? delta.x : axisName == "Mouse Y" ? delta.y : 0f;
    }
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime => 0.02f;
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class GUI
{
    private static readonly List<string> drawn = new List<string>();

    /// <summary>The stand-in's own: what OnGUI drew in the last frame.</summary>
    public static IReadOnlyList<string> Drawn => drawn;
    public static GUISkin skin { get; } = new GUISkin();
    public static Color color { get; set; } = Color.white;
    internal static void BeginFrame() => drawn.Clear();
    public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(text);
    public static void DrawTexture(Rect position, Texture image) => drawn.Add($"<{image.name} {color}>");
}

public class GUISkin
{
    public GUIStyle label { get; } = new GUIStyle();
}

public class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other) => fontSize = other.fontSize;
    public int fontSize { get; set; }
}
