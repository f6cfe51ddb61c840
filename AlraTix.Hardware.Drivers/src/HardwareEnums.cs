using System;

namespace AlraTix.Hardware.Drivers
{
    /// <summary>
    /// Barcode formats a printer driver may be asked to print.
    /// </summary>
    public enum BarcodeType
    {
        /// <summary>
        /// European article numbering format with 8 digits
        /// </summary>
        EAN8,
        /// <summary>
        /// Universal article numbering format with 12 digits
        /// </summary>
        UPCA,
        /// <summary>
        /// European article numbering format with 13 digits
        /// Public API may not know if fiscal printer driver has
        /// different implementation for supported barcodes
        /// </summary>
        EAN13
    }

    /// <summary>
    /// Predefined connection parameter names for connecting to printer
    /// Used for convenience
    /// </summary>
    public enum ConnectParameters
    {
        /// <summary>
        /// COM Port name for this device (Type: string, Default: COM1)
        /// </summary>
        SerialPortName,
        /// <summary>
        /// COM Port baud rate for this device (Type: int, Default: 9600)
        /// </summary>
        BaudRate,
        /// <summary>
        /// Network server name for this device (Type: string, Default: localhost)
        /// </summary>
        NetworkAddress,
        /// <summary>
        /// Network port name for this device (Type: short, Default: 9100)
        /// </summary>
        NetworkPort,
        /// <summary>
        /// Operator logical address 
        /// (interactive printers only)
        /// </summary>
        LogicalAddress,
        /// <summary>
        /// Operator password
        /// (Type: integer)
        /// </summary>
        Password,
        /// <summary>
        /// Encoding page that will be used nor printer
        /// </summary>
        Encoding
    }

    /// <summary>
    /// Kinds of daily report a fiscal printer can be asked to print.
    /// </summary>
    public enum DailyReportType
    {
        /// <summary>
        /// Daily Z report type
        /// </summary>
        Z,
        /// <summary>
        /// THe X report type
        /// </summary>
        X,
        /// <summary>
        /// Report accross electronic jorunal
        /// </summary>
        EJ
    }

    /// <summary>
    /// Names of driver operations; interface members are tagged with them through DeviceCommand
    /// attributes and SupportedCommands reports them per device.
    /// </summary>
    public enum DeviceCommands
    {
        SetDateTime,
        SetVATRates,
        SetFooterText,
        SetPrintingOptions,
        SetGraphicalLogo,
        SetAutoPaperCut,
        SetZeroRegisterPrint,
        SetJournalPrintSpeed,
        SetReceiptEndFeed,
        SetBufferedPrint,
        SetPrintContrast,
        SetBarcodeHeight,

        GetHeaderText,
        GetFooterText,
        GetPrintingOptions,
        GetGraphicalLogo,
        GetAutoPaperCut,
        GetZeroRegisterPrint,
        GetJournalPrintSpeed,
        GetReceiptEndFeed,
        GetBufferedPrint,
        GetPrintContrast,
        GetBarcodeHeight,

        SetGraphicalLogoBitmap,
        SetTextField,
        GetTextField,
        SetPaymentName,
        GetPaymentName,

        OpenNonFiscal,
        PrintTextNonFiscal,
        CloseNonFiscal,

        OpenFiscal,
        AddGoods,
        Subtotal,
        Total,
        CloseFiscal,
        CancelFiscalOperation,
        PrintTextFiscal,
        PaperFeed,
        PaperCut,
        PrintBarcode,

        SetPrinterFonts,

        GetFiscalReceiptStatus,
        GetDiagnosticInfo,

        GetVATRatesInfo,
        GetTaxNumber,
        GetLastDocumentNumber,
        GetConstants,
        GetDateTime,

        DailyXReport,
        DailyZReport,
        DailyEJReport,
        DetailFMReportByNumbers,
        ShortFMReportByNumbers,
        DetailFMReportByDates,
        ShortFMReportByDates,
        OperatorsReport,
        RAMResetsReport,
        VATRateChangesReport,

        DisplayClear,
        DisplayShowDateTime,
        DisplayLowerText,
        DisplayUpperText,

        PrintFreeText,

        RegisterCash,
        OpenSafe,

        GetStatus,

        /// <summary>
        /// Means no command.
        /// </summary>
        None
    }
    
    /// <summary>
    /// How serious a reported hardware error is.
    /// </summary>
    public enum HardwareErrorSeverity
    {
        Information,
        Warning,
        Error
    }
}
