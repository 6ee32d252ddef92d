// Stand-in for the Input System's Mouse: the host sets the delta each frame.
namespace UnityEngine.InputSystem;

public class Mouse
{
    public static Mouse current { get; } = new Mouse();
    public Vector2Control delta { get; } = new Vector2Control();
}

public class Vector2Control
{
    internal Vector2 value;
    public Vector2 ReadValue() => value;
}
