// Stand-in for UnityEngine's YieldInstruction (Unity does not run here): base of what a coroutine can wait for.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
