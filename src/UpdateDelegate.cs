namespace Matrox
{
    /// <summary>
    /// Receives each progress message; a percent below 0 means the message carries no percent.
    /// </summary>
    public delegate void UpdateDelegate(int percentComplete, string message);
}
