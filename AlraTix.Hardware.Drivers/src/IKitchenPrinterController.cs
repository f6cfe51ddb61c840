using System;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Defines a serial kitchen printer type device (AREP or Emedi types)
    /// </summary>
    public interface IKitchenPrinterController : IConnectableDevice, IDisposable
    {
        /// <summary>
        /// Number of text characters that fit on one printed line.
        /// </summary>
        int TextCharsPerLine { get; }

        /// <summary>
        /// Prints free text, ends the document
        /// </summary>
        /// <param name="text"></param>
        [DeviceCommand(DeviceCommands.PrintFreeText)]
        void PrintFreeText(string text);
        /// <summary>
        /// Paper feed command
        /// </summary>
        [DeviceCommand(DeviceCommands.PaperFeed)]
        void PaperFeed();
        /// <summary>
        /// Issue paper cut commands
        /// </summary>
        [DeviceCommand(DeviceCommands.PaperCut)]
        void PaperCut();
    }
}
