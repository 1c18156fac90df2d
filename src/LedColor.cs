namespace Matrox
{
    /// <summary>
    /// LED colors, as numbered by setled.sh -c.
    /// </summary>
    public enum LedColor
    {
        Red = 2
    }
}
