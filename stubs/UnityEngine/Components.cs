// Stand-in for Unity's built-in components and assets (Unity engine): textures, sprites, materials, renderers, camera, canvas, audio, animator, colliders, CharacterController, particles, GL.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        /// <summary>
        /// SetPixel has an empty body here, so the texture keeps no pixel data, unlike Unity, which
        /// stores the color in a readable texture; Apply below likewise uploads nothing.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; this.depth = depth; }
        public int depth { get; set; }
        public static RenderTexture active { get; set; }
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing in this stub, whereas Unity clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public bool packed { get; private set; }

        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f;
                float h = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[]
                {
                    new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h),
                    new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMax / w, rect.yMin / h)
                };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pixelsPerUnit argument is ignored here, whereas Unity keeps it as the sprite's
        /// pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : string.Empty };
    }

    public class Shader : Object
    {
        public static int PropertyToID(string name) => StringComparer.Ordinal.GetHashCode(name ?? string.Empty);
    }

    public class Material : Object
    {
        public Material(Material source)
        {
            shader = source?.shader;
            name = source?.name;
            if (source != null) color = source.color;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// SetColor and SetFloat ignore their arguments here, so color never changes through them,
        /// whereas in Unity setting the material's main color property by id changes
        /// Material.color.
        /// </summary>
        public void SetColor(int nameID, Color value) { }
        public void SetFloat(int nameID, float value) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefaultEnabled("MainCamera");

        public float fieldOfView { get; set; } = 60f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // A point at or behind the camera plane gives (-1, -1, z) here, whereas Unity still
            // projects such a point and returns its screen coordinates.
            if (local.z <= 0f) return new Vector3(-1f, -1f, local.z);
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(Screen.width / 2f + local.x * f / local.z, Screen.height / 2f + local.y * f / local.z, local.z);
        }
    }

    internal static class CameraLookup
    {
        internal static Camera FirstOrDefaultEnabled(this Camera[] cameras, string tag)
        {
            foreach (Camera c in cameras)
            {
                if (c.enabled && c.CompareTag(tag)) return c;
            }
            return null;
        }
    }

    public class Light : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>The box in world space (the stand-in leaves out rotation and scale).</summary>
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class CapsuleCollider : Collider
    {
    }

    public class CharacterController : Collider
    {
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; set; } = true;
        public CollisionFlags collisionFlags { get; private set; }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            // The scene's ground is the plane y = 0 (or where the character already stands below it).
            Vector3 next = transform.position + motion;
            float floor = Mathf.Min(0f, transform.position.y);
            isGrounded = motion.y <= 0f && next.y <= floor;
            if (isGrounded) next.y = floor;
            transform.position = next;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            collisionFlags = isGrounded ? CollisionFlags.Below : CollisionFlags.None;
            return collisionFlags;
        }
    }

    public class ParticleSystem : Component
    {
        private bool emissionEnabled = true;

        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled
            {
                get => system != null && system.emissionEnabled;
                set { if (system != null) system.emissionEnabled = value; }
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Empty here, whereas Unity forces a layout and canvas rebuild.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
    }
}
