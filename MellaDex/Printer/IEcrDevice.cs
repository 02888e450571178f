/*
 * Declares the device contract: open the port, send one-byte commands carrying string or byte data
 * and get an EcrDeviceResult for each, then close. EcrResultCodes numbers outcomes from Unknown 0
 * to InvalidResponse 7, and PrinterOperation lists report and info operations.
 */
namespace MellaDex.Printer;

public static class EcrResultCodes
{
    public const int Unknown = 0;
    public const int Ok = 1;
    public const int NakReceived = 2;
    public const int TimeoutReading = 3;
    public const int WrongCommandResponse = 4;
    public const int GeneralError = 5;
    public const int SyntaxError = 6;
    public const int InvalidResponse = 7;
}

public interface IEcrDevice
{
    void OpenPort();
    void ClosePort();
    EcrDeviceResult WriteCommand(byte command, string data);
    EcrDeviceResult WriteCommand(byte command, byte[] data);
}

public enum PrinterOperation {
    DiagnosticReport,
    ExtendedControlReport,
    TaxRatesPeriodReport,
    FmShortByDateReport,
    FmShortByNumberReport,
    FmDetailedByDateReport,
    FmDetailedByNumberReport,
    DailySums,
    TaxRates,
    FreeRecords,
    DiagnosticInfo,
    PaymentBreakdown,
    LastDocumentNumber,
    CashInOut,
    OpenCashDrawer,
}
