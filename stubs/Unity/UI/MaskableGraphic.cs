// Stand-in for UnityEngine.UI's MaskableGraphic (Unity does not run here): the maskable flag and cull event only.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_Maskable = true;
        [SerializeField] private CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        public bool maskable
        {
            get { return m_Maskable; }
            set { m_Maskable = value; }
        }

        public bool isMaskingGraphic { get; set; }

        public CullStateChangedEvent onCullStateChanged
        {
            get { return m_OnCullStateChanged; }
            set { m_OnCullStateChanged = value; }
        }

        /// <summary>
        /// Empty in this stub; Unity's recompute the clipping parent and rebuild the stencil mask
        /// material.
        /// </summary>
        public virtual void RecalculateClipping()
        {
        }

        public virtual void RecalculateMasking()
        {
        }
    }
}
