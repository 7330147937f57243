// Stand-in for the game's engine (UnityEngine and its SceneManagement, UI and InputSystem parts):
// objects and components, copying, scene loads and the maths the plugin calls. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();

        public string name;

        public Object()
        {
            Live.Add(this);
        }

        internal static IEnumerable<T> All<T>() => Live.OfType<T>();

        /// <summary>Copies a GameObject, or the GameObject of a component, with copies of its components.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            copy.components.Clear();
            foreach (Component component in source.components)
            {
                // Fields are copied shallowly, so lists and arrays stay shared with the original,
                // unlike Unity, which copies serialized fields into the clone.
                var clone = (Component)component.MemberwiseClone();
                Live.Add(clone);
                clone.gameObject = copy;
                copy.components.Add(clone);
            }

            copy.transform = copy.GetComponent<Transform>();
            // With no parent given, the copy takes the source's parent, unlike Unity, which puts
            // it at the scene root; child objects are not copied either.
            copy.transform.SetParent(parent ?? source.transform.parent);
            // Awake runs on each copied component even when the copy is inactive, unlike Unity,
            // which waits until the object is activated.
            copy.components.ForEach(GameObject.Awake);
            return original is GameObject ? copy as T : copy.components[source.components.IndexOf(original as Component)] as T;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public bool enabled = true;
    }

    public class Transform : Component
    {
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public void SetParent(Transform parent) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get; internal set; }

        public bool activeSelf { get; internal set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake, as the engine does. A Transform replaces the old one.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is Transform added)
            {
                components.Remove(transform);
                transform = added;
            }

            components.Add(component);
            Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal static void Awake(Component component)
        {
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }

    public class Material : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Material material;
    }

    public static class Resources
    {
        /// <summary>
        /// Every object built since start is returned, because none is ever removed from the list,
        /// unlike Unity, which returns only objects still loaded.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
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

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public override string ToString() => "(" + x + ", " + y + ")";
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

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float delta = max - Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f) H = 0f;
            else if (max == rgbColor.r) H = ((rgbColor.g - rgbColor.b) / delta + 6f) % 6f / 6f;
            else if (max == rgbColor.g) H = ((rgbColor.b - rgbColor.r) / delta + 2f) / 6f;
            else H = ((rgbColor.r - rgbColor.g) / delta + 4f) / 6f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float sector = H * 6f % 6f;
            float c = V * S;
            float x = c * (1f - Math.Abs(sector % 2f - 1f));
            float m = V - c;
            (float r, float g, float b) = (int)sector switch
            {
                0 => (c, x, 0f),
                1 => (x, c, 0f),
                2 => (0f, c, x),
                3 => (0f, x, c),
                4 => (x, 0f, c),
                _ => (c, 0f, x),
            };
            return new Color(r + m, g + m, b + m);
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(max, Math.Max(min, value));

        public static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public struct Scene
    {
        public string name;
        public int buildIndex;
    }

    /// <summary>Has no scenes to load: LoadScene raises sceneLoaded.</summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// sceneLoaded is raised at once, before LoadScene returns, unlike Unity, which completes
        /// the load on a later frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => sceneLoaded?.Invoke(new Scene { name = sceneName, buildIndex = -1 }, mode);

        public static void LoadScene(int sceneBuildIndex) => sceneLoaded?.Invoke(new Scene { buildIndex = sceneBuildIndex }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
    }

    public class PlayerInput : MonoBehaviour
    {
        public bool neverAutoSwitchControlSchemes;

        public void ActivateInput() => enabled = true;
    }
}
