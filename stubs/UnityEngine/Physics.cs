// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
// Plain box physics: every collider is seen as axis-aligned boxes in world space (a mesh collider as one box per triangle).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public struct RaycastHit { internal Vector3 point; internal float distance; internal Collider collider; }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set { on = value; Physics.Invalidate(); } }
        internal virtual void AddBoxes(List<Physics.Box> boxes) { }
        internal void AddLocalBox(List<Physics.Box> boxes, Vector3 center, Vector3 half)
        {
            var m = transform.localToWorldMatrix;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = m.MultiplyPoint(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
                min = Physics.Min(min, corner); max = Physics.Max(max, corner);
            }
            boxes.Add(new Physics.Box(min, max, this));
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            var own = new List<Physics.Box>();
            if (enabled && gameObject.activeInHierarchy) AddBoxes(own);
            return Physics.Cast(own, ray, maxDistance, out hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 boxCenter, boxSize = Vector3.one;
        public Vector3 size { get => boxSize; set { boxSize = value; Physics.Invalidate(); } }
        internal void FitToMesh()
        {
            var vertices = GetComponent<MeshFilter>()?.sharedMesh?.vertices;
            if (vertices == null || vertices.Length == 0) return;
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = Physics.Min(min, v); max = Physics.Max(max, v); }
            boxCenter = (min + max) * .5f; boxSize = max - min;
        }
        internal override void AddBoxes(List<Physics.Box> boxes) => AddLocalBox(boxes, boxCenter, boxSize * .5f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        internal override void AddBoxes(List<Physics.Box> boxes) => AddLocalBox(boxes, center, new Vector3(radius, Math.Max(height * .5f, radius), radius));
    }

    internal sealed class SphereCollider : Collider
    {
        internal override void AddBoxes(List<Physics.Box> boxes) => AddLocalBox(boxes, Vector3.zero, new Vector3(.5f, .5f, .5f));
    }

    public class MeshCollider : Collider
    {
        Mesh mesh; Matrix4x4 cachedMatrix; List<Physics.Box> cached;
        public Mesh sharedMesh { get => mesh; set { mesh = value; cached = null; Physics.Invalidate(); } }
        internal override void AddBoxes(List<Physics.Box> boxes)
        {
            if (mesh == null || mesh.vertices == null || mesh.triangles == null) return;
            var m = transform.localToWorldMatrix;
            if (cached == null || !Physics.Same(m, cachedMatrix))
            {
                cached = new List<Physics.Box>(); cachedMatrix = m;
                var v = mesh.vertices; var t = mesh.triangles;
                var world = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) world[i] = m.MultiplyPoint(v[i]);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = world[t[i]], b = world[t[i + 1]], c = world[t[i + 2]];
                    cached.Add(new Physics.Box(Physics.Min(Physics.Min(a, b), c), Physics.Max(Physics.Max(a, b), c), this));
                }
            }
            boxes.AddRange(cached);
        }
    }

    public class CharacterController : Collider
    {
        const float StepOffset = .3f;
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = .5f;
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var boxes = Physics.Boxes();
            var flags = CollisionFlags.None;
            var position = transform.position;
            foreach (var step in new[] { new Vector3(motion.x, 0, 0), new Vector3(0, 0, motion.z) })
            {
                if (step.x == 0 && step.z == 0) continue;
                var next = position + step;
                if (Blocked(boxes, position, next)) flags |= CollisionFlags.Sides; else position = next;
            }
            float feet = position.y + center.y - height * .5f, target = feet + motion.y, ground = float.NegativeInfinity;
            foreach (var box in boxes)
                if (box.Min.x < position.x + radius && box.Max.x > position.x - radius && box.Min.z < position.z + radius && box.Max.z > position.z - radius
                    && box.Max.y <= feet + StepOffset + 1e-4f && box.Max.y > ground) ground = box.Max.y;
            if (target < ground) { target = ground; flags |= CollisionFlags.Below; }
            position.y += target - feet;
            transform.position = position;
            return flags;
        }
        bool Blocked(List<Physics.Box> boxes, Vector3 from, Vector3 to)
        {
            foreach (var box in boxes)
                if (Overlaps(box, to) && !Overlaps(box, from)) return true;
            return false;
        }
        bool Overlaps(Physics.Box box, Vector3 at)
        {
            float feet = at.y + center.y - height * .5f;
            return box.Min.x < at.x + radius && box.Max.x > at.x - radius && box.Min.z < at.z + radius && box.Max.z > at.z - radius
                && box.Min.y < feet + height && box.Max.y > feet + StepOffset;
        }
    }

    public static class Physics
    {
        internal readonly struct Box
        {
            internal readonly Vector3 Min, Max; internal readonly Collider Owner;
            internal Box(Vector3 min, Vector3 max, Collider owner) { Min = min; Max = max; Owner = owner; }
        }
        static List<Box> boxes;
        internal static void Invalidate() => boxes = null;
        public static void SyncTransforms() => Invalidate();
        internal static List<Box> Boxes()
        {
            if (boxes != null) return boxes;
            boxes = new List<Box>();
            foreach (var component in UnityHost.components)
                if (component is Collider c && !(c is CharacterController) && !c.destroyed && c.enabled && c.gameObject.activeInHierarchy) c.AddBoxes(boxes);
            return boxes;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Cast(Boxes(), new Ray(origin, direction), maxDistance, out _);
        internal static bool Cast(List<Box> candidates, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default; float best = float.PositiveInfinity;
            foreach (var box in candidates)
                if (Enter(box, ray, out float distance) && distance <= maxDistance && distance < best)
                { best = distance; hit = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = box.Owner }; }
            return best < float.PositiveInfinity;
        }
        static bool Enter(Box box, Ray ray, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 o = ray.origin, d = ray.direction;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? box.Min.x : axis == 1 ? box.Min.y : box.Min.z, hi = axis == 0 ? box.Max.x : axis == 1 ? box.Max.y : box.Max.z;
                if (Math.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) { distance = 0; return false; } continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0;
        }
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static bool Same(Matrix4x4 a, Matrix4x4 b) =>
            a.m00 == b.m00 && a.m01 == b.m01 && a.m02 == b.m02 && a.m03 == b.m03 && a.m10 == b.m10 && a.m11 == b.m11 && a.m12 == b.m12 && a.m13 == b.m13
            && a.m20 == b.m20 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23;
    }
}
