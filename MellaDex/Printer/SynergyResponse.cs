namespace MellaDex.Printer;

/// <summary>
/// One decoded answer from the printer: a NAK, or a frame with its header, data and status bytes.
/// </summary>
internal class SynergyResponse
{
    public bool NakReceived { get; set; }
    public bool HasHeader { get; set; }
    public byte Sequence { get; set; }
    public byte Command { get; set; }
    public string Data { get; set; } = "";
    public byte[] RawData { get; set; } = Array.Empty<byte>();
    public byte[] StatusBytes { get; set; } = new byte[6];
}
