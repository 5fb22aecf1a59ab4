// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed, destroyQueued;
        string objectName = "";
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// This stub uses the short type name, as in "Cube (GameObject)"; Unity prints the full
        /// name with its namespace.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public static void Destroy(Object obj) { if (!IsNull(obj)) UnityHost.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) UnityHost.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> live = typeof(GameObject).IsAssignableFrom(typeof(T))
                ? UnityHost.gameObjects.Where(g => !g.destroyed && g.activeInHierarchy)
                : UnityHost.components.Where(c => !c.destroyed && c.gameObject.activeInHierarchy);
            var found = live.OfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.instanceId);
            return found.ToArray();
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // An Object that is neither a GameObject nor a Component, such as a Material, throws
            // here in this stub, while Unity clones such assets too.
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null or not a GameObject.");
            var copy = Clone(source);
            copy.transform.SetParent(parent, worldPositionStays);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf(original as Component);
            return copy.components[index] as T;
        }
        static GameObject Clone(GameObject source)
        {
            var copy = new GameObject(source.name + "(Clone)") { tag = source.tag };
            copy.transform.localPosition = source.transform.localPosition; copy.transform.localRotation = source.transform.localRotation; copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1).ToList())
            {
                var added = copy.AddComponent(component.GetType());
                // This stub copies every non-readonly field as it is, serialized or not, so
                // references into the source hierarchy still point at the source; Unity copies
                // only serialized fields and redirects references inside the copied hierarchy to
                // the copies.
                for (var type = component.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly) field.SetValue(added, field.GetValue(component));
            }
            foreach (Transform child in source.transform) Clone(child.gameObject).transform.SetParent(copy.transform, false);
            copy.SetActive(source.activeSelf);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when the tag is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            UnityHost.Register(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; UnityHost.RefreshActivation(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            UnityHost.Register(component);
            return component;
        }
        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        internal IEnumerable<GameObject> Subtree() { yield return this; foreach (var child in transform.children.ToList()) foreach (var g in child.gameObject.Subtree()) yield return g; }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            var parts = name.TrimStart('/').Split('/');
            foreach (var root in UnityHost.gameObjects.Where(g => !g.destroyed && g.transform.parent == null && g.name == parts[0]).ToList())
            {
                var found = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return UnityHost.gameObjects.FirstOrDefault(g => parts.Length == 1 && !g.destroyed && g.activeInHierarchy && g.name == name);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        internal override string GetName() => owner.name;
        internal override void SetName(string value) => owner.name = value;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            owner.Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool liveState, started, fromScene;
        public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; UnityHost.RefreshBehaviour(this); } }
        internal bool ActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
        internal virtual void EngineUpdate() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal UnityHost.Messages messages;
        public Coroutine StartCoroutine(IEnumerator routine) => UnityHost.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        Vector3 localPos; Quaternion localRot = Quaternion.identity; Vector3 localScl = Vector3.one;
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        internal Transform root => parentTransform == null ? this : parentTransform.root;
        internal Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 localToWorldMatrix => parentTransform == null ? LocalMatrix : parentTransform.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Inverse(localToWorldMatrix);
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : Quaternion.Mul(parentTransform.rotation, localRot);
            set => localRot = parentTransform == null ? value : Quaternion.Mul(Quaternion.Inverse(parentTransform.rotation), value);
        }
        internal Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward { get => Quaternion.Rotate(rotation, Vector3.forward); set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => Quaternion.Rotate(rotation, Vector3.right); set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void LookAt(Vector3 worldPosition) { var direction = worldPosition - position; if (direction.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(direction); }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.World) rotation = Quaternion.Mul(turn, rotation); else localRot = Quaternion.Mul(localRot, turn);
        }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 worldPos = position, scale = lossyScale; Quaternion worldRot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos; rotation = worldRot;
                var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            UnityHost.RefreshActivation(gameObject);
        }
        static float Divide(float a, float b) => MathF.Abs(b) < 1e-8f ? a : a / b;
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }
        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => !c.destroyed && c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public IEnumerator GetEnumerator() => children.Where(c => !c.destroyed).ToList().GetEnumerator();
    }
}
