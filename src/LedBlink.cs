namespace Matrox
{
    /// <summary>
    /// LED blink modes, as numbered by setled.sh -b.
    /// </summary>
    public enum LedBlink
    {
        Solid = 0
    }
}
