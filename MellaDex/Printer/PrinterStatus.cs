namespace MellaDex.Printer;

/// <summary>
/// Model-independent printer state. Each model's parser fills the flags from the raw status bytes
/// a command response carries.
/// </summary>
public class PrinterStatus
{
    /// <summary>The status bytes the flags were read from.</summary>
    public byte[] RawBytes { get; }

    public PrinterStatus(byte[] rawBytes)
    {
        RawBytes = rawBytes;
    }

    public bool SyntaxError { get; protected set; }
    public bool InvalidCommand { get; protected set; }
    public bool PrintMechanismFault { get; protected set; }
    public bool HasGeneralError { get; protected set; }
    public bool SumOverflow { get; protected set; }
    public bool CommandNotAllowed { get; protected set; }
    public bool RamResetOccurred { get; protected set; }
    public bool IsStornoOpen { get; protected set; }
    public bool RamCorruption { get; protected set; }
    public bool IsCoverOpen { get; protected set; }
    public bool NoPaper { get; protected set; }
    public bool IsPaperLow { get; protected set; }
    public bool NoControlTapePaper { get; protected set; }
    public bool IsReceiptOpen { get; protected set; }
    public bool ControlTapePaperLow { get; protected set; }
    public bool FmWriteError { get; protected set; }
    public bool FmFreeRecordsLow { get; protected set; }
    public bool IsFmFull { get; protected set; }
    public bool HasFmError { get; protected set; }
    public bool IsFmReadOnly { get; protected set; }
    public bool IsFmFormatted { get; protected set; }
    public bool IsFiscalized { get; protected set; }
    public bool HasTaxRatesSet { get; protected set; }
    public bool IsSerialNumberSet { get; protected set; }

    /// <summary>True unless the printer reports that it is out of receipt paper.</summary>
    public bool HasPaper => !NoPaper;

    /// <summary>
    /// A fault that needs a person at the printer: mechanism, RAM or fiscal-memory failure, or a
    /// full fiscal memory.
    /// </summary>
    public bool HasFatalError =>
        PrintMechanismFault || RamCorruption || FmWriteError || HasFmError || IsFmFull;

    protected static bool Bit(byte value, int bit) => (value & (1 << bit)) != 0;

    /// <summary>Returns at least six bytes: shorter or null input is padded with zeros.</summary>
    protected static byte[] PadTo6(byte[]? bytes)
    {
        if (bytes is { Length: >= 6 }) return bytes;
        var padded = new byte[6];
        if (bytes != null) Array.Copy(bytes, padded, bytes.Length);
        return padded;
    }

    /// <summary>Names every set flag, or "OK" when none is set.</summary>
    public override string ToString()
    {
        var flags = GetType().GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && p.Name is not nameof(HasPaper) and not nameof(HasFatalError))
            .Where(p => (bool)p.GetValue(this)!)
            .Select(p => p.Name)
            .ToList();
        return flags.Count == 0 ? "OK" : string.Join(", ", flags);
    }
}
