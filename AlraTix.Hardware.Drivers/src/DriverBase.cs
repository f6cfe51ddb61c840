using System.Text;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Callback type that reports the result of a serial command from a driver.
    /// </summary>
    public delegate void SerialCommandResult(DriverBase sender, SerialCommandArgs args);

    /// <summary>
    /// Base of the device drivers: the line to the device, the last error and the text encoding
    /// the device expects.
    /// </summary>
    public abstract class DriverBase
    {
        /// <summary>
        /// Last error the device reported
        /// </summary>
        protected ErrorState lastErrorState = new ErrorState();

        /// <summary>
        /// Single-byte Cyrillic code page (Windows-1251) for text sent to the device
        /// </summary>
        protected Encoding defaultEnc = Encoding.GetEncoding(1251);

        /// <summary>
        /// The line to the device
        /// </summary>
        public DeviceConnector Connector { get; set; }
    }
}
