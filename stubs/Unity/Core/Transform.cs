// Stand-in for UnityEngine's Transform (Unity does not run here): hierarchy, sibling order, path search and stored local values.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Transform m_Parent;
        internal Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent is not null)
                {
                    t = t.m_Parent;
                }

                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Multiplies the parent and local scales axis by axis and ignores rotation, so under a
        /// rotated, non-uniformly scaled parent this can differ from Unity, which reads the scale
        /// out of the full world matrix.
        /// </summary>
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;

        internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;

        /// <summary>
        /// Works from lossyScale, rotation and position rather than a full matrix, so the skew of a
        /// rotated child under a non-uniformly scaled parent is lost, unlike Unity's
        /// TransformPoint. The position setter goes through InverseTransformPoint and inherits the
        /// same difference.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        // Turns by the given Euler angles about the object's own axes.
        public void Rotate(float xAngle, float yAngle, float zAngle) => m_LocalRotation = m_LocalRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent))
            {
                return;
            }

            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make '" + name + "' a child of its own descendant '" + parent.name + "'.");
                return;
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            SceneState scene = root.m_GameObject.m_Scene;
            Transform oldParent = m_Parent;
            if (oldParent is not null)
            {
                oldParent.m_Children.Remove(this);
            }
            else
            {
                m_GameObject.m_Scene?.Roots.Remove(m_GameObject);
            }

            m_Parent = parent;
            if (parent is not null)
            {
                parent.m_Children.Add(this);
                m_GameObject.m_Scene = null;
            }
            else
            {
                m_GameObject.MoveToScene(scene ?? PlayerLoop.ActiveScene);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            SendParentChanged();
            oldParent?.m_GameObject.SendToLive("OnTransformChildrenChanged");
            parent?.m_GameObject.SendToLive("OnTransformChildrenChanged");
            m_GameObject.RefreshTree();
        }

        private void SendParentChanged()
        {
            m_GameObject.SendToLive("OnTransformParentChanged");
            foreach (Transform child in m_Children.ToArray())
            {
                child.SendParentChanged();
            }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }

            return m_Children[index];
        }

        public int GetSiblingIndex() => m_Parent is not null ? m_Parent.m_Children.IndexOf(this) : m_GameObject.m_Scene.Roots.IndexOf(m_GameObject);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is not null)
            {
                Move(m_Parent.m_Children, this, index);
            }
            else
            {
                Move(m_GameObject.m_Scene.Roots, m_GameObject, index);
            }
        }

        private static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Math.Clamp(index, 0, list.Count), item);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A child by name or "a/b" path, inactive children included.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }

                current = part == ".." ? current.m_Parent : current.m_Children.Find(c => c.name == part);
                if (current is null)
                {
                    return null;
                }
            }

            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }

            return false;
        }

        public void DetachChildren()
        {
            foreach (Transform child in m_Children.ToArray())
            {
                child.SetParent(null, true);
            }
        }

        /// <summary>
        /// Iterates a copy of the children taken when iteration starts, so adding, removing or
        /// reordering children inside the loop does not change what it visits. Unity's enumerator
        /// instead reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        internal virtual void CopyLocal(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
        }

        // Takes the place of another transform of the same object (a plain Transform turning into a RectTransform).
        internal void TakeOver(Transform old)
        {
            m_Parent = old.m_Parent;
            if (m_Parent is not null)
            {
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            }

            m_Children.AddRange(old.m_Children);
            m_Children.ForEach(c => c.m_Parent = this);
            old.m_Children.Clear();
            CopyLocal(old);
        }

        internal override void DestroyCore()
        {
            if (m_GameObject is not null && !m_GameObject.m_Dying && !m_GameObject.m_Destroyed && ReferenceEquals(m_GameObject.transform, this))
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                m_Dying = false;
                return;
            }

            base.DestroyCore();
        }
    }
}
