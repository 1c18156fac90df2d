namespace Matrox
{
    /// <summary>
    /// Outcome of CanUpdate and PerformUpdate; it stays below 16, as the check exit code keeps it in
    /// its low 4 bits.
    /// </summary>
    public enum UpdateReturnState
    {
        Success = 0,
        UpdateNotRequired = 1,
        RequiresRestartToContinue = 2,
        AbortedComponentUpdateFailed = 3
    }
}
