using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;

using AlraTix.Data;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Fiscal Printer Unit Zeka
    /// </summary>
    public class ZekaPrinter : FiscalPrinterBase
    {
        #region Constants And Enumerations

        /// <summary>
        /// Byte values the printer expects in the command field of a packed message; UnpackMessage
        /// also casts the received command character back to this type.
        /// </summary>
        protected enum CommandCodes
        {
            OpenFiscal = 0x61,
            AddGoods = 0x70,
            Total = 0x71,
            CloseFiscal = 0x7A,
            ReceiptPrinted = 0x63,
            GetSerialNumber = 0x3F,
            Acknoledgement = 0x77,
            PaperFeed = 0x2B,
            PaperCut = 0x29,
        }

        /// <summary>
        /// Applied to the connector in the constructor; a read that runs past this raises the
        /// TimeoutException that ends ReceiveMessage.
        /// </summary>
        protected const int PORT_READ_TIMEOUT = 1000;
        protected const int PORT_WRITE_TIMEOUT = 1000;

        /// <summary>
        /// Longest idle wait of the transceiver loop, so the port is checked for unsolicited data
        /// at least once a second.
        /// </summary>
        protected const int MSG_RECEIVER_POLL_WAIT = 1000; // in miliseconds

        /// <summary>
        /// The retry counter is reset by every byte that arrives, so this caps consecutive failed
        /// reads, not the message length.
        /// </summary>
        protected const int MSG_RECEIVE_RETRIES = 10;
        protected const int MSG_RECEIVE_RETRY_WAIT = 500; // in miliseconds

        protected const int MSG_SEND_RETRIES = 10;
        protected const int MSG_SEND_RETRY_WAIT = 50; // in miliseconds

        /// <summary>
        /// CloseFiscal waits at most this long for the "receipt printed" notice and then returns
        /// whether or not it came.
        /// </summary>
        protected const int RECEIPT_GENERATE_WAIT = 10000; // in miliseconds

        /// <summary>
        /// Upper bound on how long a caller blocks in QueueMessage for the transceiver thread to
        /// finish sending.
        /// </summary>
        protected const int MSG_SEND_TIMEOUT = 1000000; // in miliseconds

        #endregion

        #region Protected Fields

        /// <summary>
        /// Set by UnpackMessage; only meaningful right after a message was unpacked.
        /// </summary>
        protected CommandCodes receivedCommand;

        #endregion

        #region Private Fields & Methods

        /// <summary>
        /// Logical address sent in every message except the serial number request; always exactly
        /// logicalAddressLength characters after UseSerialNumber.
        /// </summary>
        string serialNumber;

        System.Threading.Thread messageTransceiver;

        private Dictionary<DeviceCommands, bool> supportedCommands;
        /// <summary>
        /// Built once on first access; only the four receipt commands are reported as supported.
        /// </summary>
        public override Dictionary<DeviceCommands, bool> SupportedCommands
        {
            get
            {
                if (supportedCommands == null)
                {
                    supportedCommands = new Dictionary<DeviceCommands, bool>();

                    supportedCommands.Add(DeviceCommands.OpenFiscal, true);
                    supportedCommands.Add(DeviceCommands.AddGoods, true);
                    supportedCommands.Add(DeviceCommands.Total, true);
                    supportedCommands.Add(DeviceCommands.CloseFiscal, true);
                }

                return supportedCommands;
            }
        }

        #endregion

        #region IDeviceController Members

        private System.Exception lastException;

        #endregion

        public ZekaPrinter()
            : this(new SerialDeviceConnector())
        {
        }
        #region Procted Members

        /// <summary>
        /// Byte that starts the control message
        /// </summary>
        protected byte markerStart = 0xAA;
        /// <summary>
        /// Byte that ends the control message
        /// </summary>
        protected byte markerEnd = 0x0A;
        /// <summary>
        /// Byte that signals that  the control message should be repeated
        /// </summary>
        protected byte markerRetry = 0x0E;
        /// <summary>
        /// Byte that signals that  the control message is acknoledged
        /// </summary>
        protected byte markerACK = 0x06;
        /// <summary>
        /// Byte that signals that there is problem 
        /// during the execution of the message command
        /// </summary>
        protected byte markerNACK = 0x15;
        /// <summary>
        /// Length of the logical address field 
        /// defined in the published printer protocol
        /// </summary>
        protected int logicalAddressLength = 6;
        /// <summary>
        /// Last received message unmodified, with all markers
        /// </summary>
        protected byte[] receivedMessage = null;
        /// <summary>
        /// Last received message arguments
        /// This includes odinary bytes without paddings (0x11, 0xAA, 0xBB)
        /// </summary>
        protected byte[] receivedArguments = null;
        /// <summary>
        /// Structure that holds a single message 
        /// that will be dispatched to the interactive printer
        /// </summary>
        protected class ZekaMessage
        {
            private byte command;
            public byte Command
            {
                get { return command; }
                set { command = value; }
            }

            private IEnumerable<byte> commandArgs;
            public IEnumerable<byte> CommandArgs
            {
                get { return commandArgs; }
                set { commandArgs = value; }
            }

            public ZekaMessage(byte command, IEnumerable<byte> commandArgs)
            {
                this.commandArgs = commandArgs;
                this.command = command;
            }
        };
        /// <summary>
        /// Queue of messages that are pending dispatched to the interactive printer
        /// </summary>
        protected Queue<ZekaMessage> sendQueue = new Queue<ZekaMessage>();

        /// <summary>
        /// Event that is signaled when there is new messag
        /// to dispatch or new data is received from the printer
        /// </summary>
        private readonly System.Threading.AutoResetEvent communicationEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Event that is signaled when message has been
        /// sent to the printer
        /// </summary>
        private readonly System.Threading.AutoResetEvent messageSentEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Event that is sgnaled when "Receipt printed" message 
        /// is received from the printer
        /// </summary>
        private readonly System.Threading.AutoResetEvent receiptGenerated = new System.Threading.AutoResetEvent(false);

        #endregion

        #region Constructor

        /// <summary>
        /// The DataReceived handler only wakes the transceiver thread; all reading happens on that
        /// thread.
        /// </summary>
        public ZekaPrinter(DeviceConnector connector)
        {
            Connector = connector;
            Connector.ReadTimeout = PORT_READ_TIMEOUT;
            Connector.WriteTimeout = PORT_WRITE_TIMEOUT;

            Connector.DataReceived += new EventHandler(port_DataReceived);
        }

        #endregion

        #region IFiscalPrinterController Members

        public override void Initialize()
        {
            lastErrorState = new ErrorState(); // set no error

            // poll serial number to check that printer is responding
            string serial = GetSerialNumber();
            // Must run before any other command, because PackMessage inserts serialNumber as the
            // address field.
            UseSerialNumber(serial);
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            try
            {
                // connect port by specifications in parameters
                if (!Connector.IsConnected) Connector.Connect(parameters);

                // check if the messageTransceiver thread is not created
                // and create it
                if (messageTransceiver == null)
                {
                    // start message sender
                    messageTransceiver = new System.Threading.Thread(MessageTransceiver);
                    // Started before Initialize, since Initialize queues a message and blocks
                    // until this thread sends it.
                    messageTransceiver.Start();
                }

                // check if printer responds, initialize it if yes
                Initialize();
            }
            catch (System.UnauthorizedAccessException)
            {
                throw new HardwareErrorException(new ErrorState("BadSerialPort", HardwareErrorSeverity.Error));
            }
            catch (System.IO.IOException)
            {
                throw new HardwareErrorException(new ErrorState("BadSerialPort", HardwareErrorSeverity.Error));
            }

        }
        public override void Disconnect()
        {
            if (Connector != null && Connector.IsConnected)
                Connector.Disconnect();

            // stop message sender thread
            if (messageTransceiver != null)
            {
                // Thread.Abort ends the loop; the finally block in MessageTransceiver logs the
                // exit.
                messageTransceiver.Abort();
                messageTransceiver = null;
            }
        }

        #endregion

        #region IFiscalPrinterDevice Members

        public override void OpenFiscal()
        {
            QueueMessage(CommandCodes.OpenFiscal, new byte[0]);
        }

        public override void AddGoods(string goodsName, double price, double quantity, double extraPercent, FiscalPrinterTaxGroup taxGroup, string measUnit)
        {
            var cmdArgs = new List<byte>();

            // name
            if (goodsName.Length > 24)
                goodsName = goodsName.Substring(0, 24);
            else if (goodsName.Length < 24)
                goodsName = goodsName.PadRight(24, ' ');
            cmdArgs.AddRange(defaultEnc.GetBytes(goodsName.ToUpper()));

            // price
            if (extraPercent != 0)
                price += price * extraPercent / 100;
            if (price > 999999)
                price = 999999;
            // Price goes in as an 8 digit count of hundredths, e.g. 12.5 becomes "00001250".
            price = Math.Round(price * 100);
            string priceStr = ((int)price).ToString("D8");
            cmdArgs.AddRange(defaultEnc.GetBytes(priceStr));

            // vat rate
            cmdArgs.AddRange(defaultEnc.GetBytes("2")); // enforce VAT Rate B

            // quantity
            if (quantity > 999999)
                quantity = 999999;
            // Quantity goes in as a 9 digit count of thousandths, e.g. 1.5 becomes "000001500".
            quantity = Math.Round(quantity * 1000);
            string quantityStr = ((int)quantity).ToString("D9");
            cmdArgs.AddRange(defaultEnc.GetBytes(quantityStr));

            // discount percent
            cmdArgs.AddRange(defaultEnc.GetBytes("100"));

            QueueMessage(CommandCodes.AddGoods, cmdArgs.ToArray());
        }
        public override void Payment(double amountPaid, PaymentTypeMethod paymentMethod)
        {
            var cmdArgs = new List<byte>();

            // total payment amount, as a 9 digit count of hundredths, e.g. 12.5 becomes "000001250"
            cmdArgs.AddRange(defaultEnc.GetBytes(((int)Math.Round(amountPaid * 100)).ToString("D9")));

            // Each payment method sends a one digit code followed by a six character label.
            switch (paymentMethod)
            {
                case PaymentTypeMethod.Cash:
                    cmdArgs.AddRange(defaultEnc.GetBytes("0"));
                    cmdArgs.AddRange(defaultEnc.GetBytes("В БРОЙ"));
                    break;
                case PaymentTypeMethod.Check:
                    cmdArgs.AddRange(defaultEnc.GetBytes("1"));
                    cmdArgs.AddRange(defaultEnc.GetBytes("СМЕТКА"));
                    break;
                case PaymentTypeMethod.Imprint:
                    cmdArgs.AddRange(defaultEnc.GetBytes("2"));
                    cmdArgs.AddRange(defaultEnc.GetBytes("КАРТА "));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("paymentMethod");
            }

            QueueMessage(CommandCodes.Total, cmdArgs.ToArray());
        }

        public override void CloseFiscal()
        {
            QueueMessage(CommandCodes.CloseFiscal, new byte[0]);
            // Returns after RECEIPT_GENERATE_WAIT even if the printer never reported the receipt
            // as printed.
            receiptGenerated.WaitOne(RECEIPT_GENERATE_WAIT, false);
        }
        public override void PaperFeed(int lines)
        {
            // One feed command is queued per line, and each is sent and acknowledged before the
            // next is queued.
            for (int i = 0; i < lines; i++)
                QueueMessage(CommandCodes.PaperFeed, new byte[0]);
        }
        public override void PaperCut()
        {
            QueueMessage(CommandCodes.PaperCut, new byte[0]);
        }

        #endregion

        #region Serial Number Methods

        private string GetSerialNumber()
        {
            QueueMessage(CommandCodes.GetSerialNumber, new byte[0]);
            // receivedMessage is the reply stored by SendMessage on the transceiver thread before
            // it signalled completion.
            UnpackMessage(receivedMessage);
            return new String(defaultEnc.GetChars(receivedArguments));
        }
        private void UseSerialNumber(string serial)
        {
            serialNumber = serial;
            // The address is forced to logicalAddressLength characters: cut if longer, padded with
            // '0' if shorter.
            if (serialNumber.Length > logicalAddressLength)
                serialNumber = serialNumber.Substring(0, logicalAddressLength);
            else
                if (serialNumber.Length < logicalAddressLength)
                    serialNumber = serialNumber.PadRight(logicalAddressLength, '0');
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Construct message and queue it for dispatch
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandArgs"></param>
        private void QueueMessage(CommandCodes command, IEnumerable<byte> commandArgs)
        {
            QueueMessage((byte)command, commandArgs);
        }
        /// <summary>
        /// Construct message and queue it for dispatch
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandArgs"></param>
        private void QueueMessage(byte command, IEnumerable<byte> commandArgs)
        {
            // Cleared so that only an error raised while sending this message is rethrown to the
            // caller.
            lastException = null;

            // enqueue message
            messageSentEvent.Reset();
            lock (sendQueue) sendQueue.Enqueue(new ZekaMessage(command, commandArgs));
            communicationEvent.Set();

            // A timeout counts as a disconnect only if the transceiver thread stored no error of
            // its own.
            if (!messageSentEvent.WaitOne(MSG_SEND_TIMEOUT, false))
                if (lastException == null)
                    throw new HardwareErrorException(new ErrorState("FiscalPrinterDisconnected", HardwareErrorSeverity.Error));
            if (lastException != null) throw lastException;
        }
        /// <summary>
        /// Construct message in the required format understood by the printer
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandArgs"></param>
        /// <returns></returns>
        private byte[] PackMessage(byte command, IEnumerable<byte> commandArgs)
        {
            var message = new List<byte>();

            // add start marker or acknowledgement marker
            if (command == (byte)CommandCodes.Acknoledgement)
            {
                // An acknowledgement starts with the ACK byte and carries only the address, with
                // no command or arguments.
                message.Add(markerACK);
            }
            else
            {
                message.Add(markerStart);
            }

            // check command to see what kind of message to be constructed
            if (command != (byte)CommandCodes.GetSerialNumber)
                message.AddRange(defaultEnc.GetBytes(serialNumber)); // add logical address field

            // other than acknoledgement command - add command and arguments
            if (command != (byte)CommandCodes.Acknoledgement)
            {
                // add command code
                message.Add(command);
                // add command args
                message.AddRange(commandArgs);
            }

            // add checksum field
            int bccSum = 0;
            // XOR of every byte so far, start marker included, written as two characters '0' plus
            // each nibble; e.g. 0x3C becomes '3' then '<'.
            for (int i = 0; i < message.Count; i++)
                bccSum ^= message[i];
            message.Add((byte)(((bccSum >> 4) & 0x0F) + 48));
            message.Add((byte)((bccSum & 0x0F) + 48));

            // add terminate marker
            message.Add(markerEnd);

            // return constructed message
            return message.ToArray();
        }
        /// <summary>
        /// Sends the command message and checks that command has been acknoledged 
        /// (works in reference mode by reposting the message until command has been acknoledged)
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandArgs"></param>
        private void SendMessage(CommandCodes command, IEnumerable<byte> commandArgs)
        {
            SendMessage((byte)command, commandArgs);
        }
        /// <summary>
        /// Sends the command message and checks that command has been acknoledged 
        /// (works in reference mode by reposting the message until command has been acknoledged)
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandArgs"></param>
        private void SendMessage(byte command, IEnumerable<byte> commandArgs)
        {
            // construct message ready to be sent to the printer
            byte[] message = PackMessage(command, commandArgs);

            bool printerProblem = false;

            for (int tryCount = 0; tryCount < MSG_SEND_RETRIES; tryCount++)
            {
                // dispatch message
                try
                {
                    // A write timeout is not fatal here; the attempt counts as failed when no
                    // reply is read.
                    Connector.SendMessage(message);
                }
                catch (TimeoutException)
                {
                }

                // acknoledge message does not need the printer to respond
                // otherwise it will create a infinite loop between host and printer
                if (command == (byte)CommandCodes.Acknoledgement) return;

                // create structured array with received bytes of the message
                try
                {
                    receivedMessage = ReceiveMessage();
                    // A retry marker is taken as success, because the printer answers the serial
                    // number request with a message that starts with it.
                    if (receivedMessage[0] == markerACK || receivedMessage[0] == markerRetry)
                        return; // OK continue.
                    else printerProblem = receivedMessage[0] == markerNACK;
                }
                catch (CommandNotAcknoledgedException) { }

                Thread.Sleep(MSG_SEND_RETRY_WAIT);
            }

            // there is no response to our message -> error
            if (printerProblem)
                throw new HardwareErrorException(new ErrorState("CmdNotAllowed", HardwareErrorSeverity.Error));
            else
                throw new HardwareErrorException(new ErrorState("FiscalPrinterDisconnected", HardwareErrorSeverity.Error));
        }

        #endregion

        #region Message Receiver Events

        /// <summary>
        /// Posted when the data is recieved by the port
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void port_DataReceived(object sender, EventArgs e)
        {
            communicationEvent.Set();
        }

        /// <summary>
        /// Sends queued messages in response to the message queue event 
        /// and processes received data in response to the port data received event
        /// </summary>
        private void MessageTransceiver()
        {
            try
            {
                bool sendingMessage = false;

                while (true)
                {
                    try
                    {
                        // idle wait till we are not notified for
                        // a new message in the send queue
                        communicationEvent.WaitOne(MSG_RECEIVER_POLL_WAIT, false);
                        // The whole queue is sent before incoming data is read, and each caller is
                        // released only after its own message is acknowledged.
                        while (sendQueue.Count > 0)
                        {
                            // dequeue message to be sent
                            ZekaMessage message;
                            lock (sendQueue) message = sendQueue.Dequeue();
                            // Tells the catch below whether a caller is waiting, so a send failure
                            // still releases that caller.
                            sendingMessage = true;
                            SendMessage(message.Command, message.CommandArgs);
                            sendingMessage = false;
                            // throw event that message have been sent
                            messageSentEvent.Set();
                        }

                        Console.WriteLine("> {0} MessageTransceiver activated", DateTime.Now.ToString("hh:mm:ss"));

                        if (Connector.BytesToRead == 0)
                        {
                            // nothing to do
                            continue;
                        }

                        try
                        {
                            byte[] message = this.ReceiveMessage();
                            UnpackMessage(message);
                            switch (receivedCommand)
                            {
                                // There is a new document printed in the memory 
                                // so we are notified so that actions that 
                                // are waiting till the document is printed can continue
                                case CommandCodes.ReceiptPrinted:
                                    // Acknowledges the notice so the printer stops repeating it,
                                    // then releases CloseFiscal.
                                    SendMessage(CommandCodes.Acknoledgement, new byte[0]);
                                    receiptGenerated.Set();
                                    break;
                                default:
                                    // unknown command received from printer
                                    break;
                            }
                        }
                        catch (CommandNotAcknoledgedException)
                        {
                            // we ignore messages that are not acknoledged
                        }
                    }
                    catch (HardwareErrorException exc)
                    {
                        // store exception for the waiting caller
                        lastException = exc;
                        // release the caller waiting for the message to be sent
                        if (sendingMessage) messageSentEvent.Set();
                    }
                }
            }
            finally
            { 
                // when aborting thread quits
                Console.WriteLine("> {0} MessageTransceiver exiting", DateTime.Now.ToString("hh:mm:ss"));
            }
        }


        /// <summary>
        /// Reads a message from port and pas it to the queue
        /// </summary>
        /// <returns></returns>
        private byte[] ReceiveMessage()
        {
            var resultMessage = new List<byte>();

            Console.WriteLine("> {0} ReceiveMesssage started", DateTime.Now.ToString("hh:mm:ss"));

            int retry = 0;
            while (retry < MSG_RECEIVE_RETRIES)
            {
                try
                {
                    byte b = Connector.ReceiveByte();
                    Console.Write(String.Format(" 0x{0}", b.ToString("X2")));
                    retry = 0;

                    // Bytes before a start, retry, ACK or NACK marker are dropped; once a message
                    // has started, every byte is kept.
                    if (resultMessage.Count > 0 || b == markerStart || b == markerRetry || b == markerACK || b == markerNACK)
                        resultMessage.Add(b);

                    if (b == markerEnd)
                    {
                        // end marker means that message is received
                        break;
                    }

                }
                catch (TimeoutException)
                {
                    // device has stopped sending data and have not sent terminate marker
                    // so we should break
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(MSG_RECEIVE_RETRY_WAIT);
                }

                retry++;
            }

            // Nothing recognisable arrived, so the caller either retries or ignores the message.
            if (resultMessage.Count == 0)
            {
                // We haven't received anything so exit
                throw new CommandNotAcknoledgedException("Unable to receive acknoledgement from printer");
            }

            return resultMessage.ToArray();
        }

        private void UnpackMessage(byte[] data)
        {
            var args = new List<byte>();

            if (data == null || data.Length == 0)
            {
                // no data received
            }
            else if (data[0] == this.markerStart)
            {
                // printer responding with command and arguments; a message that a read timeout
                // cut short before its command is ignored, as one not acknowledged
                if (data.Length < 8)
                    throw new CommandNotAcknoledgedException("Incomplete message received from printer");
                receivedCommand = (CommandCodes)defaultEnc.GetChars(data, 7, 1)[0];
                if (receivedCommand == CommandCodes.ReceiptPrinted)
                {
                    // get receipt number, as much of it as arrived
                    for (int i = 8; i < 13 && i < data.Length; i++)
                        args.Add(data[i]);
                }
            }
            else if (data[0] == this.markerRetry)
            {
                // A reply that starts with the retry marker is read as a serial number reply: the
                // 6 bytes after the marker.
                receivedCommand = CommandCodes.GetSerialNumber;
                // get serial number
                for (int i = 1; i < 7; i++)
                    args.Add(data[i]);
            }
            receivedArguments = args.ToArray();
        }

        #endregion
    }
}
