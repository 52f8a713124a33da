/// <summary>
/// App theme, Dark being the default zero value.
/// </summary>
public enum ThemeState
{
    Dark,
    Light
}
