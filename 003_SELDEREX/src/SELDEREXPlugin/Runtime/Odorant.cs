using SELDEREX.Data;
using UnityEngine;

namespace SELDEREX.Components
{
    /// <summary>Base of a component that plays one OdorAsset through OdorantManager.</summary>
    public class Odorant : MonoBehaviour
    {
        public OdorAsset odorAsset;
        public OdorantCommand OdorantCommand;
        public byte Intensity = 255;
    }
}
