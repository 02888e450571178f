/*
 * Exception for failed fiscal printer operations, carrying the command byte and, when known, the
 * printer status and result code.
 */
namespace MellaDex.Printer;

public class FiscalPrinterException : Exception
{
    public byte Command { get; }
    public PrinterStatus? Status { get; }
    public int ResultCode { get; }

    public FiscalPrinterException(string message, byte command = 0, PrinterStatus? status = null, int resultCode = 0)
        : base(message)
    {
        Command = command;
        Status = status;
        ResultCode = resultCode;
    }

    /// <summary>
    /// Wraps another exception; Status stays null and ResultCode zero.
    /// </summary>
    public FiscalPrinterException(string message, byte command, Exception innerException)
        : base(message, innerException)
    {
        Command = command;
    }
}
