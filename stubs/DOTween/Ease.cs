// Stand-in for DOTween's Ease and RotateMode enums (DG.Tweening) and the curves behind the eases.
using System;

namespace DG.Tweening
{
    /// <summary>
    /// Only seven of DOTween's eases exist here, so their integer values differ from DOTween's,
    /// where InSine follows Linear.
    /// </summary>
    public enum Ease
    {
        Unset,
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
        InCirc,
        OutBack
    }

    public enum RotateMode
    {
        Fast,
        FastBeyond360
    }

    internal static class EaseMath
    {
        private const float BackOvershoot = 1.70158f;

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InQuad:
                    return t * t;
                case Ease.InOutQuad:
                    return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCirc:
                    return 1f - (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
                case Ease.OutBack:
                    float u = t - 1f;
                    return u * u * ((BackOvershoot + 1f) * u + BackOvershoot) + 1f;
                default:
                    return t * (2f - t);
            }
        }
    }
}
