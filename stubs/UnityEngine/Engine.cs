/*
 * Stand-in for the Unity engine: only the members that src/ and the host call, each doing its plain
 * work. Objects live in a hierarchy of GameObjects and Transforms; components get Awake when added,
 * and SendMessage calls a component's own message method, as the engine does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object {
    public string name { get; set; }
    /// <summary>
    /// Only a null check in this stub; Unity's conversion also gives false for an object that has
    /// been destroyed.
    /// </summary>
    public static implicit operator bool(Object o) => o is not null;
}

public sealed class GameObject : Object {
    readonly List<Component> components = new();
    bool active = true;
    public Transform transform { get; }
    /// <summary>The first Transform type given becomes the object's transform.</summary>
    public GameObject(string name, params Type[] types) {
        this.name = name;
        transform = (Transform)AddComponent(types.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
        foreach (var t in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
    }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag in this stub; Unity also runs OnEnable or OnDisable on the object's
    /// components.
    /// </summary>
    public void SetActive(bool value) => active = value;
    public Component AddComponent(Type type) {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        c.SendMessage("Awake");
        return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    /// <summary>
    /// Calls the method only on this one component and does nothing when it is missing; Unity's
    /// SendMessage calls it on every MonoBehaviour of the GameObject and by default logs an error
    /// when none has it.
    /// </summary>
    public void SendMessage(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class MonoBehaviour : Component { }

public class Transform : Component {
    readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public void SetParent(Transform p, bool worldPositionStays) {
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
    }
    public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
    public void SetAsLastSibling() {
        parent.children.Remove(this);
        parent.children.Add(this);
    }
}

public sealed class RectTransform : Transform {
    public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
}

public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color clear => new(0, 0, 0, 0);
    public static Color white => new(1, 1, 1, 1);
}

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }

public sealed class Texture2D : Object {
    readonly Color[] pixels;
    public readonly int width, height;
    public FilterMode filterMode { get; set; }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
        this.width = width; this.height = height;
        pixels = new Color[width * height];
    }
    public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
    /// <summary>
    /// Empty in this stub; Unity's Apply uploads the set pixels to the GPU.
    /// </summary>
    public void Apply() { }
}

public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}

public static class Debug {
    public static void LogError(object message) => Console.WriteLine("[Error  : Unity] " + message);
}

public enum KeyCode { None, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

public static class Input {
    /// <summary>The keys that went down this frame; the host fills it and clears it after the frame.</summary>
    public static readonly HashSet<KeyCode> Down = new();
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}
