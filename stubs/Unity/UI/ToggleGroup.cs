// Stand-in for UnityEngine.UI's ToggleGroup (Unity does not run here): at most one member on; allowSwitchOff decides whether none may be.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;

        protected List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff
        {
            get { return m_AllowSwitchOff; }
            set { m_AllowSwitchOff = value; }
        }

        protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        protected override void OnEnable()
        {
            EnsureValidState();
            base.OnEnable();
        }

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
            {
                m_Toggles.Add(toggle);
            }
        }

        public void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            if (toggle == null || !m_Toggles.Contains(toggle))
            {
                throw new ArgumentException(string.Format("Toggle {0} is not part of ToggleGroup {1}", toggle, this));
            }
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle)
                {
                    continue;
                }
                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        // With switching off forbidden, one member is turned on; never more than one stays on.
        public void EnsureValidState()
        {
            if (!m_AllowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0)
            {
                m_Toggles[0].isOn = true;
                NotifyToggleOn(m_Toggles[0]);
            }
            List<Toggle> on = ActiveToggles().ToList();
            if (on.Count > 1)
            {
                Toggle first = GetFirstActiveToggle();
                foreach (Toggle t in on)
                {
                    if (t != first)
                    {
                        t.isOn = false;
                    }
                }
            }
        }

        public bool AnyTogglesOn()
        {
            return m_Toggles.Find(t => t.isOn) != null;
        }

        public IEnumerable<Toggle> ActiveToggles()
        {
            return m_Toggles.Where(t => t.isOn);
        }

        public Toggle GetFirstActiveToggle()
        {
            return ActiveToggles().FirstOrDefault();
        }

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool oldAllowSwitchOff = m_AllowSwitchOff;
            m_AllowSwitchOff = true;
            foreach (Toggle t in m_Toggles.ToArray())
            {
                if (sendCallback)
                {
                    t.isOn = false;
                }
                else
                {
                    t.SetIsOnWithoutNotify(false);
                }
            }
            m_AllowSwitchOff = oldAllowSwitchOff;
        }
    }
}
