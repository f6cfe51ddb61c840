using System;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// The line to a device: sends bytes and reads the bytes that come back
    /// </summary>
    public abstract class DeviceConnector
    {
        /// <summary>
        /// Longest wait for a byte, in milliseconds
        /// </summary>
        public int ReadTimeout { get; set; }

        /// <summary>
        /// Longest wait for a write, in milliseconds
        /// </summary>
        public int WriteTimeout { get; set; }

        /// <summary>
        /// Raised when the device has sent data
        /// </summary>
        public event EventHandler DataReceived;

        public abstract bool IsConnected { get; }

        /// <summary>
        /// Number of received bytes not read yet
        /// </summary>
        public abstract int BytesToRead { get; }

        public abstract void Connect(ConnectParametersCollection parameters);
        public abstract void Disconnect();
        public abstract void SendMessage(byte[] message);

        /// <summary>
        /// The next received byte; TimeoutException when none comes within ReadTimeout
        /// </summary>
        public abstract byte ReceiveByte();

        protected void OnDataReceived()
        {
            EventHandler handler = DataReceived;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
