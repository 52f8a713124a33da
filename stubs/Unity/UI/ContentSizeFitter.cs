// Stand-in for UnityEngine.UI's ContentSizeFitter (Unity does not run here): settings only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        /// <summary>
        /// This is empty here; Unity resizes the rect to fit its content.
        /// </summary>
        public virtual void SetLayoutHorizontal()
        {
        }

        public virtual void SetLayoutVertical()
        {
        }
    }
}
