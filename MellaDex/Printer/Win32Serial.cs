using System.IO.Ports;

namespace MellaDex.Printer;

/// <summary>
/// The serial line to the printer (8N1, no handshake) on System.IO.Ports. Members are virtual so a
/// test can hand SynergyProtocol a scripted port.
/// </summary>
internal class Win32Serial : IDisposable
{
    private const byte ETX = 0x03;
    private const int ReadTimeoutMs = 1000;

    private SerialPort? _port;

    public virtual bool IsOpen => _port?.IsOpen ?? false;

    public virtual void Open(string portName, int baudRate)
    {
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = ReadTimeoutMs,
            WriteTimeout = ReadTimeoutMs,
        };
        _port.Open();
        _port.DiscardInBuffer();
    }

    public virtual void Write(byte[] data) => _port!.Write(data, 0, data.Length);

    /// <summary>Next byte from the line, or -1 when none arrives within the read timeout.</summary>
    public virtual int ReadByte()
    {
        try { return _port!.ReadByte(); }
        catch (TimeoutException) { return -1; }
    }

    /// <summary>Reads up to <paramref name="max"/> bytes, through the first ETX or a timeout.</summary>
    public virtual byte[] ReadUntilTerminator(int max)
    {
        var bytes = new List<byte>();
        while (bytes.Count < max)
        {
            int b = ReadByte();
            if (b < 0) break;
            bytes.Add((byte)b);
            if (b == ETX) break;
        }
        return bytes.ToArray();
    }

    public virtual void Close()
    {
        _port?.Close();
    }

    public virtual void Dispose()
    {
        _port?.Dispose();
        _port = null;
    }
}
