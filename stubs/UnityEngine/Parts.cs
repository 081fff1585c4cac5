// Stand-in: a plain stand-in of the Unity engine API (renderers, text mesh, particles, fonts, input, prefs, 2D physics queries); rendering and input are inert.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Material : Object { }
    public class Font : Object
    {
        public Material material { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { __name = fontname, material = new Material { __name = "Font Material" } };
    }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        /// <summary>
        /// This stub always returns one layer, Default with id 0, whatever sorting layers the
        /// project defines; Unity returns every layer set up in the project.
        /// </summary>
        public static SortingLayer[] layers => new[] { new SortingLayer { id = 0, name = "Default" } };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// The base stub gives a zero-size box at the transform's position; Unity's Renderer.bounds
        /// encloses the rendered mesh in world space.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        /// <summary>The sprite's bounds, scaled and moved by the transform.</summary>
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var s = transform.lossyScale; var b = sprite.bounds;
                // Rotation is ignored here, so a 2 by 1 sprite turned 90 degrees still gives a box
                // 2 wide; Unity's bounds enclose the rotated sprite.
                return new Bounds(transform.position + Vector3.Scale(b.center, s), new Vector3(Mathf.Abs(b.size.x * s.x), Mathf.Abs(b.size.y * s.y), 0f));
            }
        }
    }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public class ParticleSystem : Component
    {
        internal float __startSizeMultiplier = 1f;
        internal ParticleSystemScalingMode __scalingMode = ParticleSystemScalingMode.Local;
        public MainModule main => new MainModule(this);
        /// <summary>Writes through to its system, as the engine's module does.</summary>
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float startSizeMultiplier { get => ps.__startSizeMultiplier; set => ps.__startSizeMultiplier = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.__scalingMode; set => ps.__scalingMode = value; }
        }
    }

    /// <summary>Kept in memory for the process.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => ints[key] = value;
        public static bool HasKey(string key) => ints.ContainsKey(key);
        public static void DeleteKey(string key) => ints.Remove(key);
        /// <summary>
        /// Save does nothing and only int keys exist in this stub; Unity writes the prefs to disk
        /// and also stores floats and strings.
        /// </summary>
        public static void Save() { }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, LeftBracket = 91, RightBracket = 93,
        A = 97, D = 100, E = 101, F = 102, Q = 113, R = 114, S = 115, W = 119,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        Mouse0 = 323, Mouse1 = 324
    }
    /// <summary>Inert: no key or button is ever down.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static Vector3 mousePosition => Vector3.zero;
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        public void SetLayerMask(LayerMask layerMask) { this.layerMask = layerMask; useLayerMask = true; }
    }

    /// <summary>2D queries answer from the active, enabled Collider2D components that exist, by position and size.</summary>
    public static class Physics2D
    {
        public const int AllLayers = -1, DefaultRaycastLayers = -5;
        static IEnumerable<Collider2D> Circle(Vector2 point, float radius, int layerMask, bool triggers) => Engine.objects.OfType<Collider2D>().Where(c =>
            !c.__destroyed && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
            && (triggers || !c.isTrigger) && c.__DistanceTo(point) <= radius).ToArray();

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Circle(point, radius, layerMask, true).FirstOrDefault();
        /// <summary>Fills results with the colliders the circle touches (on the filter's layers; triggers only if useTriggers) and returns their count.</summary>
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            int n = 0;
            foreach (var c in Circle(point, radius, contactFilter.useLayerMask ? contactFilter.layerMask.value : AllLayers, contactFilter.useTriggers)) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Circle(point, radius, layerMask, true).ToArray();
    }
}
