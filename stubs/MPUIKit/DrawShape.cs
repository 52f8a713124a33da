// Stand-in for MPUIKit's DrawShape enum (MPUIKIT): the shapes an MPImageBasic is drawn as.
namespace MPUIKIT
{
    public enum DrawShape
    {
        None,
        Circle,
        Rectangle
    }
}
