// Stand-in for DOTween's hidden runner component: a DontDestroyOnLoad object whose Update moves the tweens on.
using UnityEngine;

namespace DG.Tweening
{
    internal sealed class DOTweenRunner : MonoBehaviour
    {
        private void Update()
        {
            DOTween.Tick(Time.deltaTime, Time.unscaledDeltaTime);
        }
    }
}
