namespace MellaDex.Printer;

/// <summary>
/// Tax groups and receipt text in the printer's CP-1251 code page. Groups A, B, V and G are the
/// Cyrillic letters А, Б, В and Г; the Latin or the Cyrillic letter may be given.
/// </summary>
public static class TaxGroupMapper
{
    public static byte GetTaxGroupByte(string taxGroup) => (taxGroup ?? "").Trim().ToUpperInvariant() switch
    {
        "A" or "А" => 0xC0,
        "B" or "Б" => 0xC1,
        "V" or "В" => 0xC2,
        "G" or "Г" => 0xC3,
        _ => throw new FiscalPrinterException($"Unknown tax group '{taxGroup}' (expected A, B, V or G)"),
    };

    public static byte[] TextToCp1251(string text) => SynergyProtocol.Cp1251.GetBytes(text ?? "");

    /// <summary>Cuts the text so that its CP-1251 form is at most <paramref name="maxBytes"/> bytes.</summary>
    public static string TruncateToCp1251Bytes(string text, int maxBytes)
    {
        var bytes = TextToCp1251(text);
        return bytes.Length <= maxBytes ? text ?? "" : SynergyProtocol.Cp1251.GetString(bytes, 0, maxBytes);
    }
}
