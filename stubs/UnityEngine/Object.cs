// Stand-in for UnityEngine's object model: Object, GameObject, Component,
// Behaviour, MonoBehaviour and Transform. There is no engine behind it: the
// scene is a plain list of GameObjects, and EngineLoop sends the messages.
// Destroy acts at once, not at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    private string objectName;

    public virtual string name { get => objectName; set => objectName = value; }

    /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed;
        bool bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    public static void Destroy(Object obj) => DestroyImmediate(obj);

    /// <summary>
    /// No OnDisable or OnDestroy message is sent, unlike Unity, which sends OnDestroy to each
    /// destroyed MonoBehaviour whose object had been active.
    /// </summary>
    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        if (obj is GameObject go) go.DestroyTree();
        else if (obj is Component c) c.gameObject.components.Remove(c);
        obj.destroyed = true;
    }

    /// <summary>Active objects only, as in Unity.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? ((Component)target).gameObject;
        go.transform.root.gameObject.persistent = true;
    }

    /// <summary>Copies the hierarchy; references inside it point at the
    /// copies, lists are copied, and Awake runs on each copied component.</summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<Object, Object>();
        GameObject copy = CloneTree(original, null, map);
        copy.name = original.name + "(Clone)";
        copy.transform.SetPositionAndRotation(position, rotation);
        List<Component> copies = map.Values.OfType<Component>().Where(c => c is not Transform).ToList();
        foreach (Component c in copies) Remap(c, map);
        // Awake is sent even to copies under inactive objects, unlike Unity, which waits until
        // such an object first becomes active.
        foreach (Component c in copies) EngineLoop.Send(c, "Awake");
        return copy;
    }

    private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name);
        go.SetActive(source.activeSelf);
        map[source] = go;
        map[source.transform] = go.transform;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = source.transform.localPosition;
        go.transform.localRotation = source.transform.localRotation;
        go.transform.localScale = source.transform.localScale;
        foreach (Component c in source.components.Where(c => c is not Transform))
        {
            // The clone keeps every field, private and non-serialized ones too, unlike Unity,
            // where only serialized fields are copied and the rest start from their defaults.
            var copy = (Component)c.MemberwiseClone();
            go.Attach(copy);
            map[c] = copy;
        }
        foreach (Transform child in source.transform.children.ToList())
            CloneTree(child.gameObject, go.transform, map);
        return go;
    }

    private static void Remap(Component c, Dictionary<Object, Object> map)
    {
        for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = f.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                else if (value is IList list)
                {
                    IList copy = value is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(value.GetType(), value);
                    for (int i = 0; i < copy.Count; i++)
                        if (copy[i] is Object item && map.TryGetValue(item, out Object m)) copy[i] = m;
                    f.SetValue(c, copy);
                }
            }
        }
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool persistent;
    private bool active = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        all.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes and no OnEnable or OnDisable goes out, unlike Unity.
    /// </summary>
    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), true);
        Attach(c);
        // Awake runs here even when the object is inactive, unlike Unity, which delays it until
        // the object is first active.
        EngineLoop.Send(c, "Awake");
        return c;
    }

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    /// <summary>Passes over inactive objects unless asked to include them.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(components.OfType<T>());
        foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
    }

    internal void DestroyTree()
    {
        foreach (Transform child in transform.children.ToList()) DestroyImmediate(child.gameObject);
        foreach (Component c in components) c.destroyed = true;
        transform.parent?.children.Remove(transform);
        all.Remove(this);
    }

    /// <summary>A scene load: every object not kept by DontDestroyOnLoad goes.</summary>
    internal static void UnloadScene()
    {
        foreach (GameObject go in all.Where(g => g.transform.parent == null && !g.persistent).ToList())
            DestroyImmediate(go);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    /// <summary>
    /// Switching this sends no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    private Transform parentTransform;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent => parentTransform;
    public Transform root => parentTransform == null ? this : parentTransform.root;
    public Vector3 forward => rotation * Vector3.forward;

    private Vector3 LossyScale => parentTransform == null ? localScale : Mul(parentTransform.LossyScale, localScale);

    public Vector3 position
    {
        get => parentTransform == null ? localPosition
            : parentTransform.position + parentTransform.rotation * Mul(parentTransform.LossyScale, localPosition);
        set
        {
            if (parentTransform == null) { localPosition = value; return; }
            Vector3 local = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
            Vector3 s = parentTransform.LossyScale;
            localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 pos = position;
        Quaternion rot = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
    }

    public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
    {
        position = pos;
        rotation = rot;
    }

    public Transform Find(string path)
    {
        Transform node = this;
        foreach (string part in path.Split('/'))
        {
            node = node.children.FirstOrDefault(c => c.name == part);
            if (node == null) return null;
        }
        return node;
    }

    public bool IsChildOf(Transform ancestor)
    {
        for (Transform t = this; t != null; t = t.parentTransform)
            if (t == ancestor) return true;
        return false;
    }

    private static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
}
