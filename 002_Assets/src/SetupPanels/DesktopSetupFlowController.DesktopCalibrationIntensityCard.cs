using System;
using System.Collections.Generic;
using MPUIKIT;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// One intensity level tile of the desktop calibration page (wired in the scene).
    /// </summary>
    [Serializable]
    public sealed class DesktopCalibrationIntensityCard
    {
        public Button button;
        public int level;
        public MPImageBasic cardImage;
        public GameObject selectionBorderRoot;
        public MPImageBasic selectorImage;
        public Text labelText;
        public List<Graphic> pipGraphics = new List<Graphic>();
    }
}
