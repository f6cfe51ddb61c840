using System;
using AlraTix.Hardware.Drivers;
using AlraTix.Hardware.Drivers.StandIn;

// Prints a receipt of two goods paid in cash on the Zeka fiscal printer, here the stand-in
// printer under stubs/; what it printed is shown at the end, after the driver's own trace.
class Program
{
    static void Main()
    {
        var paper = new System.IO.StringWriter();
        var printer = new ZekaPrinter(new ZekaPrinterStandIn("ZK0042", paper));
        printer.Connect(new ConnectParametersCollection());
        printer.OpenFiscal();
        printer.AddGoods("Apples", 1.20, 3, 0, FiscalPrinterTaxGroup.B, "kg");
        printer.AddGoods("Pears", 2.50, 2, 0, FiscalPrinterTaxGroup.B, "kg");
        printer.Payment(8.60, PaymentTypeMethod.Cash);
        printer.CloseFiscal();
        printer.PaperFeed(2);
        printer.PaperCut();
        printer.Disconnect();
        Console.WriteLine();
        Console.WriteLine("Printed:");
        Console.Write(paper);
    }
}
