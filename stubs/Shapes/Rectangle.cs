// Stand-in for the Shapes plug-in's Rectangle (Shapes): a component that only holds its place (no drawing here).
using UnityEngine;

namespace Shapes
{
    public class Rectangle : MonoBehaviour
    {
    }
}
