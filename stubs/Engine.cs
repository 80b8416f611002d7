// Stand-in for the Unity engine's core (UnityEngine): objects with the engine's null rule,
// GameObjects and components, transforms with UI rect geometry (translation and scale only), the
// MonoBehaviour lifecycle with Invoke, the clock, input, screen and the math types. No renderer,
// physics, audio or animation. The frame itself is run by the host loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        private string _name = "";
        internal bool Destroyed;
        public HideFlags hideFlags;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other) || (other == null && Destroyed);
        public override int GetHashCode() => base.GetHashCode();

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static void DontDestroyOnLoad(Object target)
        {
            // A component passed here is ignored and only a GameObject is marked; Unity keeps the
            // component's GameObject across scene loads in that case.
            if (target is GameObject go) go.Persistent = true;
        }

        /// <summary>
        /// Destroys at once: a GameObject leaves its parent and takes its children and components
        /// with it; OnDestroy runs on each MonoBehaviour.
        /// </summary>
        public static void Destroy(Object? target)
        {
            if (target == null) return;
            // Unity delays the actual destruction until after the current frame's Update loop;
            // here the object equals null and OnDestroy has run as soon as this returns.
            switch (target)
            {
                case GameObject go:
                    go.transform.SetParent(null, false);
                    DestroyTree(go);
                    break;
                case Component component:
                    component.gameObject.Components.Remove(component);
                    DestroyComponent(component);
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.Children.ToList()) DestroyTree(child.gameObject);
            foreach (Component component in go.Components.ToList()) DestroyComponent(component);
            go.Destroyed = true;
            GameObject.All.Remove(go);
        }

        private static void DestroyComponent(Component component)
        {
            if (component.Destroyed) return;
            // OnDestroy runs on every MonoBehaviour here, even one that never woke; Unity calls it
            // only on objects that were active at some point.
            if (component is MonoBehaviour behaviour) PlayerLoop.Call(behaviour, "OnDestroy");
            component.Destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, (position, rotation));

        /// <summary>
        /// Deep copy of a GameObject tree and its components. References between objects of the
        /// tree point into the copy. Given a component, returns the copy's matching one.
        /// </summary>
        public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, null);

        private static T Clone<T>(T original, Transform? parent, (Vector3 Position, Quaternion Rotation)? place) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            Dictionary<Object, Object> map = new();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object cloned in map.Values.ToList())
            {
                if (cloned is not Component component) continue;
                for (Type? type = component.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                               BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object? mapped))
                            field.SetValue(component, mapped);
            }
            // Always attaches without keeping world position, so Instantiate's worldPositionStays
            // argument has no effect here; Unity keeps the world position when it is true.
            if (parent != null) copy.transform.SetParent(parent, false);
            if (place != null) copy.transform.SetPositionAndRotation(place.Value.Position, place.Value.Rotation);
            foreach (Object cloned in map.Values.ToList())
                if (cloned is MonoBehaviour behaviour) PlayerLoop.Register(behaviour);
            return original is GameObject ? (T)(object)copy : (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new(source.name, (Transform)source.transform.ShallowCopy(), source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.Components)
            {
                if (component is Transform) continue;
                // MemberwiseClone shares every field that is not an engine object, such as a list
                // or array, between copy and original; Unity gives the copy its own serialized
                // values.
                Component cloned = (Component)component.ShallowCopy();
                cloned.gameObject = copy;
                if (cloned is MonoBehaviour behaviour) behaviour.Started = behaviour.Awoken = false;
                copy.Components.Add(cloned);
                map[component] = cloned;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        /// <summary>
        /// Objects made while this is set are prefabs: their behaviours never wake or update, but
        /// their copies do.
        /// </summary>
        public static bool AssetMode;
        internal readonly bool Asset = AssetMode;
        internal bool Persistent;
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            All.Add(this);
            foreach (Type type in components.Where(type => type != typeof(RectTransform) && type != typeof(Transform)))
                AddComponent(type);
        }

        internal GameObject(string name, Transform transform, bool active)
        {
            Asset = false;
            this.name = name;
            _activeSelf = active;
            transform.Children = new();
            transform.Parent = null;
            transform.gameObject = this;
            this.transform = transform;
            Components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Behaviours that become active wake then, as in the engine.
        /// </summary>
        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is ever called, here or when enabled changes; Unity calls
            // them whenever a behaviour becomes active or inactive.
            _activeSelf = value;
            if (value && activeInHierarchy)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>()) PlayerLoop.Wake(behaviour);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Register(behaviour);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;

        public T GetComponentInParent<T>()
        {
            for (Transform? current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default!;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform? Parent;
        internal List<Transform> Children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform? parent => Parent;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Parent?.Children.Remove(this);
            Parent = newParent;
            newParent?.Children.Add(this);
            // Only the position is kept, and never for a RectTransform; Unity with
            // worldPositionStays keeps world rotation and scale as well, for RectTransforms too.
            if (worldPositionStays && this is not RectTransform) position = world;
        }

        public int GetSiblingIndex() => Parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Insert(Mathf.Clamp(index, 0, Parent.Children.Count), this);
        }

        /// <summary>
        /// Finds a descendant by a path of child names such as "root/Player/Bkg".
        /// </summary>
        public Transform Find(string path)
        {
            Transform? current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(child => child.name == part);
                if (current == null) return null!;
            }
            return current;
        }

        protected virtual Vector3 LocalPoint => localPosition;

        public virtual Vector3 position
        {
            get => Parent == null ? LocalPoint : Parent.TransformPoint(LocalPoint);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        public virtual Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            Vector3 local = point - position;
            return new Vector3(local.x / scale.x, local.y / scale.y, scale.z == 0f ? 0f : local.z / scale.z);
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    /// <summary>
    /// The rect is laid out in its parent's rect from anchors, pivot, size and position. A root
    /// canvas covers the screen divided by its scale factor.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>
        /// The canvas on this object when no object above it has one.
        /// </summary>
        internal Canvas? RootCanvas
        {
            get
            {
                Canvas? canvas = gameObject.GetComponent<Canvas>();
                if (canvas == null) return null;
                for (Transform? up = parent; up != null; up = up.parent)
                    if (up.gameObject.GetComponent<Canvas>() != null) return null;
                return canvas;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                Canvas? canvas = RootCanvas;
                if (canvas != null) size = new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
                else if (parent is RectTransform container)
                    size = Vector2.Scale(container.rect.size, anchorMax - anchorMin) + sizeDelta;
                else size = sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        protected override Vector3 LocalPoint
        {
            get
            {
                if (parent is not RectTransform container) return anchoredPosition;
                Rect area = container.rect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return area.min + Vector2.Scale(area.size, anchor) + anchoredPosition;
            }
        }

        public override Vector3 position
        {
            get
            {
                Canvas? canvas = RootCanvas;
                return canvas != null ? new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0f) : base.position;
            }
        }

        public override Vector3 lossyScale
        {
            get
            {
                Canvas? canvas = RootCanvas;
                return canvas != null ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, 1f) : base.lossyScale;
            }
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right, in world (screen) space.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0f));
        }

        /// <summary>
        /// The rect on screen, whatever the signs of its scale.
        /// </summary>
        public Rect ScreenRect()
        {
            Vector3[] corners = new Vector3[4];
            GetWorldCorners(corners);
            float xMin = Mathf.Min(corners[0].x, corners[2].x);
            float yMin = Mathf.Min(corners[0].y, corners[2].y);
            return new Rect(xMin, yMin, Mathf.Abs(corners[2].x - corners[0].x), Mathf.Abs(corners[2].y - corners[0].y));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored; Unity projects the point through it when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? camera) =>
            rect.ScreenRect().Contains(screenPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? camera,
            out Vector2 localPoint)
        {
            // Always true and the camera is ignored; Unity returns false when the screen point
            // does not hit the rect's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal bool Awoken;

        /// <summary>
        /// Calls the named method, public or not, after the delay.
        /// </summary>
        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time);
    }

    /// <summary>
    /// The engine's frame: every live MonoBehaviour gets Awake when added, Start before its first
    /// Update, then Update each frame; due Invokes run first.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<(MonoBehaviour Target, string Method, float Due)> Invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new();

        /// <summary>
        /// Awake runs now on an active object, else when it first becomes active.
        /// </summary>
        internal static void Register(MonoBehaviour behaviour)
        {
            if (behaviour.gameObject.Asset) return;
            Behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Wake(behaviour);
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.Awoken || behaviour.gameObject.Asset) return;
            behaviour.Awoken = true;
            Call(behaviour, "Awake");
        }

        /// <summary>
        /// Due times use realtimeSinceStartup; Unity's Invoke runs on scaled game time, Time.time.
        /// </summary>
        internal static void AddInvoke(MonoBehaviour target, string method, float delay) =>
            Invokes.Add((target, method, Time.realtimeSinceStartup + delay));

        /// <summary>
        /// A name with no parameterless method is skipped silently, which for Invoke differs from
        /// Unity, which logs that the method couldn't be called.
        /// </summary>
        public static void Call(MonoBehaviour target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo? info))
            {
                for (Type? current = type; current != null && info == null; current = current.BaseType)
                    info = current.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            // An exception rethrown here leaves RunFrame, so the remaining behaviours miss this
            // frame; Unity logs an exception from an event function and goes on with the others.
            try { info?.Invoke(target, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>
        /// No FixedUpdate, LateUpdate or coroutines run here, unlike Unity's frame.
        /// </summary>
        public static void RunFrame()
        {
            foreach ((MonoBehaviour Target, string Method, float Due) due in Invokes
                         .Where(invoke => invoke.Due <= Time.realtimeSinceStartup).ToList())
            {
                Invokes.Remove(due);
                if (due.Target != null) Call(due.Target, due.Method);
            }
            Behaviours.RemoveAll(behaviour => behaviour.Destroyed);
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
            {
                if (behaviour.Destroyed || !behaviour.isActiveAndEnabled) continue;
                Wake(behaviour);
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
                if (!behaviour.Destroyed) Call(behaviour, "Update");
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Settable and advanced only by whoever sets it; in Unity both are read-only and the
        /// engine updates them each frame.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here whatever the window; Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    /// <summary>
    /// This frame's pointer, buttons, keys and wheel, set by the host loop and cleared after the
    /// frame.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);

        public static void EndFrame()
        {
            KeysDown.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
        public Vector3 linearVelocity;

        /// <summary>
        /// Set-only, and the transform moves at once; Unity's Rigidbody.position can also be read,
        /// and a set reaches the transform after the next physics step.
        /// </summary>
        public Vector3 position
        {
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            set => transform.rotation = value;
        }
    }

    public class Collider : Component
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        public float scaleFactor
        {
            get
            {
                UI.CanvasScaler? scaler = gameObject.GetComponent<UI.CanvasScaler>();
                return scaler != null ? scaler.scaleFactor : 1f;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
    }

    public enum FilterMode
    {
        Bilinear
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    /// <summary>
    /// Nothing is drawn, so the pixels are not kept.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Texture, rect and pivot are dropped, so the sprite carries nothing; Unity's sprite keeps
        /// them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new();
        public Texture? GetTexture(string name) => _textures.TryGetValue(name, out Texture? texture) ? texture : null;
        public void SetTexture(string name, Texture texture) => _textures[name] = texture;
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object? other) => other is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => "(" + Mathf.Format(x) + ", " + Mathf.Format(y) + ")";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object? other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + Mathf.Format(x) + ", " + Mathf.Format(y) + ", " + Mathf.Format(z) + ")";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>
        /// Rotation about z, then x, then y, in degrees, as the engine composes Euler angles.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion AxisAngle(float angle, float ax, float ay, float az)
            {
                float half = angle * Mathf.Deg2Rad / 2f;
                float sin = (float)Math.Sin(half);
                return new Quaternion(ax * sin, ay * sin, az * sin, (float)Math.Cos(half));
            }

            return AxisAngle(y, 0f, 1f, 0f) * AxisAngle(x, 1f, 0f, 0f) * AxisAngle(z, 0f, 0f, 1f);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion result = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(result.x, result.y, result.z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        internal static string Format(float f) => f.ToString("F2", CultureInfo.InvariantCulture);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<in T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToList()) listener();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToList()) listener(arg0);
        }
    }
}
