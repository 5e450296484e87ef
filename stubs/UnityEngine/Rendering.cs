// Stand-in for the game engine (UnityEngine): renderers, materials, textures, meshes, lights,
// cameras, physics rays and asset bundles. Nothing is drawn; the objects keep what they are given.
namespace UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

public static class SystemInfo {
    /// <summary>Set by the host before the plug-in loads; Null stands for a dedicated server.</summary>
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
}

public sealed class Shader : Object {
    /// <summary>
    /// Any non-empty name gives a new shader here, whereas Unity returns null for a shader it
    /// cannot find.
    /// </summary>
    public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
}

public sealed class Material : Object {
    readonly Dictionary<string, float> values = new Dictionary<string, float>();
    readonly HashSet<string> keywords = new HashSet<string>();
    public Shader shader { get; }
    public Texture mainTexture;
    public int renderQueue;
    public Material(Shader shader) { this.shader = shader; name = shader.name; }
    public Material(Material source) {
        shader = source.shader; name = source.name; mainTexture = source.mainTexture; renderQueue = source.renderQueue;
        values = new Dictionary<string, float>(source.values); keywords = new HashSet<string>(source.keywords);
    }
    public void SetFloat(string property, float value) => values[property] = value;
    public void SetInt(string property, int value) => values[property] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }

public class Texture : Object {
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode;
    public FilterMode filterMode = FilterMode.Bilinear;
}

public sealed class Texture2D : Texture {
    Color[] pixels;
    public bool isReadable { get; private set; } = true;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void SetPixel(int x, int y, Color c) {
        // Unity throws a UnityException here rather than an InvalidOperationException.
        if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        pixels[y * width + x] = c;
    }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    /// <summary>Takes a PNG's size from its header; anything that is not a PNG is refused.</summary>
    public bool LoadImage(byte[] data, bool markNonReadable = false) {
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        // Unity also decodes JPG data and fills in the pixels, while this reads only a PNG's width
        // and height and leaves every pixel blank.
        if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
        int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        width = Big(16); height = Big(20);
        pixels = new Color[width * height];
        isReadable = !markNonReadable;
        return true;
    }
}

public enum SpriteMeshType { FullRect, Tight }

public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
        new Sprite { texture = texture, rect = rect };
}

public sealed class Mesh : Object {
    public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
    public Vector2[] uv = new Vector2[0];
    public int[] triangles = new int[0];
    public Color[] colors = new Color[0];
    public Vector3 boundsMin, boundsMax;
    public void RecalculateNormals() {
        normals = new Vector3[vertices.Length];
        for (int i = 0; i + 2 < triangles.Length; i += 3) {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            Vector3 n = Vector3.Cross(b - a, c - a);
            normals[triangles[i]] += n; normals[triangles[i + 1]] += n; normals[triangles[i + 2]] += n;
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
    }
    public void RecalculateBounds() {
        boundsMin = boundsMax = vertices.Length > 0 ? vertices[0] : Vector3.zero;
        foreach (var v in vertices) {
            boundsMin = new Vector3(Math.Min(boundsMin.x, v.x), Math.Min(boundsMin.y, v.y), Math.Min(boundsMin.z, v.z));
            boundsMax = new Vector3(Math.Max(boundsMax.x, v.x), Math.Max(boundsMax.y, v.y), Math.Max(boundsMax.z, v.z));
        }
    }
}

public sealed class MeshFilter : Component { public Mesh sharedMesh; }
public class Renderer : Behaviour { public bool forceRenderingOff; public Material sharedMaterial; }
public sealed class MeshRenderer : Renderer { }
public sealed class LODGroup : Behaviour { }

public sealed class LineRenderer : Renderer {
    Vector3[] points = new Vector3[0];
    public bool useWorldSpace;
    public float startWidth, endWidth;
    public Color startColor, endColor;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
}

public sealed class Light : Behaviour {
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
}

public sealed class Camera : Behaviour {
    public float fieldOfView = 60f, aspect = 16f / 9f;
    /// <summary>The first enabled camera in the scene; null until the host makes one.</summary>
    public static Camera main => Engine.Live<Camera>().FirstOrDefault();
    /// <summary>A ray from the camera through a viewport point, (0,0) bottom left to (1,1) top right.</summary>
    public Ray ViewportPointToRay(Vector3 p) {
        float tan = MathF.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        var local = new Vector3((p.x * 2f - 1f) * tan * aspect, (p.y * 2f - 1f) * tan, 1f);
        // The ray starts at the camera's position, whereas Unity starts it on the camera's near
        // clip plane. The z of the point is ignored.
        return new Ray(transform.position, transform.TransformDirection(local));
    }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit {
    public float distance;
    public Vector3 point;
    public Collider collider;
}

public abstract class Collider : Behaviour {
    internal abstract bool Raycast(Ray ray, float maxDistance, out RaycastHit hit);
}

public sealed class SphereCollider : Collider {
    public Vector3 center;
    public float radius = .5f;
    internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) {
        hit = default;
        Vector3 offset = ray.origin - transform.TransformPoint(center);
        float b = Vector3.Dot(offset, ray.direction), c = offset.sqrMagnitude - radius * radius, d = b * b - c;
        if (d < 0) return false;
        float distance = -b - MathF.Sqrt(d);
        // When the origin is inside the sphere, this falls back to the exit point and reports a
        // hit, whereas Unity's raycasts do not detect colliders the ray starts inside. The radius
        // is also not scaled by the transform, as Unity scales it by the largest axis of the
        // transform's scale.
        if (distance < 0) distance = -b + MathF.Sqrt(d);
        if (distance < 0 || distance > maxDistance) return false;
        hit = new RaycastHit { distance = distance, point = ray.GetPoint(distance), collider = this };
        return true;
    }
}

public static class LayerMask {
    static readonly List<string> names = new List<string> { "Default" };
    /// <summary>Layers are numbered in the order their names are first used, Default being 0.</summary>
    public static int NameToLayer(string name) {
        // An unknown name becomes a new layer here while fewer than 32 exist, whereas Unity
        // returns -1 for any name not defined in its project settings. Here -1 comes back only
        // once all 32 are taken.
        if (!names.Contains(name) && names.Count < 32) names.Add(name);
        return names.IndexOf(name);
    }
    public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
}

public static class Physics {
    /// <summary>Tests the ray against every enabled collider on the layers in the mask, unsorted.</summary>
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) {
        int count = 0;
        foreach (var collider in Engine.Live<Collider>().ToArray()) {
            if (count == results.Length) break;
            // The query argument is ignored because these colliders have no trigger flag, whereas
            // Unity skips trigger colliders when asked to ignore them.
            if ((layerMask & 1 << collider.gameObject.layer) == 0 || !collider.Raycast(ray, maxDistance, out var hit)) continue;
            results[count++] = hit;
        }
        return count;
    }
}

/// <summary>
/// The stand-in's bundle is a text file naming one model per line ('#' starts a comment); each
/// named model loads as a blank mesh with a renderer.
/// </summary>
public sealed class AssetBundle : Object {
    string[] models;
    public static AssetBundle LoadFromFile(string path) {
        if (!File.Exists(path)) return null;
        return new AssetBundle { name = Path.GetFileName(path), models = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")).ToArray() };
    }
    public T LoadAsset<T>(string name) where T : Object {
        if (typeof(T) != typeof(GameObject) || !models.Contains(name)) return null;
        var model = new GameObject(name);
        model.transform.SetParent(Engine.Assets, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return model as T;
    }
}
