using System;
using System.Collections.Generic;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Arguments of a serial command result
    /// </summary>
    public class SerialCommandArgs : EventArgs
    {
    }

    /// <summary>
    /// Arguments of a recognised card
    /// </summary>
    public class CardReadArgs : EventArgs
    {
    }

    /// <summary>
    /// Names the driver operation an interface member stands for
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DeviceCommandAttribute : Attribute
    {
        private readonly DeviceCommands command;

        public DeviceCommandAttribute(DeviceCommands command)
        {
            this.command = command;
        }

        public DeviceCommands Command
        {
            get { return command; }
        }
    }

    /// <summary>
    /// Tax groups of a fiscal printer
    /// </summary>
    public enum FiscalPrinterTaxGroup
    {
        A,
        B,
        C,
        D
    }

    /// <summary>
    /// How a fiscal receipt is paid
    /// </summary>
    public enum PaymentTypeMethod
    {
        Cash,
        Check,
        Imprint
    }

    /// <summary>
    /// A device error: its key and how serious it is; the key is null when there is no error
    /// </summary>
    public class ErrorState
    {
        private readonly string key;
        private readonly HardwareErrorSeverity severity;

        /// <summary>
        /// No error
        /// </summary>
        public ErrorState() : this(null, HardwareErrorSeverity.Information)
        {
        }

        public ErrorState(string key, HardwareErrorSeverity severity)
        {
            this.key = key;
            this.severity = severity;
        }

        public string Key
        {
            get { return key; }
        }

        public HardwareErrorSeverity Severity
        {
            get { return severity; }
        }
    }

    /// <summary>
    /// A device reported an error or stopped answering
    /// </summary>
    public class HardwareErrorException : Exception
    {
        private readonly ErrorState errorState;

        public HardwareErrorException(ErrorState errorState)
            : base(string.Format("Hardware error: {0} ({1})", errorState.Key, errorState.Severity))
        {
            this.errorState = errorState;
        }

        public ErrorState ErrorState
        {
            get { return errorState; }
        }
    }

    /// <summary>
    /// The device did not acknowledge a command
    /// </summary>
    public class CommandNotAcknoledgedException : Exception
    {
        public CommandNotAcknoledgedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Connection values by ConnectParameters name
    /// </summary>
    public class ConnectParametersCollection : Dictionary<string, object>
    {
        /// <summary>
        /// The value set under the name; null when none is
        /// </summary>
        public object this[ConnectParameters name]
        {
            get
            {
                object value;
                return TryGetValue(name.ToString(), out value) ? value : null;
            }
            set { this[name.ToString()] = value; }
        }
    }
}
