namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Callback type that reports the result of a serial command from a driver.
    /// </summary>
    public delegate void SerialCommandResult(DriverBase sender, SerialCommandArgs args);
}
