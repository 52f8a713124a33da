// Stand-in for UnityEngine.SceneManagement's LoadSceneMode (Unity does not run here).
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }
}
