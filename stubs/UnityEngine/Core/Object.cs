// Stand-in for the Unity engine: the base Object (identity, null semantics, destroy, instantiate, find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public partial class Object
    {
        private static int s_nextInstanceId;
        internal static readonly List<Object> s_objects = new List<Object>();
        private static int s_destroyedInList;

        private int _instanceId;
        internal string _name = "";
        internal bool _destroyed;

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            _instanceId = ++s_nextInstanceId;
            _destroyed = false;
            s_objects.Add(this);
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && (object)c._gameObject != null ? c._gameObject._name : _name;
            set
            {
                if (this is Component c && (object)c._gameObject != null)
                {
                    c._gameObject._name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public int GetInstanceID() => _instanceId;

        public override int GetHashCode() => _instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && _destroyed;
        }

        public override string ToString() => _destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object exists) => (object)exists != null && !exists._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x._destroyed;
            bool yNull = (object)y == null || y._destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        internal static IEnumerable<Object> LiveObjects()
        {
            if (s_destroyedInList > 64 && s_destroyedInList > s_objects.Count / 2)
            {
                s_objects.RemoveAll(o => o._destroyed);
                s_destroyedInList = 0;
            }
            return s_objects.Where(o => !o._destroyed).ToArray();
        }

        // Marks this object destroyed; the subclasses run the lifecycle around it.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (_destroyed) return;
            _destroyed = true;
            s_destroyedInList++;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineHost.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyImmediate(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if ((object)go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyOnLoadHandle);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjects<T>(false);
        }

        /// <summary>
        /// sortMode is ignored, and results come in registration order. Unity sorts by instance ID
        /// when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjects<T>(false);
        }

        /// <summary>
        /// As in the overload above, sortMode has no effect here.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        private static T[] FindObjects<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in LiveObjects())
            {
                if (!(o is T match) || (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                GameObject go = o as GameObject ?? (o as Component)?._gameObject;
                if ((object)go != null)
                {
                    if (!go.scene.IsValid() || (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                found.Add(match);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, (position, rotation));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, (position, rotation));
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? placement)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)sourceGo == null)
            {
                // Every field is copied here, including non-serialized ones, and dictionaries and
                // hash sets carry their entries into the copy. Unity's Instantiate copies only
                // serialized data, so the clone's other fields keep their constructor or
                // initializer values.
                Object copy = original.ShallowCopy();
                var single = new Dictionary<Object, Object> { [original] = copy };
                RemapFields(copy, single);
                copy._name = original._name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = sourceGo.CloneHierarchy(map);
            foreach (Object made in map.Values.ToArray())
            {
                if (made is Component) RemapFields(made, map);
            }
            clone._name = sourceGo._name + "(Clone)";

            Transform source = sourceGo.transform;
            Transform t = clone.transform;
            Vector3 worldPosition = source.position;
            Quaternion worldRotation = source.rotation;
            Vector3 worldScale = source.lossyScale;
            t.AttachTo(parent);
            if (placement.HasValue)
            {
                t.SetPositionAndRotation(placement.Value.Item1, placement.Value.Item2);
            }
            else if (parent != null && worldPositionStays)
            {
                t.SetPositionAndRotation(worldPosition, worldRotation);
                t.localScale = Transform.DivideScale(worldScale, parent.lossyScale);
            }
            clone.SetSceneRecursive(parent != null ? parent.gameObject.SceneHandle : SceneManagement.SceneManager.ActiveHandle);
            if (clone.activeInHierarchy) clone.RunActivation(true);
            return original is Component ? map[original] : clone;
        }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_copyFields = new Dictionary<Type, FieldInfo[]>();

        // Fields outside the core object model, on the whole type chain.
        private static FieldInfo[] CopyFields(Type type)
        {
            if (s_copyFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject)) continue;
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            fields = list.ToArray();
            s_copyFields[type] = fields;
            return fields;
        }

        internal static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in CopyFields(target.GetType()))
            {
                object value = field.GetValue(target);
                object mapped = RemapValue(value, map);
                if (!ReferenceEquals(mapped, value) || (value is ValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)) field.SetValue(target, mapped);
            }
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            Type type = value.GetType();
            Type definition = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
            switch (value)
            {
                case Object _:
                case ValueType _:
                    return RemapElement(value, map);
                case Array array when array.Rank == 1:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapElement(copy.GetValue(i), map), i);
                    return copy;
                case IList list when definition == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(type);
                    foreach (object item in list) newList.Add(RemapElement(item, map));
                    return newList;
                case IDictionary dictionary when definition == typeof(Dictionary<,>):
                    var newDictionary = (IDictionary)Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(value));
                    foreach (DictionaryEntry entry in dictionary) newDictionary[entry.Key] = RemapElement(entry.Value, map);
                    return newDictionary;
                case IEnumerable set when definition == typeof(HashSet<>):
                    return Activator.CreateInstance(type, set, type.GetProperty("Comparer").GetValue(value));
                case Events.UnityEvent _:
                    return Activator.CreateInstance(type, true);
                default:
                    return IsGenericUnityEvent(type) ? Activator.CreateInstance(type, true) : value;
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_structRefFields = new Dictionary<Type, FieldInfo[]>();

        // An object reference, or a struct whose reference fields point into the copied hierarchy.
        private static object RemapElement(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object clone) ? clone : o;
            if (value == null || value.GetType().IsPrimitive || value is Enum) return value;
            Type type = value.GetType();
            if (!type.IsValueType) return value;
            if (!s_structRefFields.TryGetValue(type, out FieldInfo[] fields))
            {
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(object) || typeof(Object).IsAssignableFrom(f.FieldType)).ToArray();
                s_structRefFields[type] = fields;
            }
            foreach (FieldInfo field in fields)
            {
                if (field.GetValue(value) is Object element && map.TryGetValue(element, out Object mapped)) field.SetValue(value, mapped);
            }
            return value;
        }

        // Runtime listeners are not part of a copy, so a cloned event starts empty.
        private static bool IsGenericUnityEvent(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Events.UnityEvent<>)) return true;
            }
            return false;
        }
    }
}
