// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public static class SplashScreen { public static bool isFinished => true; }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>(StringComparer.Ordinal);
        internal Shader() { }
        public static Shader Find(string name)
        {
            name ??= "";
            lock (known) { if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name }; return s; }
        }
    }

    public class Material : Object
    {
        static Material fallback;
        internal Shader Shader;
        internal readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>(StringComparer.Ordinal);

        public Material(Shader shader) { Shader = shader; Colors["_Color"] = Color.white; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name; Shader = source.Shader; mainTexture = source.mainTexture;
            Keywords.UnionWith(source.Keywords);
            foreach (var kv in source.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in source.Floats) Floats[kv.Key] = kv.Value;
        }

        internal static Material Default => fallback ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Color color { get => Colors.TryGetValue("_Color", out var c) ? c : Color.white; set => Colors["_Color"] = value; }
        public Texture mainTexture { get; set; }
        public void EnableKeyword(string keyword) { if (keyword != null) Keywords.Add(keyword); }
        public void SetColor(string name, Color value) { if (name != null) Colors[name] = value; }
        public void SetFloat(string name, float value) { if (name != null) Floats[name] = value; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal int[] Triangles = Array.Empty<int>();
        internal Vector2[] Uv = Array.Empty<Vector2>();

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])Vertices.Clone(); set => Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); }
        public int[] triangles { get => (int[])Triangles.Clone(); set => Triangles = value != null ? (int[])value.Clone() : Array.Empty<int>(); }
        public Vector2[] uv { get => (Vector2[])Uv.Clone(); set => Uv = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>(); }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public void SetVertices(List<Vector3> inVertices) => Vertices = inVertices != null ? inVertices.ToArray() : Array.Empty<Vector3>();
        public void SetTriangles(List<int> triangles, int submesh) => Triangles = triangles != null ? triangles.ToArray() : Array.Empty<int>();
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }

        public void CombineMeshes(CombineInstance[] combine)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var uvs = new List<Vector2>(); bool anyUv = false;
            if (combine != null)
                foreach (var ci in combine)
                {
                    Mesh m = ci.mesh; if (m == null) continue;
                    int offset = v.Count; Matrix4x4 mx = ci.transform;
                    foreach (var p in m.Vertices) v.Add(mx.MultiplyPoint(p));
                    foreach (int i in m.Triangles) t.Add(i + offset);
                    bool hasUv = m.Uv.Length == m.Vertices.Length && m.Uv.Length > 0; anyUv |= hasUv;
                    for (int i = 0; i < m.Vertices.Length; i++) uvs.Add(hasUv ? m.Uv[i] : new Vector2(0f, 0f));
                }
            Vertices = v.ToArray(); Triangles = t.ToArray(); Uv = anyUv ? uvs.ToArray() : Array.Empty<Vector2>();
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            lock (primitives)
            {
                if (primitives.TryGetValue(type, out var mesh)) return mesh;
                mesh = type switch
                {
                    PrimitiveType.Cube => Cube(), PrimitiveType.Sphere => Sphere(), PrimitiveType.Cylinder => Cylinder(),
                    PrimitiveType.Capsule => Capsule(), PrimitiveType.Quad => Quad(), _ => Plane()
                };
                mesh.name = type.ToString();
                primitives[type] = mesh;
                return mesh;
            }
        }

        // Front faces wind so that Cross(b - a, c - a) points outward.
        static Mesh Cube()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Face(Vector3 n, Vector3 u, Vector3 w)
            {
                int s = v.Count; Vector3 c = n * 0.5f, hu = u * 0.5f, hw = w * 0.5f;
                v.Add(c - hu - hw); v.Add(c + hu - hw); v.Add(c + hu + hw); v.Add(c - hu + hw);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            Vector3 x = Vector3.right, y = Vector3.up, z = Vector3.forward;
            Face(x, y, z); Face(Vector3.Negate(x), z, y); Face(y, z, x); Face(Vector3.Negate(y), x, z); Face(z, x, y); Face(Vector3.Negate(z), y, x);
            return new Mesh { Vertices = v.ToArray(), Uv = uv.ToArray(), Triangles = t.ToArray() };
        }

        static Mesh Quad() => new Mesh
        {
            Vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) },
            Uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) },
            Triangles = new[] { 0, 1, 2, 0, 2, 3 }
        };

        // 10 x 10 units in XZ facing +Y, 10 cells a side.
        static Mesh Plane()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i <= 10; i++) for (int j = 0; j <= 10; j++) { v.Add(new Vector3(i - 5f, 0f, j - 5f)); uv.Add(new Vector2(i / 10f, j / 10f)); }
            for (int i = 0; i < 10; i++) for (int j = 0; j < 10; j++) { int a = i * 11 + j, b = a + 1, c = a + 12, d = a + 11; t.AddRange(new[] { a, b, c, a, c, d }); }
            return new Mesh { Vertices = v.ToArray(), Uv = uv.ToArray(), Triangles = t.ToArray() };
        }

        const int Segments = 12;

        // Surface of revolution around Y: rows from top to bottom, each (polar angle, y offset), radius 0.5.
        static Mesh Lathe(List<(float theta, float yOff)> rows, List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            int start = v.Count, n = Segments + 1;
            for (int i = 0; i < rows.Count; i++)
                for (int j = 0; j <= Segments; j++)
                {
                    float th = rows[i].theta, ph = 2f * MathF.PI * j / Segments, s = MathF.Sin(th);
                    v.Add(new Vector3(0.5f * s * MathF.Cos(ph), 0.5f * MathF.Cos(th) + rows[i].yOff, 0.5f * s * MathF.Sin(ph)));
                    uv.Add(new Vector2((float)j / Segments, 1f - (float)i / (rows.Count - 1)));
                }
            for (int i = 0; i + 1 < rows.Count; i++)
            {
                bool topPole = MathF.Abs(MathF.Sin(rows[i].theta)) < 1e-4f, bottomPole = MathF.Abs(MathF.Sin(rows[i + 1].theta)) < 1e-4f;
                for (int j = 0; j < Segments; j++)
                {
                    int a = start + i * n + j, b = a + 1, c = a + n + 1, d = a + n;
                    if (!topPole) t.AddRange(new[] { a, b, c });
                    if (!bottomPole) t.AddRange(new[] { a, c, d });
                }
            }
            return new Mesh { Vertices = v.ToArray(), Uv = uv.ToArray(), Triangles = t.ToArray() };
        }

        static Mesh Sphere()
        {
            var rows = new List<(float, float)>();
            for (int i = 0; i <= 6; i++) rows.Add((MathF.PI * i / 6, 0f));
            return Lathe(rows, new List<Vector3>(), new List<Vector2>(), new List<int>());
        }

        static Mesh Capsule()
        {
            var rows = new List<(float, float)>();
            for (int i = 0; i <= 3; i++) rows.Add((MathF.PI * 0.5f * i / 3, 0.5f));
            for (int i = 0; i <= 3; i++) rows.Add((MathF.PI * 0.5f + MathF.PI * 0.5f * i / 3, -0.5f));
            return Lathe(rows, new List<Vector3>(), new List<Vector2>(), new List<int>());
        }

        static Mesh Cylinder()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            int n = Segments + 1;
            for (int r = 0; r < 2; r++)
                for (int j = 0; j <= Segments; j++)
                {
                    float ph = 2f * MathF.PI * j / Segments;
                    v.Add(new Vector3(0.5f * MathF.Cos(ph), r == 0 ? 1f : -1f, 0.5f * MathF.Sin(ph)));
                    uv.Add(new Vector2((float)j / Segments, r == 0 ? 1f : 0f));
                }
            for (int j = 0; j < Segments; j++) { int a = j, b = j + 1, c = n + j + 1, d = n + j; t.AddRange(new[] { a, b, c, a, c, d }); }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? 1f : -1f; int centre = v.Count;
                v.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int j = 0; j < Segments; j++)
                {
                    float ph = 2f * MathF.PI * j / Segments;
                    v.Add(new Vector3(0.5f * MathF.Cos(ph), y, 0.5f * MathF.Sin(ph)));
                    uv.Add(new Vector2(0.5f + 0.5f * MathF.Cos(ph), 0.5f + 0.5f * MathF.Sin(ph)));
                }
                for (int j = 0; j < Segments; j++)
                {
                    int p = centre + 1 + j, q = centre + 1 + (j + 1) % Segments;
                    if (cap == 0) t.AddRange(new[] { centre, q, p }); else t.AddRange(new[] { centre, p, q });
                }
            }
            return new Mesh { Vertices = v.ToArray(), Uv = uv.ToArray(), Triangles = t.ToArray() };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        internal Vector3[] Positions = Array.Empty<Vector3>();
        int count;
        public bool loop { get; set; }
        public int positionCount
        {
            get => count;
            set { count = Math.Max(0, value); if (Positions.Length < count) Array.Resize(ref Positions, count); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            if (index >= Positions.Length) Array.Resize(ref Positions, index + 1);
            Positions[index] = position;
        }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightType type { get; set; } = LightType.Point;
    }

    public class AudioListener : Behaviour { }

    public class Camera : Behaviour
    {
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            backgroundColor = other.backgroundColor; farClipPlane = other.farClipPlane; nearClipPlane = other.nearClipPlane;
            fieldOfView = other.fieldOfView; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        public void Render() { }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = targetTexture != null ? targetTexture.Width : Screen.width, h = targetTexture != null ? targetTexture.Height : Screen.height;
            if (w <= 0f || h <= 0f) { w = 1f; h = 1f; }
            float tanHalf = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            var local = new Vector3((pos.x / w * 2f - 1f) * tanHalf * (w / h), (pos.y / h * 2f - 1f) * tanHalf, 1f);
            Quaternion q = transform.rotation;
            Vector3 dir = Quaternion.Rotate(q, local);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }

    public enum FogMode { Linear, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
    }

    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
    }
}
