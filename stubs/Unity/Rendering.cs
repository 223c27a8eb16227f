/*
 * Stand-in for the engine's drawing (UnityEngine, UnityEngine.Rendering): textures, materials,
 * shaders, meshes, renderers with world bounds, cameras, lights and lightmaps. Nothing is drawn:
 * a camera's Render counts one drawn frame on its target texture, which a host can read.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum LightmapsMode { NonDirectional = 0, CombinedDirectional = 1 }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Apply does nothing here. In Unity it uploads the pixels set so far to the GPU, and until
        /// then SetPixel changes nothing that is drawn.
        /// </summary>
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created, destroyed;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        /// <summary>How many frames cameras have drawn into this texture.</summary>
        public int DrawnFrames { get; internal set; }

        public bool Create() => created = !destroyed;

        public bool IsCreated() => created && !destroyed;

        internal override void Discard()
        {
            destroyed = true;
            base.Discard();
        }
    }

    public sealed class Sprite : Object { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Find always gives a new shader with the asked name, so it never fails and two calls give
        /// two distinct objects. Unity returns null when no shader by that name exists.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture? mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// Only names set through SetTexture or SetColor count here. In Unity the answer comes from
        /// the material's shader, whatever has been set on the material.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);

        public void SetTexture(string name, Texture texture) => properties[name] = texture;
        public void SetColor(string name, Color value) => properties[name] = value;

        public Texture? GetTexture(string name) => properties.GetValueOrDefault(name) as Texture;
        public Color GetColor(string name) => properties.GetValueOrDefault(name) is Color c ? c : Color.clear;
        /// <summary>
        /// Both give fixed values whatever the name, and setting mainTextureScale or
        /// mainTextureOffset does not reach them. In Unity they return the scale and offset set for
        /// that texture property.
        /// </summary>
        public Vector2 GetTextureScale(string name) => Vector2.one;
        public Vector2 GetTextureOffset(string name) => Vector2.zero;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = System.Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = System.Array.Empty<Vector2>();
        public Color[] colors { get; set; } = System.Array.Empty<Color>();
        public int[] triangles { get; set; } = System.Array.Empty<int>();
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = System.Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new(1, 1, 0, 0);
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        /// <summary>The mesh's bounds where the object stands; rotation and scale play no part here.</summary>
        public Bounds bounds
        {
            get
            {
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                return new Bounds(local.center + transform.position, local.size);
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value.ToArray();
        }

        public Material? sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = value == null ? System.Array.Empty<Material>() : new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour { }

    public sealed class ReflectionProbe : Behaviour { }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9;
        public RenderTexture? targetTexture { get; set; }

        public void Render()
        {
            if (targetTexture?.IsCreated() == true) targetTexture.DrawnFrames++;
        }
    }

    public sealed class LightmapData : Il2CppSystem.Object
    {
        public Texture2D? lightmapColor { get; set; }
        public Texture2D? lightmapDir { get; set; }
    }

    public static class LightmapSettings
    {
        public static Il2CppReferenceArray<LightmapData> lightmaps { get; set; } = new(0);
        public static LightmapsMode lightmapsMode { get; set; }
    }
}
