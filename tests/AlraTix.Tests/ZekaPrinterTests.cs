/*
 * Drives ZekaPrinter through three connectors: ZekaPrinterStandIn, which writes what it prints to
 * a StringWriter; a connector that never answers; and one that can send a message cut short by a
 * timeout. The printed text is compared with the expected receipt lines, and failures are checked
 * through the HardwareErrorException error key. Each test calls Disconnect in finally so that the
 * printer's messageTransceiver thread, read by reflection, stops.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AlraTix.Hardware.Drivers;
using AlraTix.Hardware.Drivers.StandIn;
using Xunit;

public class ZekaPrinterTests
{
    /// <summary>
    /// A printer at the end of the line that never answers
    /// </summary>
    class SilentConnector : DeviceConnector
    {
        bool connected;
        public override bool IsConnected { get { return connected; } }
        public override int BytesToRead { get { return 0; } }
        public override void Connect(ConnectParametersCollection parameters) { connected = true; }
        public override void Disconnect() { connected = false; }
        public override void SendMessage(byte[] message) { }
        /// <summary>
        /// Every read times out, so the printer never receives an answer.
        /// </summary>
        public override byte ReceiveByte() { throw new TimeoutException(); }
    }

    /// <summary>
    /// The stand-in printer, but it can send the start of a message that a read timeout cuts short
    /// </summary>
    class CutShortStandIn : ZekaPrinterStandIn
    {
        /// <summary>
        /// The test thread fills this queue while ReceiveByte empties it, so it must be safe for
        /// concurrent use.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<int> cutShort = new System.Collections.Concurrent.ConcurrentQueue<int>();
        public CutShortStandIn(StringWriter paper) : base("ZK0042", paper) { }
        public bool Sending { get { return !cutShort.IsEmpty; } }
        /// <summary>
        /// Queued bytes are reported first, and the base printer's bytes only once the queue is
        /// empty.
        /// </summary>
        public override int BytesToRead { get { return cutShort.IsEmpty ? base.BytesToRead : cutShort.Count; } }

        public void SendCutShortMessage()
        {
            // The -1 entry marks where ReceiveByte throws a TimeoutException, so the bytes before
            // it form an unfinished message.
            foreach (int b in new[] { 0xAA, 'Z', 'K', -1 })
                cutShort.Enqueue(b);
            // Signals the printer that data is waiting so it starts reading the queued bytes.
            OnDataReceived();
        }

        public override byte ReceiveByte()
        {
            int b;
            if (!cutShort.TryDequeue(out b))
                return base.ReceiveByte();
            if (b < 0)
                throw new TimeoutException();
            return (byte)b;
        }
    }

    static ZekaPrinter Connect(StringWriter paper)
    {
        var printer = new ZekaPrinter(new ZekaPrinterStandIn("ZK0042", paper));
        printer.Connect(new ConnectParametersCollection());
        return printer;
    }

    [Fact]
    public void PrintsAReceiptAndFeedsAndCutsThePaper()
    {
        var paper = new StringWriter();
        var printer = Connect(paper);
        try
        {
            Assert.True(printer.IsConnected);
            // The keys are listed in the order SupportedCommands gives them.
            Assert.Equal("OpenFiscal AddGoods Total CloseFiscal", string.Join(" ", printer.SupportedCommands.Keys));

            printer.OpenFiscal();
            // On paper the name is upper-cased and cut to 24 characters, and the line reads 3.000
            // x 1.20 = 3.60.
            printer.AddGoods("Apples from the northern orchard", 1.2, 3, 0, FiscalPrinterTaxGroup.B, "kg");
            // With the fourth argument 25, the price 2 prints as 2.50, so the line comes to 1.5 x
            // 2.50 = 3.75 and the receipt total is 3.60 + 3.75 = 7.35.
            printer.AddGoods("Pears", 2, 1.5, 25, FiscalPrinterTaxGroup.B, "kg");
            printer.Payment(7.35, PaymentTypeMethod.Cash);
            var watch = Stopwatch.StartNew();
            printer.CloseFiscal();
            // Closing the receipt must finish within 5 seconds.
            Assert.True(watch.ElapsedMilliseconds < 5000);
            // Feeding 3 lines prints three empty lines before the cut mark.
            printer.PaperFeed(3);
            printer.PaperCut();

            string nl = Environment.NewLine;
            Assert.Equal(
                "RECEIPT 00001 PRINTER ZK0042" + nl +
                "APPLES FROM THE NORTHERN    3.000 x      1.20 =      3.60" + nl +
                "PEARS                       1.500 x      2.50 =      3.75" + nl +
                "PAID В БРОЙ (0)                                        7.35" + nl +
                nl + nl + nl + "-------- cut --------" + nl, paper.ToString());
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void EachPaymentMethodSendsItsCodeAndTheAmount()
    {
        var paper = new StringWriter();
        var printer = Connect(paper);
        try
        {
            foreach (PaymentTypeMethod method in new[] { PaymentTypeMethod.Check, PaymentTypeMethod.Imprint })
            {
                printer.OpenFiscal();
                printer.Payment(12.5, method);
                printer.CloseFiscal();
            }
        }
        finally
        {
            printer.Disconnect();
        }
        Assert.Contains("PAID СМЕТКА (1)                                       12.50", paper.ToString());
        Assert.Contains("PAID КАРТА  (2)                                       12.50", paper.ToString());
        // The receipt number goes up with each receipt, so the second one is 00002.
        Assert.Contains("RECEIPT 00002", paper.ToString());
    }

    [Fact]
    public void AMessageCutShortByATimeoutIsIgnoredAndPrintingGoesOn()
    {
        var paper = new StringWriter();
        var standIn = new CutShortStandIn(paper);
        var printer = new ZekaPrinter(standIn);
        try
        {
            printer.Connect(new ConnectParametersCollection());
            standIn.SendCutShortMessage();
            // Waits until the printer has read every queued byte, including the one that times
            // out.
            while (standIn.Sending)
                Thread.Sleep(10);
            // Gives the transceiver time to handle the timeout before the test checks that it is
            // still running.
            Thread.Sleep(200);
            var transceiver = (Thread)typeof(ZekaPrinter).GetField("messageTransceiver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(printer);
            Assert.True(transceiver.IsAlive);
            printer.PaperCut();
            // Nothing from the cut-short message was printed, and later commands still work.
            Assert.Equal("-------- cut --------" + Environment.NewLine, paper.ToString());
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void ACommandThePrinterRefusesEndsInCmdNotAllowed()
    {
        var printer = Connect(new StringWriter());
        try
        {
            // Adding goods with no receipt open is refused, and the refusal comes back as
            // CmdNotAllowed.
            var error = Assert.Throws<HardwareErrorException>(() => printer.AddGoods("Apples", 1, 1, 0, FiscalPrinterTaxGroup.B, "kg"));
            Assert.Equal("CmdNotAllowed", error.ErrorState.Key);
            Assert.Contains("CmdNotAllowed", error.Message);
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void APrinterThatNeverAnswersEndsInFiscalPrinterDisconnected()
    {
        var printer = new ZekaPrinter(new SilentConnector());
        try
        {
            // Connect fails when every read times out, and the failure is reported as
            // FiscalPrinterDisconnected.
            var error = Assert.Throws<HardwareErrorException>(() => printer.Connect(new ConnectParametersCollection()));
            Assert.Equal("FiscalPrinterDisconnected", error.ErrorState.Key);
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void DisconnectStopsTheTransceiverThread()
    {
        var printer = Connect(new StringWriter());
        var transceiver = (Thread)typeof(ZekaPrinter).GetField("messageTransceiver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(printer);
        Assert.True(transceiver.IsAlive);
        printer.Disconnect();
        // Join returns true only if the transceiver thread ends within 5 seconds of Disconnect.
        Assert.True(transceiver.Join(5000));
        Assert.False(printer.IsConnected);
    }
}
