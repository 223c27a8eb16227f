/*
 * Loads a stadium from an asset bundle over several frames and keeps it as an off-screen studio
 * that renders views into textures on demand. Load starts the bundle open, and Tick, called every
 * frame, moves it on: the bundle opens, then its prefab and texture assets load, then Build runs.
 * Build instantiates the prefab far from the world, applies lightmaps, replaces pitch materials,
 * frames the model, adds a ground when needed and creates a disabled camera. Render then places
 * that camera from yaw, pitch and zoom and draws one frame with the studio's lightmaps swapped
 * into the global settings. Unload tears everything down and parks unfinished opens for later
 * release or reuse, while the sky, fade and ground textures are static and shared across loads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoNo.Stadiums;

/// <summary>
/// The loaded stadium, kept off-screen and rendered into a texture.
///
/// The stadium is instantiated far away from the rest of the world, on a layer
/// of its own, and drawn by its own camera into a <see cref="RenderTexture"/>
/// on request.
///
/// Every call must be on the Unity thread. The bundle loads in stages -
/// opening, then assets - so that no single frame waits on it.
/// </summary>
internal sealed class StadiumScene
{
    /// <summary>
    /// The layer the stadium and its camera live on; the camera sees nothing
    /// else.
    /// </summary>
    private const int Layer = 30;

    /// <summary>
    /// Vertical field of view in degrees, as Unity's Camera.fieldOfView takes it; Render halves it
    /// to work out how far away the camera must sit to fit the stadium.
    /// </summary>
    private const float FieldOfView = 32f;

    /// <summary>
    /// Failed is set only by Fail, which keeps BundlePath and Error so the cause can still be
    /// shown; Unload returns the scene to Empty.
    /// </summary>
    public enum Stage { Empty, Loading, Ready, Failed }

    /// <summary>
    /// Goes Empty to Loading in Load, Loading to Ready at the end of Build, and to Failed or Empty
    /// through Fail and Unload. Progress below maps the open to 0..0.7 and the two asset loads,
    /// averaged, to 0.7..0.98, so both at half gives 0.5 × 0.28 + 0.7 = 0.84.
    /// </summary>
    public Stage State { get; private set; } = Stage.Empty;

    /// <summary>0..1, for a progress bar.</summary>
    public float Progress => State switch
    {
        Stage.Ready => 1f,
        Stage.Loading => bundleRequest != null
            ? bundleRequest.progress * 0.7f
            : (((prefabRequest?.progress ?? 0f) + (textureRequest?.progress ?? 0f)) * 0.5f) * 0.28f + 0.7f,
        _ => 0f,
    };

    /// <summary>
    /// Set by Load and kept through Fail; both the _lightmaps.json path and the lookup of an
    /// already loaded bundle are derived from it.
    /// </summary>
    public string? BundlePath { get; private set; }

    /// <summary>
    /// Cleared only by Load; Unload leaves it alone, so a failure's reason outlives the teardown.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Where the studio sits: far away from anything else the game draws.
    /// </summary>
    private static readonly Vector3 Place = new(-30000, 0, -30000);

    /// <summary>
    /// The top of the sky gradient drawn behind the stadium.
    /// </summary>
    public static readonly Color SkyTop = new(0.29f, 0.39f, 0.51f, 1f);

    /// <summary>The bottom of it: the horizon.</summary>
    public static readonly Color Horizon = new(0.66f, 0.73f, 0.80f, 1f);

    public StadiumScene() { }

    /// <summary>
    /// Always unloads first, so a second Load while one is still opening parks the earlier open in
    /// the abandoned list, where it can be picked up again here when the path matches
    /// case-insensitively.
    /// </summary>
    public void Load(string bundlePath)
    {
        Unload();

        BundlePath = bundlePath;
        Error = null;
        State = Stage.Loading;
        // The stopwatch times the whole load for the log lines written in Tick and Build.
        clock.Restart();

        // A fast copy of the file, when one can be made; null means the
        // original is opened.
        fastCopy = FastBundles.ReadyCopy(bundlePath);

        // When the same bundle is still being opened from an earlier load,
        // that open is taken over instead of starting a second one.
        int reuse = abandoned.FindIndex(x => x.Path.Equals(bundlePath, StringComparison.OrdinalIgnoreCase));
        if (reuse >= 0)
        {
            bundleRequest = abandoned[reuse].Request;
            // The parked Copy is the original path when no fast copy was used, so equality here
            // sets fastCopy back to null, the marker for the original; the ReadyCopy result above
            // is discarded in this branch.
            fastCopy = abandoned[reuse].Copy.Equals(bundlePath, StringComparison.OrdinalIgnoreCase) ? null : abandoned[reuse].Copy;
            abandoned.RemoveAt(reuse);
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] loading '{Path.GetFileName(bundlePath)}': the open already in progress is reused");
            // State is already Loading, so the next Tick carries on with the request that was
            // taken over.
            return;
        }

        StadiumsPlugin.Logger.LogInfo($"[Stadiums] loading '{Path.GetFileName(bundlePath)}'{(fastCopy != null ? " (fast copy)" : "")}");
        // Only the first stage is started here; Tick checks it on each frame.
        bundleRequest = AssetBundle.LoadFromFileAsync(fastCopy ?? bundlePath);
    }

    /// <summary>
    /// Driven from the screen's per-frame callback.
    /// </summary>
    public void Tick()
    {
        // Runs every frame whatever the state, so parked opens are released even when nothing is
        // loading.
        ReleaseAbandoned();

        if (State != Stage.Loading) return;

        try
        {
            if (bundleRequest != null)
            {
                if (!bundleRequest.isDone) return;
                bundle = bundleRequest.assetBundle;
                // Once bundleRequest is cleared, Progress switches to the asset-loading range.
                bundleRequest = null;

                // The fast copy did not open and no other copy of the bundle
                // is loaded: the original is opened instead.
                if (bundle == null && fastCopy != null && FindLoadedBundle(BundlePath!) == null)
                {
                    StadiumsPlugin.Logger.LogWarning($"[Stadiums] fast copy of '{Path.GetFileName(BundlePath)}' did not open: original instead");
                    fastCopy = null;
                    bundleRequest = AssetBundle.LoadFromFileAsync(BundlePath!);
                    return;
                }

                // A null bundle with no retry left means the open failed, which can happen when a
                // bundle of the same name is already loaded elsewhere. That bundle is then
                // borrowed, and since weLoadedTheBundle stays false, Unload never unloads it.
                weLoadedTheBundle = bundle != null;
                bundle ??= FindLoadedBundle(BundlePath!);
                if (bundle == null) { Fail("bundle could not be opened"); return; }

                StadiumsPlugin.Logger.LogInfo($"[Stadiums] bundle open in {clock.ElapsedMilliseconds} ms ({(weLoadedTheBundle ? (fastCopy != null ? "fast copy" : "original") : "borrowed from StadiumInjection")})");

                // Both asset loads run side by side; the texture list is used only to match
                // lightmap names.
                prefabRequest = bundle.LoadAllAssetsAsync(Il2CppType.Of<GameObject>());
                textureRequest = bundle.LoadAllAssetsAsync(Il2CppType.Of<Texture2D>());
            }
            // In the tick that opened the bundle, these requests are new and normally unfinished,
            // so Build happens on a later frame.
            if (!prefabRequest.isDone || !textureRequest.isDone) return;

            Build(prefabRequest.allAssets, textureRequest.allAssets);
            prefabRequest = textureRequest = null;
        }
        catch (Exception e)
        {
            // Any exception from the stages or from Build ends the load through Fail, which tears
            // down whatever Build had made.
            Fail($"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// The instance with its textures and no realtime light, placed in the
    /// middle of nowhere, and a camera aimed at it.
    /// </summary>
    private void Build(Il2CppReferenceArray<UnityEngine.Object> prefabs, Il2CppReferenceArray<UnityEngine.Object> textures)
    {
        GameObject? prefab = null;
        // The first GameObject with no parent is taken as the prefab and child objects from the
        // bundle are skipped; if several roots exist, only the first in the returned order is
        // used.
        foreach (var o in prefabs)
        {
            var g = o?.TryCast<GameObject>();
            if (g != null && g.transform.parent == null) { prefab = g; break; }
        }
        if (prefab == null) { Fail("no prefab in the bundle"); return; }

        root = new GameObject("ActionLink.StadiumStudio");
        // DontDestroyOnLoad keeps the studio alive when the game changes scenes, so only Unload
        // destroys it.
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.transform.position = Place;

        instance = UnityEngine.Object.Instantiate(prefab)!.TryCast<GameObject>()!;
        instance.transform.SetParent(root.transform, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;

        // Realtime lights are baked into the lightmaps: a second light on the
        // same surfaces would light them twice.
        foreach (var light in instance.GetComponentsInChildren<Light>(true)) light.enabled = false;
        // Reflection probes are switched off too, so the stadium's own probes take no part in its
        // renders.
        foreach (var probe in instance.GetComponentsInChildren<ReflectionProbe>(true)) probe.enabled = false;

        // Everything in the stadium goes on the studio's layer, which only its
        // own camera sees.
        foreach (var t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;

        // Order matters here. ApplyLightmaps needs the instance in place to find renderers by
        // path, and UnlitRealtimePitch runs after it, so a pitch material given lightmap keywords
        // there is replaced by one without them.
        int withLightmap = ApplyLightmaps(textures);
        UnlitRealtimePitch();

        // FrameStadium works from world-space renderer bounds, so it must follow the move to
        // Place. AddGroundIfMissing and the camera's far plane then use the centre, radius and
        // ground level it sets.
        FrameStadium();
        AddGroundIfMissing();

        var camObj = new GameObject("camera");
        camObj.transform.SetParent(root.transform, false);
        camera = camObj.AddComponent<Camera>();
        camera.enabled = false;           // rendered by hand, once each
        camera.cullingMask = 1 << Layer;  // and sees only its own layer
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0, 0, 0, 0);    // transparent: the sky is drawn behind it
        camera.fieldOfView = FieldOfView;
        camera.nearClipPlane = 1f;
        // With radius 100 the far plane lies at 1200 m, beyond the roughly 262 m that Render uses
        // at zoom 1 for a 16:9 target.
        camera.farClipPlane = radius * 12f;

        State = Stage.Ready;
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] '{prefab.name}' ready in {clock.ElapsedMilliseconds} ms: {instance.GetComponentsInChildren<Renderer>(true).Length} renderers, {withLightmap} with lightmap, radius {radius:0} m");
    }

    /// <summary>
    /// Applies the exporter's lightmaps and UV remaps to the instance.
    /// </summary>
    /// <remarks>
    /// The lightmap textures come from the bundle, the per-renderer index and
    /// scale/offset from the <c>_lightmaps.json</c> file beside it.
    /// </remarks>
    private int ApplyLightmaps(Il2CppReferenceArray<UnityEngine.Object> textures)
    {
        // For a bundle at stadiums/foo.bundle, the file looked for is stadiums/foo_lightmaps.json.
        string json = Path.Combine(Path.GetDirectoryName(BundlePath!)!,
            Path.GetFileNameWithoutExtension(BundlePath!) + "_lightmaps.json");
        if (!File.Exists(json))
        {
            StadiumsPlugin.Logger.LogInfo("[Stadiums] no _lightmaps.json: drawn without baked light");
            return 0;
        }

        var byIndex = new Dictionary<int, Texture2D>();
        var dirByIndex = new Dictionary<int, Texture2D>();
        foreach (var o in textures)
        {
            var t = o?.TryCast<Texture2D>();
            if (t == null) continue;
            // Only textures whose name contains lightmap-N count, with N becoming the index; a
            // later texture with the same index and kind replaces an earlier one.
            var m = LightmapName.Match(t.name);
            if (!m.Success) continue;
            int i = int.Parse(m.Groups[1].Value);
            // Directionality textures carry "dir" in their name.
            if (t.name.IndexOf("dir", StringComparison.OrdinalIgnoreCase) >= 0) dirByIndex[i] = t;
            else byIndex[i] = t;
        }
        if (byIndex.Count == 0) { StadiumsPlugin.Logger.LogInfo("[Stadiums] no lightmap textures in the bundle"); return 0; }

        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        var root = doc.RootElement;
        // The count is the larger of the JSON's lightmapCount and the highest texture index plus
        // one: a JSON count of 2 with lightmap-0 to lightmap-3 gives 4 slots.
        int lightmapCount = root.TryGetProperty("lightmapCount", out var countEl) ? countEl.GetInt32() : 0;
        foreach (int i in byIndex.Keys) lightmapCount = Math.Max(lightmapCount, i + 1);

        // Slots with no texture get an empty LightmapData so that indices still line up; the array
        // is installed globally only during Render.
        ourLightmaps = new Il2CppReferenceArray<LightmapData>(lightmapCount);
        for (int i = 0; i < lightmapCount; i++)
        {
            var data = new LightmapData();
            if (byIndex.TryGetValue(i, out var c)) data.lightmapColor = c;
            if (dirByIndex.TryGetValue(i, out var d)) data.lightmapDir = d;
            ourLightmaps[i] = data;
        }
        // A single directional texture anywhere switches the whole set to CombinedDirectional.
        ourMode = dirByIndex.Count > 0 ? LightmapsMode.CombinedDirectional : LightmapsMode.NonDirectional;

        // A renderer's scaleOffset is its UV rectangle in the atlas.
        int lit = 0;
        // Keyed by native pointer so that a material shared by several renderers is switched once;
        // the keywords are set on the shared materials themselves.
        var touchedMaterials = new HashSet<IntPtr>();
        // GetProperty throws when renderers or one of the fields is missing, and the exception
        // reaches Tick, which fails the load.
        foreach (var entry in root.GetProperty("renderers").EnumerateArray())
        {
            string path = entry.GetProperty("path").GetString()!;
            // Paths are relative to the instance root; an entry whose path or renderer is absent
            // is skipped and not counted.
            var r = instance.transform.Find(path)?.GetComponent<Renderer>();
            if (r == null) continue;
            r.lightmapIndex = entry.GetProperty("lightmapIndex").GetInt32();
            r.lightmapScaleOffset = new Vector4(
                (float)entry.GetProperty("scaleOffsetX").GetDouble(),
                (float)entry.GetProperty("scaleOffsetY").GetDouble(),
                (float)entry.GetProperty("scaleOffsetZ").GetDouble(),
                (float)entry.GetProperty("scaleOffsetW").GetDouble());

            // The shaders only sample lightmaps with these keywords on; each
            // material is switched once.
            foreach (var m in r.sharedMaterials)
            {
                if (m == null || !touchedMaterials.Add(m.Pointer)) continue;
                m.EnableKeyword("LIGHTMAP_ON");
                if (ourMode == LightmapsMode.CombinedDirectional) m.EnableKeyword("DIRLIGHTMAP_COMBINED");
            }
            lit++;
        }
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] {byIndex.Count} lightmaps ({ourMode}), {lit} renderers lit");
        // Returns the number of renderers matched, which Build only logs.
        return lit;
    }

    /// <summary>
    /// Replaces every pitch-lit material with a sprite-style unlit material
    /// that keeps its texture, tiling and colour.
    /// </summary>
    /// <remarks>
    /// Drawn off-screen without the game's lights, these materials would come
    /// out unlit and dark.
    /// </remarks>
    private void UnlitRealtimePitch()
    {
        // Sprites/Default is unlit and shows its texture times the material colour; without either
        // shader, the pitch is left as it is.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null) return;

        int count = 0;
        foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null || m.shader == null) continue;
                // Only materials whose shader name contains PitchLit, in any case, are replaced.
                if (m.shader.name.IndexOf("PitchLit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Falls back to mainTexture for shaders without _BaseMap; tiling and colour are
                // copied only when the _BaseMap and _BaseColor properties exist.
                var texture = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : m.mainTexture;
                // Queue 2450 is Unity's alpha-test slot, drawn after opaque geometry and before
                // transparent geometry.
                var unlit = new Material(shader) { name = m.name + " (unlit)", renderQueue = 2450 };
                unlit.mainTexture = texture;
                if (m.HasProperty("_BaseMap"))
                {
                    unlit.mainTextureScale = m.GetTextureScale("_BaseMap");
                    unlit.mainTextureOffset = m.GetTextureOffset("_BaseMap");
                }
                if (m.HasProperty("_BaseColor")) unlit.color = m.GetColor("_BaseColor");
                // Kept in ownMaterials so that Unload destroys these materials.
                ownMaterials.Add(unlit);
                mats[i] = unlit;
                any = true;
                count++;
            }
            // sharedMaterials hands back an array, so changes reach the renderer only when the
            // array is assigned back, which happens once per renderer.
            if (any) r.sharedMaterials = mats;
        }
        if (count > 0) StadiumsPlugin.Logger.LogInfo($"[Stadiums] {count} realtime-lit pitch material(s) drawn unlit");
    }

    /// <summary>
    /// What the camera is pointed at: the top-level groups named AUDIA or
    /// PITCH, or else everything. The ground level is the bottom of the
    /// PITCH group, or else of everything.
    /// </summary>
    private void FrameStadium()
    {
        // Bounds are in world space, so the centre lands near Place.
        Bounds? audia = null, pitch = null, whole = null;
        foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
        {
            var b = r.bounds;
            whole = whole == null ? b : Grow(whole.Value, b);
            var top = TopGroup(r.transform);
            // Names are compared in upper case, and a group whose name contains PITCH counts both
            // for the focus and for the ground level.
            if (top != null && (top.Contains("AUDIA") || top.Contains("PITCH")))
                audia = audia == null ? b : Grow(audia.Value, b);
            if (top != null && top.Contains("PITCH"))
                pitch = pitch == null ? b : Grow(pitch.Value, b);
        }
        // With no renderers at all, the focus is a 200 m box at Place.
        var focus = audia ?? whole ?? new Bounds(Place, Vector3.one * 200f);
        centre = focus.center;
        // The radius is the larger horizontal half-extent plus a 15% margin, so extents of 120 by
        // 90 give 138; height is ignored.
        radius = Mathf.Max(focus.extents.x, focus.extents.z) * 1.15f;
        groundLevel = (pitch ?? whole ?? focus).min.y;
    }

    /// <summary>
    /// Adds a ground plane where the model has none around it.
    /// </summary>
    /// <remarks>
    /// Twelve points on a circle around the stadium are tested against the
    /// renderers near ground level; when fewer than half are covered, a flat
    /// ground that fades out towards its edge is drawn just below the pitch.
    /// </remarks>
    private void AddGroundIfMissing()
    {
        var under = new List<Bounds>();
        foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
        {
            var b = r.bounds;
            // A renderer counts as near the ground when its bottom lies less than 5 m above
            // groundLevel, or anywhere below it.
            if (b.min.y <= groundLevel + 5f) under.Add(b);
        }
        int covered = 0;
        const int Points = 12;
        for (int i = 0; i < Points; i++)
        {
            // Points lie at 1.3 times the radius, every 30 degrees, just outside the framed area;
            // a point is covered when it falls inside the horizontal extent of any such bounds.
            float a = i * Mathf.PI * 2 / Points;
            float px = centre.x + Mathf.Cos(a) * radius * 1.3f;
            float pz = centre.z + Mathf.Sin(a) * radius * 1.3f;
            foreach (var b in under)
            {
                if (px >= b.min.x && px <= b.max.x && pz >= b.min.z && pz <= b.max.z) { covered++; break; }
            }
        }
        // Half the points or more covered: the model has its own ground.
        if (covered >= Points / 2) return;

        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Transparent");
        if (shader == null) { StadiumsPlugin.Logger.LogWarning("[Stadiums] no transparent shader for the ground: left without it"); return; }

        // The quad reaches size on each side of its centre, so with radius 100 it spans 440 m, and
        // the texture keeps it opaque out to 110 m and fades it out by 220 m.
        float size = radius * 2.2f;
        groundMesh = new Mesh { name = "ActionLink stadium ground" };
        groundMesh.vertices = new[]
        {
            new Vector3(-size, 0, -size), new Vector3(size, 0, -size),
            new Vector3(size, 0, size), new Vector3(-size, 0, size),
        };
        groundMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        groundMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        // Both triangles wind clockwise seen from above, which is Unity's front face, so the quad
        // faces up.
        groundMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        groundMesh.RecalculateBounds();

        var go = new GameObject("ground") { layer = Layer };
        go.transform.SetParent(root.transform, false);
        // Below the stadium's own grass rather than flush with it, so that the
        // two do not flicker against each other.
        go.transform.position = new Vector3(centre.x, groundLevel - 0.15f, centre.z);
        go.AddComponent<MeshFilter>().sharedMesh = groundMesh;
        // The texture is static and shared; only the material and the mesh belong to this load,
        // and Unload destroys them.
        groundMaterial = new Material(shader) { mainTexture = GroundTexture() };
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = groundMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] no ground around the stadium ({covered}/{Points} points): ground added ({shader.name})");
    }

    /// <summary>
    /// A flat disc, opaque in the middle and gone at the edge.
    /// </summary>
    /// <remarks>
    /// Drawn once and kept (hideFlags DontUnloadUnusedAsset): the same disc
    /// serves every stadium.
    /// </remarks>
    private static Texture2D GroundTexture()
    {
        // Built on the first call and returned as is afterwards, even for later stadiums.
        if (groundTexture != null) return groundTexture;
        const int n = 256;
        groundTexture = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ActionLink stadium ground" };
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // u and v run from -1 to 1 across the texture, so the distance from its centre is
                // 1 at the middle of each edge.
                float u = (x / (float)(n - 1)) * 2 - 1, v = (y / (float)(n - 1)) * 2 - 1;
                var c = GroundColour;
                // Opaque up to half that distance and clear from 1 on, with a smooth fall between:
                // at 0.75 the alpha is 0.5, and the corners are clear.
                c.a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1.0f, Mathf.Sqrt(u * u + v * v)));
                groundTexture.SetPixel(x, y, c);
            }
        }
        groundTexture.Apply();
        groundTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return groundTexture;
    }

    private static Bounds Grow(Bounds a, Bounds b)
    {
        a.Encapsulate(b);
        return a;
    }

    /// <summary>
    /// Walks up to the ancestor directly under the instance and returns its name in upper case; for
    /// a renderer on the instance itself, the walk goes on to the root of its hierarchy.
    /// </summary>
    private string? TopGroup(Transform t)
    {
        while (t != null && t.parent != null && t.parent != instance.transform) t = t.parent;
        return t?.name?.ToUpperInvariant();
    }

    /// <summary>
    /// Draws one frame into <paramref name="target"/>, synchronously.
    /// </summary>
    /// <param name="yaw">Degrees about the pitch's centre axis.</param>
    /// <param name="pitch">Degrees above the horizontal.</param>
    /// <param name="zoom">2 is twice as close.</param>
    public bool Render(RenderTexture target, float yaw, float pitch = 28f, float zoom = 1f)
    {
        // Returns false without drawing until Build has finished, for a null target, or when the
        // texture can't be created.
        if (State != Stage.Ready || target == null) return false;
        if (!target.IsCreated() && !target.Create()) return false;

        float aspect = (float)target.width / target.height;
        // Half the vertical field in radians, 16 degrees, whose tangent is about 0.287.
        float halfFov = FieldOfView * 0.5f * Mathf.Deg2Rad;

        // The distance that fits the stadium's radius into the view: landscape
        // textures get part of their extra width, portrait ones are fitted to
        // their narrower width.
        float settled = aspect >= 1f ? Mathf.Max(1f, aspect * 0.75f) : aspect;
        // For a 16:9 target settled is 1.33, so radius 100 at zoom 1 sits 100 / 0.287 / 1.33 ≈ 262
        // m away. Zoom 2 halves that, and zoom is floored at 0.5, so the camera is never more than
        // twice the zoom-1 distance. A 1:2 portrait target uses 0.5 and sits about 697 m away.
        float d = radius / Mathf.Tan(halfFov) / settled / Mathf.Max(0.5f, zoom);

        // Pitch tilts the backward vector upwards, so a positive pitch puts the camera above the
        // centre looking down; yaw then turns it about the vertical.
        var dir = Quaternion.Euler(pitch, yaw, 0) * Vector3.back;
        camera!.transform.position = centre + dir * d;
        camera.transform.LookAt(centre);
        // The aspect is set from the target on every call, since the same camera serves textures
        // of any shape.
        camera.aspect = aspect;
        camera.targetTexture = target;
        // LightmapSettings is global to the game, so the studio's lightmaps are swapped in only
        // for this synchronous render. The game's own are restored in finally, even when Render
        // throws.
        var savedLightmaps = LightmapSettings.lightmaps;
        var savedMode = LightmapSettings.lightmapsMode;
        try
        {
            if (ourLightmaps != null) { LightmapSettings.lightmapsMode = ourMode; LightmapSettings.lightmaps = ourLightmaps; }
            // The camera is disabled, so this call is the only time it draws.
            camera.Render();
        }
        finally
        {
            if (ourLightmaps != null) { LightmapSettings.lightmaps = savedLightmaps; LightmapSettings.lightmapsMode = savedMode; }
        }
        return true;
    }

    /// <summary>
    /// The sky's gradient, from the horizon at the bottom to the top colour.
    /// </summary>
    public static Texture2D SkyTexture()
    {
        // Built once and shared: row 0 is Horizon and row 127 is SkyTop, with a smooth blend
        // between them.
        if (skyTexture != null) return skyTexture;
        const int H = 128;
        // A single column, stretched sideways by whatever shows it.
        skyTexture = new Texture2D(1, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ActionLink stadium sky" };
        for (int y = 0; y < H; y++)
            skyTexture.SetPixel(0, y, Color.Lerp(Horizon, SkyTop, Mathf.SmoothStep(0f, 1f, y / (float)(H - 1))));
        skyTexture.Apply();
        skyTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return skyTexture;
    }

    /// <summary>
    /// An overlay in the horizon colour that softens the edges of the
    /// rendered image and its top band.
    /// </summary>
    public static VisualElement NewFade()
    {
        // The texture is built once and shared, while every call returns a new full-size overlay
        // element that uses it.
        if (fadeTexture == null)
        {
            const int W = 256, H = 128;
            fadeTexture = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ActionLink stadium fade" };
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)(W - 1), v = y / (float)(H - 1);
                    float u1 = u * 2 - 1, v1 = v * 2 - 1;

                    // Outside an ellipse: fades in towards the edges.
                    float ellipse = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1.35f, Mathf.Sqrt(u1 * u1 + v1 * v1)));

                    // A band along the texture's bottom rows.
                    float roof = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.55f, -1f, v1)) * 0.6f;

                    var c = Horizon;
                    // Alpha is the stronger of the two effects, capped at 0.85 so the image never
                    // vanishes completely. The ellipse term starts at 0.85 from the centre and is
                    // full only by 1.35, reached near the corners, while the band reaches 0.6 at
                    // the bottom row.
                    c.a = Mathf.Max(ellipse, roof) * 0.85f;
                    fadeTexture.SetPixel(x, y, c);
                }
            }
            fadeTexture.Apply();
            fadeTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                left = 0, top = 0, right = 0, bottom = 0,
                backgroundImage = new StyleBackground(fadeTexture),
            },
        };
    }

    public void Unload()
    {
        // Nothing to do when nothing was loaded or started.
        if (State == Stage.Empty && root == null && bundle == null) return;

        // An open still in progress is parked: it is released once it is
        // done, or reused by the next load of the same bundle.
        if (bundleRequest != null)
            abandoned.Add((BundlePath, fastCopy ?? BundlePath, bundleRequest));

        // A throw ends the remaining destroys and is only logged; the fields below are reset
        // regardless.
        try
        {
            // Destroying root takes the instance, the camera and the ground object with it; the
            // materials and mesh made here are separate assets and need their own Destroy.
            if (root != null) UnityEngine.Object.Destroy(root);
            if (groundMaterial != null) UnityEngine.Object.Destroy(groundMaterial);
            if (groundMesh != null) UnityEngine.Object.Destroy(groundMesh);
            foreach (var m in ownMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            ownMaterials.Clear();
            // Left loaded when it was already loaded by someone else:
            // unloading under them would break whatever they still use.
            if (bundle != null && weLoadedTheBundle) bundle.Unload(true);
            if (BundlePath != null) StadiumsPlugin.Logger.LogInfo($"[Stadiums] '{Path.GetFileName(BundlePath)}' let go");
        }
        catch (Exception e) { StadiumsPlugin.Logger.LogWarning($"[Stadiums] unload: {e.Message}"); }

        root = instance = null;
        groundMaterial = null;
        groundMesh = null;
        camera = null;
        bundle = null;
        bundleRequest = null;
        prefabRequest = textureRequest = null;
        ourLightmaps = null;
        weLoadedTheBundle = false;
        fastCopy = null;
        // Error is left as it is, and Fail restores BundlePath and the Failed state after this
        // call.
        State = Stage.Empty;
        BundlePath = null;
    }

    private void Fail(string why)
    {
        Error = why;
        StadiumsPlugin.Logger.LogError($"[Stadiums] '{Path.GetFileName(BundlePath)}': {why}");
        // Unload clears BundlePath and sets Empty, so both are put back afterwards to show which
        // bundle failed.
        var keep = BundlePath;
        Unload();
        BundlePath = keep;
        State = Stage.Failed;
    }

    /// <summary>
    /// The copy of this bundle that is already loaded, matched by file name
    /// without extension.
    /// </summary>
    private static AssetBundle? FindLoadedBundle(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // Resources.FindObjectsOfTypeAll sees every loaded bundle, including ones opened by other
        // code; the first whose name without extension matches, case-insensitively, wins.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AssetBundle>()))
        {
            var b = o?.TryCast<AssetBundle>();
            if (b != null && b.name != null && Path.GetFileNameWithoutExtension(b.name).Equals(name, StringComparison.OrdinalIgnoreCase)) return b;
        }
        return null;
    }

    /// <summary>
    /// Unloads the bundles whose open finished after they were no longer
    /// wanted.
    /// </summary>
    private void ReleaseAbandoned()
    {
        // Walks backwards so that RemoveAt doesn't shift entries not yet visited; unfinished opens
        // stay parked for a later tick or for Load to reuse.
        for (int i = abandoned.Count - 1; i >= 0; i--)
        {
            if (!abandoned[i].Request.isDone) continue;
            try
            {
                // A parked open that produced no bundle is simply dropped.
                abandoned[i].Request.assetBundle?.Unload(true);
                StadiumsPlugin.Logger.LogInfo($"[Stadiums] '{Path.GetFileName(abandoned[i].Path)}' let go (opened after it was no longer wanted)");
            }
            catch (Exception e) { StadiumsPlugin.Logger.LogWarning($"[Stadiums] release: {e.Message}"); }
            // Removed even when the unload threw, so a failed release is not tried again.
            abandoned.RemoveAt(i);
        }
    }

    /// <summary>
    /// Opens still in progress when Unload ran, each holding the requested path, the file actually
    /// opened (the fast copy or the path itself) and the request.
    /// </summary>
    private readonly List<(string Path, string Copy, AssetBundleCreateRequest Request)> abandoned = new();
    private AssetBundle? bundle;
    /// <summary>
    /// True only when this scene's own request produced the bundle; it decides whether Unload may
    /// unload it.
    /// </summary>
    private bool weLoadedTheBundle;
    private AssetBundleCreateRequest? bundleRequest;
    private AssetBundleRequest? prefabRequest;
    private AssetBundleRequest? textureRequest;
    private GameObject? root, instance;
    private Camera? camera;
    /// <summary>
    /// Null when no lightmaps were applied, in which case Render leaves the global settings alone.
    /// </summary>
    private Il2CppReferenceArray<LightmapData>? ourLightmaps;
    private LightmapsMode ourMode;
    private readonly List<Material> ownMaterials = new();
    private Vector3 centre;
    /// <summary>
    /// Holds this value until FrameStadium sets it.
    /// </summary>
    private float radius = 100f;
    /// <summary>
    /// The fast copy the bundle load used, or null when it loaded the
    /// original.
    /// </summary>
    private string? fastCopy;
    /// <summary>
    /// The bottom of the pitch, which the ground added around a stadium sits
    /// just below (see FrameStadium).
    /// </summary>
    private float groundLevel;
    private Material? groundMaterial;
    private Mesh? groundMesh;
    /// <summary>
    /// Static and kept across loads; Unload never destroys it.
    /// </summary>
    private static Texture2D? groundTexture;
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Lightmap textures are named "lightmap-N", N being the lightmap index.
    /// </summary>
    private static readonly Regex LightmapName = new(@"lightmap-(\d+)", RegexOptions.IgnoreCase);

    private static readonly Color GroundColour = new(0.56f, 0.59f, 0.545f, 1f);
    private static Texture2D? skyTexture;

    private static Texture2D? fadeTexture;
}
