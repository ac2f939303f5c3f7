// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (lifecycle messages and coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component
    {
        internal GameObject _gameObject;

        /// <summary>
        /// A destroyed component still returns its GameObject here, while Unity throws
        /// MissingReferenceException when gameObject is read on a destroyed component.
        /// </summary>
        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void ResetForClone()
        {
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            if (this is Behaviour behaviour) behaviour.Deactivate(true);
            if (this is MonoBehaviour mb) mb.RunDestroy();
            MarkDestroyed();
            _gameObject?._components.Remove(this);
        }
    }

    public partial class Behaviour
    {
        internal bool _enabled = true;
        internal bool _enableCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) Activate();
                else Deactivate(false);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;

        internal override void ResetForClone()
        {
            _enableCalled = false;
        }

        // Called when the object becomes active in the hierarchy or the behaviour is enabled.
        internal void Activate()
        {
            if (_destroyed || _gameObject == null || !_gameObject.IsLive) return;
            var mb = this as MonoBehaviour;
            if (mb != null && !mb._awoken)
            {
                mb._awoken = true;
                mb.SendMessageNow("Awake");
                if (_destroyed || !_gameObject.IsLive) return;
            }
            if (_enabled && !_enableCalled)
            {
                _enableCalled = true;
                mb?.SendMessageNow("OnEnable");
            }
        }

        internal void Deactivate(bool hierarchy)
        {
            var mb = this as MonoBehaviour;
            if (_enableCalled)
            {
                _enableCalled = false;
                mb?.SendMessageNow("OnDisable");
            }
            if (hierarchy) mb?.StopAllCoroutines();
        }
    }

    public partial class MonoBehaviour
    {
        internal bool _awoken;
        internal bool _started;
        internal List<Coroutine> _coroutines = new List<Coroutine>();

        internal override void ResetForClone()
        {
            base.ResetForClone();
            _awoken = false;
            _started = false;
            _coroutines = new List<Coroutine>();
        }

        internal object SendMessageNow(string message, params object[] args)
        {
            System.Reflection.MethodInfo method = EngineHost.FindMessage(GetType(), message, args.Length);
            if (method == null) return null;
            try
            {
                return method.Invoke(this, method.GetParameters().Length == 0 ? null : args);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
                return null;
            }
        }

        internal void RunDestroy()
        {
            StopAllCoroutines();
            if (_awoken && !_destroyed) SendMessageNow("OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_destroyed || _gameObject == null || !_gameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            _coroutines.Add(coroutine);
            EngineHost.AddCoroutine(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || routine.Owner != this) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.Routine == routine) c.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in _coroutines.ToArray()) c.Stop();
            _coroutines.Clear();
        }
    }
}
