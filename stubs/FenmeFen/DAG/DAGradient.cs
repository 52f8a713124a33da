// Stand-in for FenmeFen's DAGradient (FenmeFen.DAG): a UI gradient component that keeps its gradient and angle (no drawing here).
using UnityEngine;

namespace FenmeFen.DAG
{
    public class DAGradient : MonoBehaviour
    {
        public Gradient Gradient { get; set; } = new Gradient();

        public float Angle { get; set; }
    }
}
