// Stand-in for the Unity engine: GameObject (components, activation, tags, layers, scene, lookups).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private int _layer;
        private string _tag = "Untagged";
        internal int SceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            _name = name;
            SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            if (components == null) return;
            foreach (Type type in components)
            {
                if (type == typeof(RectTransform) || type == typeof(Transform)) continue;
                AddComponent(type);
            }
        }

        private GameObject(GameObject source)
        {
            _name = source._name;
            _activeSelf = source._activeSelf;
            _layer = source._layer;
            _tag = source._tag;
            hideFlags = source.hideFlags;
        }

        public Transform transform => _components.Count > 0 ? (Transform)_components[0] : null;

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf) return false;
                Transform parent = transform?._parent;
                return (object)parent == null || parent._gameObject.activeInHierarchy;
            }
        }

        // Scripts run only on objects that live in a scene (not on asset prefabs).
        internal bool IsLive => SceneHandle != 0 && activeInHierarchy;

        public int layer
        {
            get => _layer;
            // Unity rejects a layer outside 0 to 31 with an error, while this stub stores any
            // integer.
            set => _layer = value;
        }

        // The project's tag table: the built-in tags plus the game's.
        private static readonly HashSet<string> DefinedTags = new HashSet<string>
        {
            "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController",
            "PhysicsProp", "InteractTrigger", "Enemy", "Aluminum", "Catwalk", "Wood", "Tree", "Concrete",
            "Gravel", "Grass", "Metal", "Carpet", "Rock", "Snow", "Puddle", "Mud",
        };

        public string tag
        {
            get => _tag;
            set
            {
                // Unity reports an undefined tag with a UnityException. This stub throws
                // InvalidOperationException instead, so a handler that catches UnityException will
                // not see it.
                if (!DefinedTags.Contains(value ?? "")) throw new InvalidOperationException("Tag: " + value + " is not defined.");
                _tag = value;
            }
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene(SceneHandle);

        public bool CompareTag(string tag) => _tag == tag;

        internal void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // As in Unity, adding a RectTransform turns the object's Transform into one (same place in the
            // hierarchy, same local pose); an object that already has one gets none.
            if (componentType == typeof(RectTransform))
                return transform is RectTransform ? null : ReplaceTransformWithRect();
            // Unlike Unity, this stub does not read RequireComponent or DisallowMultipleComponent
            // attributes, so required components are not added and duplicates are allowed. Only
            // the particle system case below gets its required component.
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            // As in Unity, a particle system brings the renderer it requires.
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (component is MonoBehaviour mb) EngineHost.RegisterBehaviour(mb);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Activate();
            return component;
        }

        private RectTransform ReplaceTransformWithRect()
        {
            Transform old = transform;
            var rect = new RectTransform();
            rect._gameObject = this;
            rect._parent = old._parent;
            rect._children = old._children;
            old._children = new List<Transform>();
            foreach (Transform child in rect._children) child._parent = rect;
            if ((object)old._parent != null)
            {
                int index = old._parent._children.IndexOf(old);
                old._parent._children[index] = rect;
            }
            rect.localPosition = old.localPosition;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            old._parent = null;
            old.MarkDestroyed();
            _components[0] = rect;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T match && !c._destroyed) return match;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T found in EnumerateInChildren<T>(includeInactive)) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => EnumerateInChildren<T>(includeInactive).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(EnumerateInChildren<T>(includeInactive));
        }

        private IEnumerable<T> EnumerateInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (T c in GetComponents<T>()) yield return c;
            foreach (Transform child in transform._children.ToArray())
            {
                foreach (T c in child._gameObject.EnumerateInChildren<T>(includeInactive)) yield return c;
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; (object)t != null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = IsLive;
            _activeSelf = value;
            if (IsLive != was) RunActivation(!was);
        }

        // Runs Awake/OnEnable (or OnDisable) through this object and its active children.
        internal void RunActivation(bool active)
        {
            foreach (Component c in _components.ToArray())
            {
                if (c._destroyed) continue;
                if (c is Behaviour b)
                {
                    if (active) b.Activate();
                    else b.Deactivate(true);
                }
            }
            foreach (Transform child in transform._children.ToArray())
            {
                if (child._gameObject._activeSelf && !child._gameObject._destroyed) child._gameObject.RunActivation(active);
            }
        }

        internal void SetSceneRecursive(int handle)
        {
            SceneHandle = handle;
            foreach (Transform child in transform._children) child._gameObject.SetSceneRecursive(handle);
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(this);
            map[this] = clone;
            foreach (Component c in _components)
            {
                if (c._destroyed) continue;
                var copy = (Component)c.ShallowCopy();
                copy.ResetForClone();
                clone.Attach(copy);
                map[c] = copy;
                if (copy is MonoBehaviour mb) EngineHost.RegisterBehaviour(mb);
            }
            foreach (Transform child in transform._children)
            {
                if (child._gameObject._destroyed) continue;
                GameObject childClone = child._gameObject.CloneHierarchy(map);
                childClone.transform._parent = clone.transform;
                clone.transform._children.Add(childClone.transform);
            }
            return clone;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (IsLive) RunActivation(false);
            DestroyTree();
            Transform t = transform;
            if ((object)t._parent != null) t._parent._children.Remove(t);
            t._parent = null;
        }

        private void DestroyTree()
        {
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.RunDestroy();
            }
            foreach (Transform child in transform._children.ToArray())
            {
                child._gameObject.DestroyTree();
            }
            foreach (Component c in _components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }
}
