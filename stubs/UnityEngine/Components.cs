// Stand-in for UnityEngine's rendering, animation and navigation components,
// and the attributes the mod reads. Nothing is drawn or animated: each
// component keeps the state it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
}

public class Camera : Behaviour
{
    /// <summary>
    /// This takes the first enabled camera on an active object and checks no tag, unlike Unity,
    /// which takes only cameras tagged MainCamera.
    /// </summary>
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
}

public enum LightType
{
    Spot,
    Directional,
    Point
}

public enum LightShadows
{
    None,
    Hard,
    Soft
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float intensity { get; set; } = 1f;
    public LightShadows shadows { get; set; }
    public Color color { get; set; } = Color.white;
}

public enum AnimatorCullingMode
{
    AlwaysAnimate,
    CullUpdateTransforms,
    CullCompletely
}

/// <summary>Keeps its parameters; a trigger stays set, as no state machine
/// consumes it.</summary>
public class Animator : Behaviour
{
    private readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
    public bool applyRootMotion { get; set; } = true;
    public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
    public void SetBool(string name, bool value) => parameters[name] = value;
    public bool GetBool(string name) => parameters.TryGetValue(name, out bool value) && value;
    public void SetTrigger(string name) => parameters[name] = true;
}

public class Texture : Object
{
    public int width { get; set; }
    public int height { get; set; }
}

public class Texture2D : Texture
{
    public static Texture2D whiteTexture { get; } = new Texture2D { name = "whiteTexture", width = 4, height = 4 };
}

public enum FilterMode
{
    Point,
    Bilinear,
    Trilinear
}

public class RenderTexture : Texture
{
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    /// <summary>
    /// Each call makes a fresh texture, where Unity may hand back one released earlier.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height) =>
        new RenderTexture { name = "TempBuffer", width = width, height = height };

    public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
}

/// <summary>There is no renderer: a blit draws nothing.</summary>
public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public Type m_Type1;
    public Type m_Type2;

    public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null)
    {
        m_Type0 = requiredComponent;
        m_Type1 = requiredComponent2;
        m_Type2 = requiredComponent3;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) => this.order = order;
    public int order { get; }
}
