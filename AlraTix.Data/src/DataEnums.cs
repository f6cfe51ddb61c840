namespace AlraTix.Data
{
    /// <summary>
    /// Sort direction
    /// </summary>
    public enum SortDirection
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// Platform the application runs on
    /// </summary>
    public enum PlatformTypes
    {
        Windows,
        Linux,
        MacOSX
    }

    /// <summary>
    /// A command run by the provider's worker thread
    /// </summary>
    public delegate void CommandWrapper();

    /// <summary>
    /// Reports the progress of a long operation
    /// </summary>
    public delegate void ProgressCallback(double percent, string message);

    /// <summary>
    /// Handles the provider's CommandExecuted event
    /// </summary>
    public delegate void DataCommandEventHandler(object sender, DataCommandEventArgs e);
}
