// Stand-in for UnityEngine.EventSystems' BaseRaycaster (Unity does not run here).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        /// <summary>
        /// Unity keeps its raycasters in a separate manager. Here one static list is used, and each
        /// read of All first drops destroyed entries.
        /// </summary>
        internal static List<BaseRaycaster> All
        {
            get
            {
                s_Raycasters.RemoveAll(r => r == null);
                return s_Raycasters;
            }
        }

        public abstract Camera eventCamera { get; }

        public virtual int sortOrderPriority => int.MinValue;

        public virtual int renderOrderPriority => int.MinValue;

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!All.Contains(this))
            {
                s_Raycasters.Add(this);
            }
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }
}
