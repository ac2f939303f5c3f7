// Stand-in for the Unity engine: Transform hierarchy with local/world maths.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public partial class Transform : IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal override void ResetForClone()
        {
            _parent = null;
            _children = new List<Transform>();
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => (object)_parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = (object)_parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)_parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = (object)_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// This stub multiplies the local scales of each level component by component and ignores
        /// any rotation between them. Unity derives lossyScale from the world matrix, so a rotated
        /// child under a non-uniformly scaled parent gives a different result there.
        /// </summary>
        public Vector3 lossyScale => (object)_parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return (object)_parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        internal static Vector3 DivideScale(Vector3 v, Vector3 scale) => new Vector3(
            scale.x == 0f ? 0f : v.x / scale.x,
            scale.y == 0f ? 0f : v.y / scale.y,
            scale.z == 0f ? 0f : v.z / scale.z);

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return (object)_parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = (object)_parent == null ? position : _parent.InverseTransformPoint(position);
            return DivideScale(Quaternion.Inverse(_localRotation) * (local - _localPosition), _localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion delta = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = _localRotation * delta;
            else rotation = delta * rotation;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            if (!parent) return false;
            for (Transform t = this; (object)t != null; t = t._parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                current = current._children.FirstOrDefault(c => !c._destroyed && c._gameObject._name == part);
                if ((object)current == null) return null;
            }
            return current;
        }

        private List<Transform> SiblingList()
        {
            if ((object)_parent != null) return _parent._children;
            int handle = _gameObject.SceneHandle;
            return LiveObjects().OfType<Transform>().Where(t => (object)t._parent == null && t._gameObject.SceneHandle == handle).ToList();
        }

        public int GetSiblingIndex() => SiblingList().IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its order here because the call simply returns. In Unity,
            // SetSiblingIndex also reorders root objects within their scene.
            if ((object)_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of itself or of its own descendant.");
                return;
            }
            if (ReferenceEquals(parent, _parent)) return;
            bool wasActive = _gameObject.IsLive;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            AttachTo(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                _localScale = (object)parent == null ? worldScale : DivideScale(worldScale, parent.lossyScale);
            }
            if ((object)parent != null) _gameObject.SetSceneRecursive(parent._gameObject.SceneHandle);
            bool nowActive = _gameObject.IsLive;
            if (wasActive != nowActive) _gameObject.RunActivation(nowActive);
            foreach (MonoBehaviour mb in _gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb._gameObject.IsLive) mb.SendMessageNow("OnTransformParentChanged");
            }
        }

        // Re-links this transform under a parent without any world-space correction or messages.
        internal void AttachTo(Transform parent)
        {
            if ((object)_parent != null) _parent._children.Remove(this);
            _parent = parent;
            if ((object)parent != null) parent._children.Add(this);
        }
    }
}
