// Stand-in for the Unity engine: objects, components, maths and the immediate-mode GUI, as far as the plug-in and its host use them.
namespace UnityEngine;

public class Object
{
    static int lastId;
    readonly int id = ++lastId;
    internal bool destroyed;

    public int GetInstanceID() => id;

    // A destroyed object tests false.
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    // Takes effect at the end of the frame.
    public static void Destroy(Object obj) => EngineLoop.doomed.Add(obj);

    // There are no scene loads here for an object to survive.
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// Returns every live component of type T, inactive ones included and never a GameObject,
    /// unlike Unity, whose default overload leaves out objects on inactive GameObjects.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        EngineLoop.live.OfType<T>().ToArray();

    internal virtual void End() => destroyed = true;
}

public enum FindObjectsSortMode { None }

public enum HideFlags { HideAndDontSave = 61 }

public sealed class GameObject : Object
{
    readonly List<Component> components = new();
    public int layer;
    public HideFlags hideFlags;
    public bool activeSelf { get; private set; } = true;
    public Transform transform { get; }
    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name, params Type[] components)
    {
        transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (var type in components.Where(type => type != typeof(RectTransform)))
            AddComponent(type);
    }

    /// <summary>
    /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(component => component);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Awake runs at once.
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        EngineLoop.live.Add(component);
        EngineLoop.Send(component, "Awake");
        return component;
    }

    internal override void End()
    {
        base.End();
        foreach (var component in components.Where(component => component)) component.End();
        foreach (var child in transform.children.Where(child => child.gameObject)) child.gameObject.End();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
        !includeInactive && !gameObject.activeInHierarchy ? null
        : GetComponent<T>() ?? transform.children.Select(child => child.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(found => found);

    internal override void End()
    {
        base.End();
        EngineLoop.live.Remove(this);
        EngineLoop.Send(this, "OnDestroy");
    }
}

public class Behaviour : Component
{
    internal bool started;
    /// <summary>
    /// There is no enabled flag here, so only the hierarchy counts; in Unity a disabled behaviour
    /// also reports false.
    /// </summary>
    public bool isActiveAndEnabled => gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    internal Transform parent;
    public Matrix4x4 localToWorldMatrix = Matrix4x4.identity;

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
}

public sealed class Camera : Behaviour
{
    public bool stereoEnabled;
    public Matrix4x4 projectionMatrix = Matrix4x4.identity, worldToCameraMatrix = Matrix4x4.identity;
}

public sealed class Material : Object { }

public record struct Vector2(float x, float y);

public record struct Vector3(float x, float y, float z);

public record struct Vector4(float x, float y, float z, float w);

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
}

public record struct Rect(float x, float y, float width, float height);

// Held transposed in System.Numerics, whose vectors are rows where Unity's are columns.
public readonly record struct Matrix4x4(System.Numerics.Matrix4x4 transposed)
{
    public static Matrix4x4 identity => new(System.Numerics.Matrix4x4.Identity);
    public Matrix4x4 inverse => new(System.Numerics.Matrix4x4.Invert(transposed, out var result) ? result : default);

    public static Matrix4x4 Scale(Vector3 vector) => new(System.Numerics.Matrix4x4.CreateScale(vector.x, vector.y, vector.z));

    public static Matrix4x4 operator *(Matrix4x4 left, Matrix4x4 right) => new(right.transposed * left.transposed);

    public static Vector4 operator *(Matrix4x4 matrix, Vector4 vector)
    {
        var result = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(vector.x, vector.y, vector.z, vector.w), matrix.transposed);
        return new(result.X, result.Y, result.Z, result.W);
    }
}

public static class Mathf
{
    public static float Abs(float value) => Math.Abs(value);

    public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
}

public static class Time
{
    public static float timeScale = 1f, unscaledTime;
}

public static class Screen
{
    public static int height = 1080;
}

public static class GUI
{
    public static Color color = Color.white;

    public static void Label(Rect position, string text) => EngineLoop.drawn.Add((text, color));

    // True in the frame in which the host clicks this label.
    public static bool Button(Rect position, string text)
    {
        Label(position, text);
        return text == EngineLoop.click;
    }
}

public static class Application
{
    // Kept for the host to read; nothing is opened.
    public static string openedUrl;

    public static void OpenURL(string url) => openedUrl = url;
}
