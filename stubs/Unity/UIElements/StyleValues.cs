// Stand-in for UnityEngine.UIElements' style value types (Unity does not run here): Length, StyleLength, StyleFloat,
// StyleColor, StyleEnum, Scale, Rotate, Angle and their conversions.
namespace UnityEngine.UIElements
{
    public enum LengthUnit
    {
        Pixel,
        Percent
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>
    /// Unity's StyleLength, StyleFloat, StyleColor, StyleEnum, StyleScale and StyleRotate also
    /// carry a StyleKeyword such as Null or Initial, but these stubs hold only a value.
    /// </summary>
    public struct StyleLength
    {
        public StyleLength(Length v) => value = v;
        public Length value { get; set; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);

        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) => value = v;
        public float value { get; set; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) => value = v;
        public Color value { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public StyleEnum(T v) => value = v;
        public T value { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct Scale
    {
        public Scale(Vector3 scale) => value = scale;
        public Vector3 value { get; set; }
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) => value = v;
        public Scale value { get; set; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    /// <summary>
    /// Unity's Angle also keeps a unit, degrees by default; this stub keeps a bare number.
    /// </summary>
    public struct Angle
    {
        public Angle(float value) => this.value = value;
        public float value { get; set; }
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Rotate
    {
        public Rotate(Angle angle) => this.angle = angle;
        public Angle angle { get; set; }
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v) => value = v;
        public Rotate value { get; set; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }
}
