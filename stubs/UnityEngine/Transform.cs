// Stand-in for the Unity engine's Transform: a hierarchy of local position, rotation and scale
// with world-space conversions. Written from the plug-ins' and the host's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each transform's local position, rotation and scale with a parent link and a child
    /// list, and derives world values on every read by composing TRS matrices up the parent chain.
    /// </summary>
    public sealed class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue = Vector3.zero, localScaleValue = Vector3.one;
        Quaternion localRotationValue = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; } }
        public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = value.normalized; } }
        public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; } }
        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        /// <summary>
        /// An out-of-range index throws ArgumentOutOfRangeException here, where Unity throws a
        /// UnityException.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }

        internal Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPositionValue : parentTransform.TransformPoint(localPositionValue); }
            set { localPositionValue = parentTransform == null ? value : parentTransform.localToWorldMatrix.inverse.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                if (parentTransform == null) return localScaleValue;
                Vector3 p = parentTransform.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        /// <summary>Each angle in 0..360.</summary>
        public Vector3 localEulerAngles { get { return localRotationValue.eulerAngles; } }

        public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }
        public Vector3 TransformVector(Vector3 vector) { return localToWorldMatrix.MultiplyVector(vector); }
        public Vector3 InverseTransformVector(Vector3 vector) { return localToWorldMatrix.inverse.MultiplyVector(vector); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            gameObject.rootScene = gameObject.scene;
            Detach();
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            // With worldPositionStays, Unity also adjusts localScale to keep the world scale; this
            // stub restores only world position and rotation, so a scaled new parent changes the
            // child's world scale.
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
            PlayerLoop.Refresh(gameObject);
        }

        /// <summary>A path of child names separated by '/', from this transform.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == ancestor) return true;
            return false;
        }

        internal Transform Root() { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; }

        internal void Detach()
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = null;
        }

        /// <summary>This object and every descendant, parents before children.</summary>
        internal IEnumerable<GameObject> Subtree()
        {
            yield return gameObject;
            foreach (Transform child in children.ToArray())
                foreach (GameObject go in child.Subtree()) yield return go;
        }
    }
}
