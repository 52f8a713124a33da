// Stand-in for UnityEngine.UIElements' style and element enums (Unity does not run here).
namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    public enum FlexDirection
    {
        Column,
        ColumnReverse,
        Row,
        RowReverse
    }

    public enum Wrap
    {
        NoWrap,
        Wrap,
        WrapReverse
    }

    public enum Justify
    {
        FlexStart,
        Center,
        FlexEnd,
        SpaceBetween,
        SpaceAround,
        SpaceEvenly
    }

    public enum Align
    {
        Auto,
        FlexStart,
        Center,
        FlexEnd,
        Stretch
    }

    public enum PickingMode
    {
        Position,
        Ignore
    }

    public enum ScrollViewMode
    {
        Vertical,
        Horizontal,
        VerticalAndHorizontal
    }
}
