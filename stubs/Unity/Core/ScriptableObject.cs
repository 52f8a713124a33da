// Stand-in for UnityEngine's ScriptableObject (Unity does not run here): a data asset with Awake/OnEnable/OnDisable/OnDestroy.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's CreateInstance(string className) overload.
    /// </summary>
    public class ScriptableObject : Object
    {
        private bool m_Awoken;
        private bool m_Enabled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => CreateInstanceCore(type, true);

        internal static ScriptableObject CreateInstanceCore(Type type, bool wake)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a concrete ScriptableObject type.");
                return null;
            }

            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            if (wake)
            {
                instance.Wake();
            }

            return instance;
        }

        // Awake then OnEnable, once the fields hold their values.
        internal void Wake()
        {
            if (m_Awoken)
            {
                return;
            }

            m_Awoken = true;
            Messages.Send(this, "Awake");
            if (!m_Destroyed)
            {
                m_Enabled = true;
                Messages.Send(this, "OnEnable");
            }
        }

        internal override void DestroyCore()
        {
            if (m_Enabled)
            {
                m_Enabled = false;
                Messages.Send(this, "OnDisable");
            }

            if (m_Awoken)
            {
                Messages.Send(this, "OnDestroy");
            }

            base.DestroyCore();
        }
    }
}
