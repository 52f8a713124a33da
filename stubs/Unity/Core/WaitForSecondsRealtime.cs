// Stand-in for UnityEngine's WaitForSecondsRealtime (Unity does not run here): waits in unscaled real (or virtual) time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_End = -1;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (m_End < 0)
                {
                    m_End = now + waitTime;
                }

                if (now < m_End)
                {
                    return true;
                }

                m_End = -1;
                return false;
            }
        }

        public override void Reset() => m_End = -1;
    }
}
