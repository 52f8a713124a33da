// Stand-in for UnityEngine's WaitForEndOfFrame (Unity does not run here): resumes after LateUpdate of the frame.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
