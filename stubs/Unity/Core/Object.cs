// Stand-in for Unity (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour):
// written from this project's callers, not Unity's code. A destroyed object compares equal to
// null; Destroy takes effect at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        internal readonly int _id = ++s_nextId;
        internal bool _destroyed;
        internal bool _pendingDestroy;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;

        internal bool IsAlive => !_destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));

        public override int GetHashCode() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go) || go._isAsset) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects.");
                return;
            }
            go.MoveToScene(Engine.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Serializer.Instantiate(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Serializer.Instantiate(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Serializer.Instantiate(original, null, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Serializer.Instantiate(original, parent, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (T t in Engine.FindAll<T>(inactive == FindObjectsInactive.Include)) return t;
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => new List<T>(Engine.FindAll<T>(inactive == FindObjectsInactive.Include)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _isAsset;
        internal SceneData _scene;
        internal bool _wasActive;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            Attach(_transform);
            Engine.Register(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(RectTransform) || t == typeof(Transform)) continue;
                    AddComponent(t);
                }
            }
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_isAsset && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(_scene);

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Engine.RefreshActivation(this);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (r != null && GetComponent(r) == null) AddComponent(r);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is Object o ? o != null : component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
                if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T t in ComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => new List<T>(ComponentsInChildren<T>(includeInactive)).ToArray();

        internal IEnumerable<T> ComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy && !_isAsset) yield break;
            foreach (Component c in _components.ToArray())
                if (!c._destroyed && c is T t) yield return t;
            foreach (Transform child in _transform._children.ToArray())
                foreach (T t in child.gameObject.ComponentsInChildren<T>(includeInactive))
                    yield return t;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !_isAsset) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found is Object o ? o != null : found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.FindAll<GameObject>(false))
            {
                if (go.name == name) return go;
            }
            return null;
        }

        internal void MoveToScene(SceneData scene)
        {
            if (_scene == scene) return;
            _scene?.roots.Remove(this);
            SetSceneRecursive(scene);
            if (_transform._parent == null) scene?.roots.Add(this);
        }

        internal void SetSceneRecursive(SceneData scene)
        {
            _scene = scene;
            foreach (Transform child in _transform._children) child.gameObject.SetSceneRecursive(scene);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go != null ? _go._transform : null;
        public string tag { get => _go.tag; set => _go.tag = value; }
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }

        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.RefreshActivation(_go);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && _go != null && _go.activeInHierarchy;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal MonoBehaviour _owner;
        internal object _waitingOn;
        internal bool _done;
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state kept by the stand-in's frame loop.
        internal bool _awoken;
        internal bool _started;
        internal bool _enabledCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { _owner = this };
            co._stack.Push(routine);
            Engine.StartCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine._done = true;
        }
    }
}
