using MellaDex.Printer;

namespace MellaDex.Printer.Pf;

/// <summary>
/// State of a PF-550 / Synergy-HS-SP fiscal printer — the parsed form of the 6 status bytes a
/// command response carries.
/// </summary>
public class PfPrinterStatus : PrinterStatus
{
    /// <summary>
    /// Built only through Parse, which pads the input to 6 bytes first.
    /// </summary>
    private PfPrinterStatus(byte[] rawBytes) : base(rawBytes)
    {
        // Shorter input leaves every flag at its default false instead of throwing.
        if (rawBytes.Length < 6) return; // pad to 6 bytes before calling

        // ── Byte 0 ───────────────────────────────────────────────────────────

        SyntaxError          = Bit(rawBytes[0], 0);  // Synergy s0 Syntax Error
        InvalidCommand       = Bit(rawBytes[0], 1);  // Synergy s1 Invalid Command
        PrintMechanismFault  = Bit(rawBytes[0], 4);  // Synergy s4 Mech Fault
        HasGeneralError      = Bit(rawBytes[0], 5);  // Synergy s5 General Error

        // ── Byte 1 ───────────────────────────────────────────────────────────

        SumOverflow          = Bit(rawBytes[1], 0);  // Synergy s8 Sum Overflow
        CommandNotAllowed    = Bit(rawBytes[1], 1);  // Synergy s9 Cmd Not Allowed
        RamResetOccurred     = Bit(rawBytes[1], 2);  // Synergy s10 RAM Reset
        IsStornoOpen         = Bit(rawBytes[1], 3);  // Synergy s11 Storno Rcpt
        RamCorruption        = Bit(rawBytes[1], 4);  // Synergy s12 RAM Corruption
        IsCoverOpen          = Bit(rawBytes[1], 5);  // Synergy s13 Cover Opened

        // ── Byte 2 ───────────────────────────────────────────────────────────

        NoPaper              = Bit(rawBytes[2], 0);  // Synergy s16 No Paper
        IsPaperLow           = Bit(rawBytes[2], 1);  // Synergy s17 Paper Low
        NoControlTapePaper   = Bit(rawBytes[2], 2);  // Synergy s18 No Ctrl Tape
        IsReceiptOpen        = Bit(rawBytes[2], 3);  // Synergy s19 Rcpt Opened
        ControlTapePaperLow  = Bit(rawBytes[2], 4);  // Synergy s20 Ctrl Paper Low

        // ── Byte 4 ───────────────────────────────────────────────────────────

        FmWriteError         = Bit(rawBytes[4], 0);  // Synergy s32 FM Write Error
        // Byte 3 carries no flags read here; byte 4 starts the fiscal-memory state.
        FmFreeRecordsLow     = Bit(rawBytes[4], 3);  // Synergy s35 Limited Records
        IsFmFull             = Bit(rawBytes[4], 4);  // Synergy s36 FM Full
        HasFmError           = Bit(rawBytes[4], 5);  // Synergy s37 General FM Error

        // ── Byte 5 ───────────────────────────────────────────────────────────

        IsFmReadOnly         = Bit(rawBytes[5], 0);  // Synergy s40 FM Read-Only
        IsFmFormatted        = !Bit(rawBytes[5], 1); // Synergy s41 FM Not Formatted
        IsFiscalized         = Bit(rawBytes[5], 3);  // Synergy s43 Fiscalized
        // Bits 4 and 5 of byte 5 are read without a matching Synergy label.
        HasTaxRatesSet       = Bit(rawBytes[5], 4);
        IsSerialNumberSet    = Bit(rawBytes[5], 5);
    }

    /// <summary>
    /// Padding guarantees indexes 0–5 exist, so the constructor's length check passes.
    /// </summary>
    public static PfPrinterStatus Parse(byte[] statusBytes) =>
        new(PadTo6(statusBytes));
}
