// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro), which can't be had here.
// Only the members the plug-in calls: objects and components, plain values, input, physics by distance,
// and a GUI that keeps what was drawn instead of rendering it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects are searched too, unlike Unity, whose GetComponentInParent skips
            // them unless told to include them.
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (var type in components)
            {
                if (type != transformType)
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Unity calls Awake as soon as a component is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            // Awake runs here even when the object is inactive, and OnEnable and Start never run,
            // unlike Unity.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        // Calls the method of that name (private ones too) on every component, as Unity calls Update, LateUpdate and OnGUI.
        public void SendMessage(string methodName)
        {
            // A name that no component declares is silently skipped, while Unity's SendMessage
            // logs an error by default.
            foreach (var component in m_components.ToArray())
            {
                Call(component, methodName);
            }
        }

        private static void Call(Component component, string methodName)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and a parent never moves its children's position, unlike
        /// Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.m_children.Remove(this);
            this.parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>
        /// Only direct children with an exact name match are found here; Unity's Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string childName)
        {
            return m_children.Find(child => child.gameObject.name == childName);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString() => $"({x}, {y}, {width}, {height})";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public enum KeyCode
    {
        B,
        V,
        Z
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// It is read live from a stopwatch, so it changes within a frame; Unity's value stays
        /// fixed for the frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values here; Unity reports the current window's size.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    // Keys that went down this frame: the host presses them, the game's ZInput.ResetButtonStatus clears them.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key)
        {
            Down.Add(key);
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider()
        {
            All.Add(this);
        }
    }

    public static class Physics
    {
        // Every collider of an active object standing within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // Only the object's position is tested, and disabled colliders count; Unity tests the
            // collider's shape against the sphere and skips disabled ones.
            return Collider.All.FindAll(collider => collider.gameObject.activeSelf && Vector3.Distance(collider.transform.position, position) <= radius).ToArray();
        }
    }

    // No renderer: what was drawn is kept, so that the host can print it and a test can read it.
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();

        public static void Box(Rect position, string text)
        {
            Drawn.Add($"Box {position} '{text}'");
        }

        public static void Label(Rect position, string text)
        {
            Drawn.Add($"Label {position} '{text}'");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            Drawn.Add($"Texture {position} {image.width}x{image.height}");
        }
    }

    public class Texture
    {
        public int width = 64;
        public int height = 64;
    }

    public class Texture2D : Texture
    {
    }

    // A blank placeholder icon.
    public class Sprite : Object
    {
        public Texture2D texture = new Texture2D();

        public Rect textureRect = new Rect(0f, 0f, 64f, 64f);
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions
    {
        Bottom
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public TMP_FontAsset font;
        public float fontSize = 18f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
    }
}
