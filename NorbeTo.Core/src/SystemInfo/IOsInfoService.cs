namespace NorbeTo.Core.SystemInfo
{
    /// <summary>
    /// Provides OS information utilities.
    /// </summary>
    public interface IOsInfoService
    {
        /// <summary>
        /// Gets the OS information string.
        /// </summary>
        /// <returns>The OS information string.</returns>
        string GetOsInfo();
    }
}
