// Stand-in for UnityEngine.SceneManagement's Scene (Unity does not run here): a handle on a loaded scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneState m_State;

        internal Scene(SceneState state) => m_State = state;

        public string name => m_State?.Name;

        public int buildIndex => m_State?.BuildIndex ?? -1;

        public bool isLoaded => m_State?.IsLoaded ?? false;

        public int handle => m_State?.Handle ?? 0;

        public int rootCount => m_State?.Roots.Count ?? 0;

        public bool IsValid() => m_State != null;

        /// <summary>
        /// An invalid scene gives an empty array and an unloaded one its roots; Unity throws
        /// ArgumentException for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => m_State?.Roots.ToArray() ?? new GameObject[0];

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public bool Equals(Scene other) => ReferenceEquals(m_State, other.m_State);

        public override bool Equals(object other) => other is Scene scene && Equals(scene);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return !lhs.Equals(rhs);
        }
    }
}
