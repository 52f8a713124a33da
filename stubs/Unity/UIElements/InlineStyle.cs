// Stand-in for the inline style of a UnityEngine.UIElements VisualElement (Unity does not run here): it keeps the values set.
namespace UnityEngine.UIElements
{
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Align> alignContent { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleFloat flexGrow { get; set; }
        /// <summary>
        /// Opacity starts as a set value of 1 here, while an untouched inline property in Unity
        /// reads as unset (StyleKeyword.Null) and lets the resolved style decide.
        /// </summary>
        public StyleFloat opacity { get; set; } = 1f;
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleScale scale { get; set; }
        public StyleRotate rotate { get; set; }
    }
}
