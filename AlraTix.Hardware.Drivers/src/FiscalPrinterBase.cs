/*
 * Declares what a fiscal printer driver provides: connecting, a receipt sequence of open, goods
 * lines, payment and close, and paper handling. Connection state is read from the Connector, and
 * Dispose disconnects.
 */
using System;
using System.Collections.Generic;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Base of the fiscal printer drivers
    /// </summary>
    public abstract class FiscalPrinterBase : DriverBase, IConnectableDevice
    {
        public bool IsConnected
        {
            // With no connector assigned, this reports false.
            get { return Connector != null && Connector.IsConnected; }
        }

        public int ReferenceCount { get; set; }

        public ErrorState LastErrorState
        {
            get { return lastErrorState; }
        }

        public abstract Dictionary<DeviceCommands, bool> SupportedCommands { get; }

        public abstract void Initialize();
        public abstract void Connect(ConnectParametersCollection parameters);
        public abstract void Disconnect();

        public abstract void OpenFiscal();
        public abstract void AddGoods(string goodsName, double price, double quantity, double extraPercent, FiscalPrinterTaxGroup taxGroup, string measUnit);
        public abstract void Payment(double amountPaid, PaymentTypeMethod paymentMethod);
        public abstract void CloseFiscal();
        public abstract void PaperFeed(int lines);
        public abstract void PaperCut();

        /// <summary>
        /// A printer whose SupportedCommands leaves GetStatus out does not support it
        /// </summary>
        public virtual void GetStatus()
        {
            // Drivers that support the status command override this method. The base version
            // throws.
            throw new NotSupportedException("GetStatus is not supported by this printer.");
        }

        /// <summary>
        /// Disconnects the printer
        /// </summary>
        public void Dispose()
        {
            // This goes through the driver's own Disconnect, so disposing works as an explicit
            // disconnect does.
            Disconnect();
        }
    }
}
