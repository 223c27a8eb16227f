/*
 * Stand-in for the engine's asset bundles (UnityEngine): a bundle opens over a few frames when its
 * file begins with "UnityFS" and no bundle of that name is loaded yet, and holds a plain stadium:
 * a root named after the bundle with a pitch group (a PitchLit material) and wider stands, and two
 * lightmap textures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AsyncOperation : Il2CppSystem.Object
    {
        private const int Frames = 3;
        private readonly int start = Time.frameCount;

        /// <summary>
        /// Done after a fixed three frames in this stub, whatever is loaded; the engine reports
        /// done when the load actually completes.
        /// </summary>
        public bool isDone => Time.frameCount - start >= Frames;

        public float progress => Mathf.Clamp01((Time.frameCount - start) / (float)Frames);
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly AssetBundle? bundle;

        internal AssetBundleCreateRequest(AssetBundle? bundle) => this.bundle = bundle;

        /// <summary>
        /// Null until done in this stub, whereas the engine stalls to finish the load when this is
        /// read early.
        /// </summary>
        public AssetBundle? assetBundle => isDone ? bundle : null;
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        private readonly Object[] assets;

        internal AssetBundleRequest(Object[] assets) => this.assets = assets;

        /// <summary>
        /// Empty until done in this stub, whereas the engine stalls to finish the load when this is
        /// read early.
        /// </summary>
        public Il2CppReferenceArray<Object> allAssets => isDone ? assets : new Object[0];
    }

    public sealed class AssetBundle : Object
    {
        private Object[]? assets;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var name = Path.GetFileName(path);
            // The engine refuses a second bundle of the same name.
            bool loaded = Live<AssetBundle>(typeof(AssetBundle)).Any(b => b.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return new(!loaded && IsBundle(path) ? new AssetBundle { name = name } : null);
        }

        private static bool IsBundle(string path)
        {
            try
            {
                using var file = File.OpenRead(path);
                var head = new byte[7];
                return file.Read(head, 0, 7) == 7 && Encoding.ASCII.GetString(head) == "UnityFS";
            }
            catch (IOException)
            {
                return false;
            }
        }

        public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type type) =>
            new((assets ??= Stadium()).Where(type.Managed.IsInstanceOfType).ToArray());

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in assets ?? Array.Empty<Object>()) Destroy(asset);
            Destroy(this);
        }

        private Object[] Stadium()
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(name));
            var pitch = new Material(Shader.Find("Stadium/PitchLit")) { name = "grass" };
            pitch.SetTexture("_BaseMap", new Texture2D(4, 4) { name = "grass" });
            Group(root, "PITCH", new Vector3(105, 0.2f, 68), pitch);
            Group(root, "STANDS", new Vector3(150, 30, 100), new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "stands" });
            return new Object[]
            {
                root,
                new Texture2D(4, 4) { name = "Lightmap-0_comp_light" },
                new Texture2D(4, 4) { name = "Lightmap-0_comp_dir" },
            };
        }

        private static void Group(GameObject root, string name, Vector3 size, Material material)
        {
            var group = new GameObject(name);
            group.transform.SetParent(root.transform, false);
            var part = new GameObject(name.ToLowerInvariant());
            part.transform.SetParent(group.transform, false);
            var mesh = new Mesh { vertices = new[] { size * -0.5f, size * 0.5f } };
            mesh.RecalculateBounds();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
