// Stand-in for UnityEngine's WaitForSeconds (Unity does not run here): waits in scaled time.
namespace UnityEngine
{
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }
}
