// Stand-in for UnityEngine.Object (Unity does not run here): identity, Unity-like null equality, Destroy, Instantiate, Find.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextId;
        private int m_InstanceId;
        private string m_Name;
        internal volatile bool m_Destroyed;
        internal bool m_Dying;

        public Object()
        {
            m_InstanceId = Interlocked.Increment(ref s_NextId);
            PlayerLoop.Register(this);
        }

        public string name
        {
            get => NameCore;
            set => NameCore = value;
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string NameCore
        {
            get => m_Name ?? string.Empty;
            set => m_Name = value;
        }

        public int GetInstanceID() => m_InstanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return m_Destroyed;
            }

            return other is Object o && Same(this, o);
        }

        public override int GetHashCode() => m_InstanceId;

        private static bool Same(Object x, Object y)
        {
            bool xNull = x is null || x.m_Destroyed;
            bool yNull = y is null || y.m_Destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y)
        {
            return Same(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !Same(x, y);
        }

        public static implicit operator bool(Object exists) => !Same(exists, null);

        // Marks the object gone; the types with a lifecycle first send their messages.
        internal virtual void DestroyCore()
        {
            m_Destroyed = true;
            PlayerLoop.Unregister(this);
        }

        // A shallow copy with its own identity (used to clone plain assets).
        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceId = Interlocked.Increment(ref s_NextId);
            PlayerLoop.Register(copy);
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is not null && !obj.m_Destroyed)
            {
                PlayerLoop.DestroyLater(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so an asset is destroyed like any other
        /// object, whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => PlayerLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null || go.m_Destroyed)
            {
                return;
            }

            if (go.transform.parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }

            go.MoveToScene(PlayerLoop.DontDestroyScene);
        }

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return ObjectCloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => ObjectCloner.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return ObjectCloner.Clone(original, parent, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        // Live objects of that type in creation order; components only on active objects unless inactive ones are asked for.
        private static List<Object> FindAll(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (Object obj in PlayerLoop.LiveSnapshot())
            {
                if (obj.m_Destroyed || !type.IsInstanceOfType(obj))
                {
                    continue;
                }

                GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
                if (go is null || includeInactive || go.activeInHierarchy)
                {
                    found.Add(obj);
                }
            }

            return found;
        }

        private static T[] Cast<T>(List<Object> objects) where T : Object => objects.ConvertAll(o => (T)o).ToArray();

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> all = FindAll(type, includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);

        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(FindAll(typeof(T), false));

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Cast<T>(FindAll(typeof(T), includeInactive));

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }

        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type, false);

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            return FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);

        public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type, false);

        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirstObjectByType(type, findObjectsInactive);

        // Creation order is instance-id order, so both sort modes give the same list.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Cast<T>(FindAll(typeof(T), false));

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Cast<T>(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include));
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return FindAll(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }
    }
}
