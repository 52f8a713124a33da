// Stand-in for UnityEngine's WaitForFixedUpdate (Unity does not run here): resumes after the next FixedUpdate.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
