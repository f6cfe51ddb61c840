/*
 * Opens a serial port from the connect parameters, copying the connector's timeouts onto it and
 * forwarding the port's data event as DataReceived.
 */
using System;
using System.IO.Ports;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// A device on a serial port; the port name and baud rate come from the connect parameters
    /// (defaults COM1 and 9600)
    /// </summary>
    public class SerialDeviceConnector : DeviceConnector
    {
        private SerialPort port;

        public override bool IsConnected
        {
            get { return port != null && port.IsOpen; }
        }

        public override int BytesToRead
        {
            get { return port.BytesToRead; }
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            object portName = parameters == null ? null : parameters[ConnectParameters.SerialPortName];
            object baudRate = parameters == null ? null : parameters[ConnectParameters.BaudRate];
            // When a value is missing or the parameters are null, COM1 and 9600 baud are used.
            // Convert.ToInt32 also accepts a baud rate given as a string.
            port = new SerialPort((string)portName ?? "COM1", Convert.ToInt32(baudRate ?? 9600));
            // The timeouts are copied only here, so values changed after Connect do not reach the
            // open port.
            port.ReadTimeout = ReadTimeout;
            port.WriteTimeout = WriteTimeout;
            port.DataReceived += (sender, e) => OnDataReceived();
            port.Open();
        }

        public override void Disconnect()
        {
            // Close runs only when Connect has created a port.
            if (port != null)
                port.Close();
        }

        public override void SendMessage(byte[] message)
        {
            port.Write(message, 0, message.Length);
        }

        /// <summary>
        /// ReadByte returns an int, which is cast to byte here.
        /// </summary>
        public override byte ReceiveByte()
        {
            return (byte)port.ReadByte();
        }
    }
}
