// Stand-in for Unity's core engine (UnityEngine.CoreModule): one scene of GameObjects with their
// components and a Transform hierarchy, Destroy, the object searches, Time and a frame loop that
// calls Update on live MonoBehaviours. There is no renderer. Frames is this stand-in's own handle
// for whoever plays the game's part (the example or a test): it runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not yet destroyed, in the order they were made.</summary>
        internal static readonly List<Object> Live = new();

        public Object() { Live.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer.ToInt64();

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.WasCollected) return;
            // In this stub the object is destroyed at once and compares equal to null straight
            // after. Unity's Destroy waits until the end of the current frame.
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            WasCollected = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.KeptAcrossScenes = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var go = original as GameObject ?? throw new NotSupportedException("Only GameObjects are cloned here");
            // The copy keeps the original's name, and no Awake runs on its scripts. Unity's
            // Instantiate appends "(Clone)" to the name and wakes the copy's active scripts. Here
            // anything other than a GameObject throws, while Unity also clones components and
            // other objects.
            var copy = go.Clone(parent);
            return (T)(Object)copy;
        }

        /// <summary>Components on active objects, as Unity's search finds them.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            Live.Where(o => type.Underlying.IsInstanceOfType(o) && IsActive(o)).ToArray();

        public static Object FindObjectOfType(Il2CppSystem.Type type) =>
            Live.FirstOrDefault(o => type.Underlying.IsInstanceOfType(o) && IsActive(o));

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(IsActive).ToArray();

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(IsActive);

        private static bool IsActive(Object o) => o switch
        {
            Component c => c.gameObject.activeInHierarchy,
            GameObject g => g.activeInHierarchy,
            _ => true,
        };

        public static bool operator ==(Object x, Object y)
        {
            var xDead = x is null || x.WasCollected;
            var yDead = y is null || y.WasCollected;
            if (xDead || yDead) return xDead && yDead;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !(o is null) && !o.WasCollected;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && WasCollected;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public struct Scene
    {
        internal bool Valid, Kept;
        public bool IsValid() => Valid;
        /// <summary>
        /// Every object not kept across scenes reports the fixed scene name "Level" in this stub,
        /// where Unity gives the loaded scene's own name.
        /// </summary>
        public string name => !Valid ? "" : Kept ? "DontDestroyOnLoad" : "Level";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        /// <summary>A root that the scene's end leaves alone (DontDestroyOnLoad).</summary>
        internal bool KeptAcrossScenes;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !WasCollected && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene { Valid = true, Kept = transform.root.gameObject.KeptAcrossScenes };

        /// <summary>
        /// This only sets the flag. Unlike Unity, no OnEnable or OnDisable message is sent.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type.IsSubclassOf(typeof(RectTransform)))
            {
                if (transform is RectTransform existing) return existing;
                var rect = (RectTransform)Activator.CreateInstance(type)!;
                rect.TakeOver(transform);
                Components.Remove(transform);
                Live.Remove(transform);
                transform.WasCollected = true;
                Attach(rect);
                return rect;
            }
            var ctor = type.GetConstructor(Type.EmptyTypes);
            var c = (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, IntPtr.Zero))!;
            Attach(c);
            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.Type) == null) AddComponent(required.Type);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.WasCollected);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            InChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Components) if (type.IsInstanceOfType(c) && !c.WasCollected) yield return c;
            foreach (var child in transform.Children.ToArray())
                foreach (var c in child.gameObject.InChildren(type, includeInactive)) yield return c;
        }

        /// <summary>
        /// No OnDisable or OnDestroy message reaches the scripts being destroyed here, unlike
        /// Unity.
        /// </summary>
        internal override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroy();
            foreach (var c in Components.ToArray()) c.OnDestroy();
            transform.Detach();
            base.OnDestroy();
        }

        /// <summary>A deep copy of this object, its components' fields and its children.</summary>
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, _active = _active };
            var map = new Dictionary<Object, Object> { [this] = copy };
            CloneInto(copy, map);
            copy.transform.SetParent(parent, false);
            foreach (var c in copy.Components) c.Remap(map);
            foreach (var child in copy.transform.Children) foreach (var c in child.gameObject.GetComponentsInChildren<Component>(true)) c.Remap(map);
            return copy;
        }

        private void CloneInto(GameObject copy, Dictionary<Object, Object> map)
        {
            if (transform is RectTransform) copy.AddComponent<RectTransform>();
            map[transform] = copy.transform;
            transform.CopyTo(copy.transform);
            foreach (var c in Components)
            {
                if (c is Transform || c.WasCollected) continue;
                var clone = c.CloneFor(copy);
                map[c] = clone;
            }
            foreach (var child in transform.Children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, _active = child.gameObject._active };
                map[child.gameObject] = childCopy;
                child.gameObject.CloneInto(childCopy, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
        }

        internal void AttachClone(Component c) => Attach(c);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { Type = type; }
        public Type Type { get; }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type.Underlying);
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Il2CppSystem.Type type) => gameObject.InChildren(type.Underlying, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type) => gameObject.InChildren(type.Underlying, false).ToArray();

        internal override void OnDestroy()
        {
            gameObject?.Components.Remove(this);
            base.OnDestroy();
        }

        /// <summary>A copy of this component on another object; the fields are copied as they are.</summary>
        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)CopyFields();
            owner.AttachClone(copy);
            return copy;
        }

        private object CopyFields()
        {
            var copy = (Component)Activator.CreateInstance(GetType(), true)!;
            // Every writable field is copied, private and unserialized ones too, and any
            // non-Object instances they refer to are shared with the original. Unity's Instantiate
            // copies only serialized fields and deep-copies serialized lists and classes.
            for (var t = GetType(); t != typeof(Component); t = t.BaseType!)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(this)));
            return copy;
        }

        private static object CopyValue(object v) => v is Il2CppSystem.ValueType s ? s.Copy() : v;

        /// <summary>References into the cloned hierarchy are pointed at the clones, as Unity does.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (var t = GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && f.GetValue(this) is Object o && map.TryGetValue(o, out var to)) f.SetValue(this, to);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !WasCollected && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Calls one of Unity's messages (Awake, Update, OnApplicationQuit) where the type has it.</summary>
        internal void Call(string message)
        {
            MethodInfo m;
            lock (Messages)
                if (!Messages.TryGetValue((GetType(), message), out m))
                    Messages[(GetType(), message)] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var inParent = _parent == null ? world : _parent.InverseTransformPoint(world);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            Detach();
            _parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = _parent == null ? Vector3.one : _parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        internal void Detach()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);

        internal virtual void CopyTo(Transform other)
        {
            other._localPosition = _localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }

        /// <summary>Takes the place of the object's plain Transform (when a RectTransform is added).</summary>
        internal void TakeOver(Transform old)
        {
            var p = old._parent;
            old.CopyTo(this);
            foreach (var child in old.Children.ToArray()) { child._parent = this; Children.Add(child); }
            old.Children.Clear();
            if (p != null) { p.Children[p.Children.IndexOf(old)] = this; _parent = p; }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any active camera is returned here. Unity's Camera.main is the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 by 1080 unless these are set. Unity's width and height are
        /// read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Everything loaded, inactive objects and assets too.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Object.Live.Where(o => type.Underlying.IsInstanceOfType(o)).ToArray();
    }

    /// <summary>
    /// The game loop, which the engine runs by itself in the game: each frame moves the clocks on and
    /// calls Update on every live, enabled MonoBehaviour.
    /// </summary>
    public static class Frames
    {
        public const float Rate = 60f;

        /// <summary>Runs first in every frame (the network's receive, the keyboard).</summary>
        public static event Action EarlyUpdate;

        public static void Step(float seconds = 1f / Rate)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            EarlyUpdate?.Invoke();
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                try { b.Call("Update"); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {b.GetType().Name}.Update: {e.InnerException}"); }
            }
        }

        /// <summary>As many frames as fit in these seconds.</summary>
        public static void Run(float seconds)
        {
            for (var n = (int)MathF.Round(seconds * Rate); n > 0; n--) Step();
        }

        /// <summary>The game quits: every live MonoBehaviour hears OnApplicationQuit.</summary>
        public static void Quit()
        {
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) b.Call("OnApplicationQuit");
        }

        /// <summary>The scene ends: every object not kept across scenes goes.</summary>
        public static void EndScene()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeptAcrossScenes).ToArray())
                Object.Destroy(go);
        }
    }
}
