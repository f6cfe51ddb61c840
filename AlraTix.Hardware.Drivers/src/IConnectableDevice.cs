using System;
using System.Collections.Generic;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Base interface for any hardware
    /// interface implementation (devices that can be connected or disconnected)
    /// </summary>
    public interface IConnectableDevice : IDisposable 
    {
        /// <summary>
        /// Check if the device connection is established
        /// Does not send probe data to the device, only does softwrae check if port object is closed or not.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the number of application objects that are using an instance of this printer
        /// The printer is closed (disconnected) only when this number drops to zero 
        /// after having been released by all applications.
        /// This property is modified by the resource manager type.
        /// </summary>
        int ReferenceCount { get; set; }
        /// <summary>
        /// Gets the full error state for last device error
        /// </summary>
        ErrorState LastErrorState { get; }

        /// <summary>
        /// Get which bound commands are supported by this device
        /// </summary>
        Dictionary<DeviceCommands, bool> SupportedCommands { get; }
  
        /// <summary>
        /// Initialize will set the last error state to not error
        /// for example if the printer has previously failed
        /// </summary>
        void Initialize();

        /// <summary>
        /// Connects the device
        /// </summary>
        /// <param name="parameters"></param>
        void Connect(ConnectParametersCollection parameters);
        /// <summary>
        /// Disconnect the printer IF it has been established,
        /// otherwise silently quit without throwing exception
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Gets information about the operating status 
        /// and printing operation of the printer
        /// </summary>
        [DeviceCommand(DeviceCommands.GetStatus)]
        void GetStatus();
    }
}
