namespace Matrox
{
    /// <summary>
    /// State written to register 0x1EFC, ORed with a percent from 0 to 100.
    /// </summary>
    public enum UpdateRegisterState
    {
        Updating = 0x100,
        Rebooting = 0x200,
        UpdateComplete = 0x300,
        UpdateFailed = 0x400
    }
}
