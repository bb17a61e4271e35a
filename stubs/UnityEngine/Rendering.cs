// Stand-in for UnityEngine's rendering types: Camera, Light, renderers, Material, Shader, textures,
// Sprite, Font and Gizmos. Nothing is drawn: each keeps what it is given so tests can read it back.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView = 60f;
        public float farClipPlane = 1000f;
        public float depth;

        // The first active, enabled camera tagged "MainCamera", or null.
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera") return camera;
                }
                return null;
            }
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        // Colours of the last property block set (not copied by Instantiate, as in Unity).
        readonly Dictionary<int, Color> blockColors = new Dictionary<int, Color>();

        // A box at the transform's world position, sized by its world scale.
        public Bounds bounds
        {
            get
            {
                // Here the mesh counts as a unit cube, and the transform's rotation is left out.
                // Unity builds the box from the renderer's own geometry, so it also encloses a
                // rotated mesh.
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            blockColors.Clear();
            foreach (var pair in properties.colors) blockColors[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            foreach (var pair in blockColors) properties.colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value)
        {
            colors[nameID] = value;
        }

        // Clear when the colour was never set.
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : Color.clear;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Every name is found: one Shader per name.
        public static Shader Find(string name)
        {
            // An unknown name creates a new Shader here, unlike Unity, which returns null when no
            // shader has that name.
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var shader))
                {
                    shaders[name] = shader = new Shader { name = name };
                }
                return shader;
            }
        }

        // Stable id per property name.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    ids[name] = id = ids.Count + 1;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Coordinates out of range are always clamped here, whatever wrapMode is set. In Unity,
        /// GetPixel clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[System.Math.Clamp(y, 0, height - 1) * width + System.Math.Clamp(x, 0, width - 1)];

        /// <summary>
        /// This is empty because SetPixel already writes to the array that GetPixel reads. In
        /// Unity, changes become visible to rendering only after Apply uploads them.
        /// </summary>
        public void Apply()
        {
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped here, and the longer overload also drops pixelsPerUnit, extrude,
        /// meshType and border. Unity keeps these on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot);
    }

    public class Font : Object
    {
    }

    // Editor-only drawing: does nothing.
    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
