// STAND-IN: not a driver, and no real printer. There is no serial device on these machines, so
// this connector plays the Zeka fiscal printer at the end of the line, answering the protocol as
// ZekaPrinter's PackMessage, ReceiveMessage and UnpackMessage define it, and writing the receipts
// it "prints" to a TextWriter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AlraTix.Hardware.Drivers.StandIn
{
    public class ZekaPrinterStandIn : DeviceConnector
    {
        const byte Start = 0xAA, End = 0x0A, Retry = 0x0E, Ack = 0x06, Nack = 0x15;

        readonly Encoding enc = Encoding.GetEncoding(1251);
        readonly string serialNumber;
        readonly TextWriter paper;
        readonly Queue<byte> replies = new Queue<byte>();
        readonly List<byte> incoming = new List<byte>();
        bool connected;
        bool receiptOpen;
        int receiptNumber;
        readonly StringBuilder receipt = new StringBuilder();

        /// <param name="serialNumber">Six-character serial number the printer reports</param>
        /// <param name="paper">Where the printed receipts, feeds and cuts go</param>
        public ZekaPrinterStandIn(string serialNumber, TextWriter paper)
        {
            this.serialNumber = serialNumber;
            this.paper = paper;
        }

        public override bool IsConnected
        {
            get { return connected; }
        }

        public override int BytesToRead
        {
            get { lock (replies) return replies.Count; }
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            connected = true;
        }

        public override void Disconnect()
        {
            connected = false;
        }

        public override byte ReceiveByte()
        {
            lock (replies)
            {
                DateTime until = DateTime.Now.AddMilliseconds(ReadTimeout);
                while (replies.Count == 0)
                {
                    int left = (int)(until - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(replies, left) && replies.Count == 0)
                        throw new TimeoutException("The printer sent nothing.");
                }
                return replies.Dequeue();
            }
        }

        public override void SendMessage(byte[] message)
        {
            foreach (byte b in message)
            {
                incoming.Add(b);
                if (b != End)
                    continue;
                byte[] frame = incoming.ToArray();
                incoming.Clear();
                Answer(frame);
            }
        }

        void Answer(byte[] frame)
        {
            if (frame[0] == Ack)
                return; // the host acknowledges a notice of ours
            if (frame[0] != Start || frame.Length < 5 || !ChecksumIsGood(frame))
            {
                Reply(Frame(Nack, null));
                return;
            }
            if (frame.Length == 5 && frame[1] == 0x3F)
            {
                // serial number request: retry marker, serial number, end marker
                List<byte> serial = new List<byte> { Retry };
                serial.AddRange(enc.GetBytes(serialNumber));
                serial.Add(End);
                Reply(serial.ToArray());
                return;
            }
            if (frame.Length < 11 || enc.GetString(frame, 1, 6) != serialNumber)
            {
                Reply(Frame(Nack, null));
                return;
            }

            string args = enc.GetString(frame, 8, frame.Length - 11);
            if (!Execute((char)frame[7], args))
            {
                Reply(Frame(Nack, null));
                return;
            }
            Reply(Frame(Ack, null));
            if (frame[7] == 0x7A)
            {
                // receipt printed notice: start, address, 'c', five-digit receipt number
                Reply(Frame(Start, "c" + receiptNumber.ToString("D5")));
            }
        }

        bool Execute(char command, string args)
        {
            switch (command)
            {
                case 'a': // open fiscal receipt
                    if (receiptOpen)
                        return false;
                    receiptOpen = true;
                    receipt.Length = 0;
                    return true;
                case 'p': // goods: name(24) price(8, hundredths) VAT group(1) quantity(9, thousandths) discount(3)
                    if (!receiptOpen || args.Length != 45)
                        return false;
                    double price = Number(args.Substring(24, 8)) / 100, quantity = Number(args.Substring(33, 9)) / 1000;
                    receipt.AppendFormat(CultureInfo.InvariantCulture, "{0} {1,8:0.000} x {2,9:0.00} = {3,9:0.00}", args.Substring(0, 24), quantity, price, quantity * price).AppendLine();
                    return true;
                case 'q': // payment: amount(9, hundredths) method(1) label(6)
                    if (!receiptOpen || args.Length != 16)
                        return false;
                    receipt.AppendFormat(CultureInfo.InvariantCulture, "PAID {0} ({1}) {2,43:0.00}", args.Substring(10, 6), args[9], Number(args.Substring(0, 9)) / 100).AppendLine();
                    return true;
                case 'z': // close fiscal receipt
                    if (!receiptOpen)
                        return false;
                    receiptOpen = false;
                    receiptNumber++;
                    paper.Write("RECEIPT {0:D5} PRINTER {1}{2}{3}", receiptNumber, serialNumber, Environment.NewLine, receipt);
                    return true;
                case '+': // feed one line
                    paper.WriteLine();
                    return true;
                case ')': // cut the paper
                    paper.WriteLine("-------- cut --------");
                    return true;
                default:
                    return false;
            }
        }

        static double Number(string digits)
        {
            return double.Parse(digits, CultureInfo.InvariantCulture);
        }

        void Reply(byte[] message)
        {
            lock (replies)
            {
                foreach (byte b in message)
                    replies.Enqueue(b);
                Monitor.PulseAll(replies);
            }
            OnDataReceived();
        }

        /// <summary>
        /// marker, address, text, checksum, end marker
        /// </summary>
        byte[] Frame(byte marker, string text)
        {
            List<byte> frame = new List<byte> { marker };
            frame.AddRange(enc.GetBytes(serialNumber + text));
            int sum = 0;
            foreach (byte b in frame)
                sum ^= b;
            frame.Add((byte)(((sum >> 4) & 0x0F) + 48));
            frame.Add((byte)((sum & 0x0F) + 48));
            frame.Add(End);
            return frame.ToArray();
        }

        static bool ChecksumIsGood(byte[] frame)
        {
            int sum = 0;
            for (int i = 0; i < frame.Length - 3; i++)
                sum ^= frame[i];
            return frame[frame.Length - 3] == ((sum >> 4) & 0x0F) + 48 && frame[frame.Length - 2] == (sum & 0x0F) + 48;
        }
    }
}
