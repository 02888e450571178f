/*
 * Implements the device side of the Synergy serial protocol. A command is wrapped in a framed
 * packet with a sequence byte and a four-digit checksum, written to the Win32 serial port, and
 * then answered by a single response frame that is parsed into data text and six status bytes.
 * SendFrame resends the same frame on NAK or timeout, skips answers carrying an older sequence
 * byte, and advances the shared sequence counter only after an accepted answer. OpenPort must
 * succeed before WriteCommand can be used, and it resets the sequence. Payloads and response data
 * are converted with code page 1251.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Serilog;

namespace MellaDex.Printer;

/// <summary>
/// Low-level Synergy ECR protocol implementation.
/// Implements frame building, BCC calculation, and Win32 serial port communication
/// for the Synergy ECR fiscal printers (SM-TRZ1, ICP-C3000 family).
/// </summary>
public class SynergyProtocol : IEcrDevice, IDisposable
{
    private readonly string _portName;
    private readonly int _baudRate;

    /// <summary>
    /// Null until OpenPort and again after ClosePort; SendFrame refuses to run while it is null or
    /// closed.
    /// </summary>
    private Win32Serial? _serial;

    /// <summary>
    /// Creates a SynergyProtocol with a pre-built serial port (for testing).
    /// </summary>
    internal SynergyProtocol(Win32Serial serial)
    {
        // The test constructor uses a fixed port name and baud rate. These are used only if
        // OpenPort later replaces the supplied serial port.
        _portName = "TEST";
        _baudRate = 9600;
        _serial = serial;
    }

    // Protocol constants
    private const byte SOH             = 0x01;
    private const byte ENQ             = 0x05;
    private const byte EOT             = 0x04;
    private const byte ETX             = 0x03;
    private const byte NAK             = 0x15;
    private const byte SYN             = 0x16;

    private const int MaxNakRetries    = 3;
    /// <summary>
    /// A cap on how many bytes ReadResponse will examine before giving up, counting both busy
    /// signals and unexpected bytes.
    /// </summary>
    private const int MaxSynWaits      = 50;
    /// <summary>
    /// How many answers with the wrong sequence byte one send tolerates before it is treated as a
    /// timeout.
    /// </summary>
    private const int MaxStaleFrames   = 4;

    /// <summary>
    /// On .NET Core and later, code page 1251 is only available once CodePagesEncodingProvider has
    /// been registered, so that registration must happen before this type is first used.
    /// </summary>
    internal static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

    /// <summary>
    /// Sequence byte for the next frame, kept between 0x20 and 0x7F by AdvanceSeq.
    /// </summary>
    private byte _seq = 0x20;

    public SynergyProtocol(string portName, int baudRate)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    /// <summary>
    /// True when the underlying serial port is currently open.
    /// </summary>
    public bool IsPortOpen => _serial?.IsOpen ?? false;

    // ------------------------------------------------------------------
    // Port management
    // ------------------------------------------------------------------

    public void OpenPort()
    {
        // Any earlier port is disposed before a new one is opened, so calling OpenPort repeatedly
        // does not leave handles behind.
        _serial?.Dispose();
        _serial = new Win32Serial();
        _serial.Open(_portName, _baudRate);
        // Each fresh open restarts numbering at 0x20.
        _seq = 0x20;
    }

    public void ClosePort()
    {
        // Nulling the field makes IsPortOpen false and makes SendFrame throw until OpenPort is
        // called again.
        _serial?.Close();
        _serial = null;
    }

    // ------------------------------------------------------------------
    // Command execution
    // ------------------------------------------------------------------

    public EcrDeviceResult WriteCommand(byte command, string data)
    {
        // Null or empty text sends a frame with no data bytes; other text is encoded one byte per
        // character in Windows-1251.
        byte[] dataBytes = string.IsNullOrEmpty(data)
            ? Array.Empty<byte>()
            : Cp1251.GetBytes(data);

        return SendFrame(command, dataBytes);
    }

    public EcrDeviceResult WriteCommand(byte command, byte[] data)
    {
        return SendFrame(command, data);
    }

    internal EcrDeviceResult SendFrame(byte command, byte[] data)
    {
        if (_serial == null || !_serial.IsOpen)
            throw new InvalidOperationException("Port not open");

        // The sequence is captured once, so every resend inside the loop carries the same sequence
        // byte and checksum.
        byte seq = _seq;
        byte[] frame = BuildFrame(command, data, seq);

        Log.Information("TX: {Hex}", FormatHex(frame));

        // Runs at most four times (nakRetries 0 to 3), writing the unchanged frame on each pass.
        for (int nakRetries = 0; nakRetries <= MaxNakRetries; nakRetries++)
        {
            _serial.Write(frame);
            // A fixed 60 ms pause comes after each write, before reading starts.
            Thread.Sleep(60);

            SynergyResponse? response = ReadResponse();

            // Poll until we decoded a frame with the response's own sequence number, or the
            // serial port times out. Stale frames (left over from earlier NAK retries / port
            // noise) are discarded without advancing seq and the real response is still read.
            int stale = 0;
            while (response != null && !response.NakReceived && response.HasHeader && response.Sequence != seq)
            {
                Log.Warning(
                    "SynergyProtocol: stale answer seq=0x{RxSeq:X2} cmd=0x{RxCmd:X2} " +
                    "while waiting for seq=0x{Seq:X2} cmd=0x{Cmd:X2} — discarding",
                    response.Sequence, response.Command, seq, command);
                // The fifth stale frame abandons this read and falls through to the timeout path,
                // which resends the frame.
                if (++stale > MaxStaleFrames)
                {
                    response = null;
                    break;
                }
                response = ReadResponse();
            }

            // A headerless (truncated or unterminated) answer counts as a timeout, so the same
            // frame is resent.
            if (response == null || (!response.NakReceived && !response.HasHeader))
            {
                Log.Warning("SynergyProtocol: timeout on cmd=0x{Cmd:X2} (NAK retry {R})",
                            command, nakRetries);
                // Only the last pass turns a timeout into a result. Its six zero status bytes keep
                // the status array the same size as a real one.
                if (nakRetries >= MaxNakRetries)
                    return new EcrDeviceResult("", "", EcrResultCodes.TimeoutReading, new byte[6]);
                continue;
            }

            if (response.NakReceived)
            {
                Log.Warning("SynergyProtocol: NAK on cmd=0x{Cmd:X2}, resending (retry {R})",
                            command, nakRetries);
                // A NAK on the last pass also ends the loop, which leads to the NakReceived result
                // below.
                continue;
            }

            // A mismatched echoed command is only logged; the answer is still accepted because its
            // sequence byte matched.
            if (response.HasHeader && response.Command != command)
            {
                Log.Warning(
                    "SynergyProtocol: answer for seq=0x{Seq:X2} echoes cmd=0x{RxCmd:X2}, " +
                    "expected 0x{Cmd:X2}",
                    seq, response.Command, command);
            }

            // The sequence moves on only here, after an accepted answer, so timeouts and NAKs
            // never skip a number.
            AdvanceSeq();

            string dataStr = response.Data;
            Log.Information("RX: cmd=0x{Cmd:X2} data=\"{Data}\" status=[{Status}]",
                command, dataStr, string.Join(",", response.StatusBytes.Select(b => $"0x{b:X2}")));
            return new EcrDeviceResult(dataStr, "", EcrResultCodes.Ok, response.StatusBytes);
        }

        // Every attempt ended in NAK.
        return new EcrDeviceResult("", "", EcrResultCodes.NakReceived, new byte[6]);
    }

    internal static byte[] BuildFrame(byte command, byte[] data, byte seq)
    {
        // Length byte is data length plus 4 plus 0x20. With no data it is 0x24.
        byte fl = (byte)(data.Length + 4 + 0x20);

        // The checksum sums length, sequence, command, every data byte and the ENQ terminator,
        // excluding SOH. For command 0x4A at seq 0x20 with no data: 0x24+0x20+0x4A+0x05 = 0x93.
        int sum = fl + seq + command;
        for (int i = 0; i < data.Length; i++) sum += data[i];
        sum += ENQ;

        // 0x93 encodes as 0x30 0x30 0x39 0x33.
        byte[] bccEncoded = EncodeBcc(sum);

        // Layout: SOH, length, seq, command, data, ENQ, four checksum bytes, ETX. An empty payload
        // gives 10 bytes.
        byte[] frame = new byte[4 + data.Length + 1 + 4 + 1];
        int pos = 0;
        frame[pos++] = SOH;
        frame[pos++] = fl;
        frame[pos++] = seq;
        frame[pos++] = command;
        Array.Copy(data, 0, frame, pos, data.Length);
        pos += data.Length;
        frame[pos++] = ENQ;
        frame[pos++] = bccEncoded[0];
        frame[pos++] = bccEncoded[1];
        frame[pos++] = bccEncoded[2];
        frame[pos++] = bccEncoded[3];
        frame[pos]   = ETX;

        return frame;
    }

    /// <summary>
    /// Splits the low 16 bits of the sum into four nibbles, high first, each offset by 0x30. Bits
    /// above 16 are dropped.
    /// </summary>
    internal static byte[] EncodeBcc(int sum)
    {
        return new byte[]
        {
            (byte)(((sum >> 12) & 0xF) + 0x30),
            (byte)(((sum >> 8) & 0xF) + 0x30),
            (byte)(((sum >> 4) & 0xF) + 0x30),
            (byte)((sum & 0xF) + 0x30)
        };
    }

    /// <summary>
    /// Reverses EncodeBcc by subtracting 0x30 from each byte and reassembling the nibbles.
    /// </summary>
    internal static int DecodeBcc(byte b0, byte b1, byte b2, byte b3)
    {
        return ((b0 - 0x30) << 12)
             | ((b1 - 0x30) << 8)
             | ((b2 - 0x30) << 4)
             | (b3 - 0x30);
    }

    /// <summary>
    /// Reads single bytes until a frame start or NAK is seen. A negative read (no byte) gives null
    /// at once, and SYN means the printer is busy, so it waits 60 ms and keeps reading.
    /// </summary>
    private SynergyResponse? ReadResponse()
    {
        for (int attempts = 0; attempts < MaxSynWaits; attempts++)
        {
            int raw = _serial!.ReadByte();
            if (raw < 0) return null;

            if (raw == SYN)
            {
                Log.Debug("SynergyProtocol: SYN (busy)");
                Thread.Sleep(60);
                continue;
            }

            if (raw == NAK) return new SynergyResponse { NakReceived = true };

            if (raw == SOH) return ParseResponseFrame();

            // Other stray bytes are logged and skipped, but each uses up one of the MaxSynWaits
            // reads.
            Log.Warning("SynergyProtocol: unexpected byte 0x{B:X2}", raw);
        }
        return null;
    }

    private SynergyResponse ParseResponseFrame()
    {
        // The SOH byte has already been consumed, so rest starts at the length byte: rest[1] is
        // the sequence and rest[2] the command.
        byte[] rest = _serial!.ReadUntilTerminator(256);

        Log.Information("RX: {Hex}", "01 " + FormatHex(rest));

        // Fewer than 10 bytes, or no EOT/ENQ pair below, yields a response with HasHeader false,
        // which SendFrame treats as a timeout.
        if (rest.Length < 10)
        {
            Log.Warning("SynergyProtocol: response too short ({Len} bytes)", rest.Length);
            return new SynergyResponse { Data = "", StatusBytes = new byte[6] };
        }

        int eotIdx = -1, enqIdx = -1;
        // Data starts at index 3. The first EOT after it ends the data, and the first ENQ after
        // that EOT ends the status block.
        for (int i = 3; i < rest.Length; i++)
        {
            if (rest[i] == EOT && eotIdx < 0) eotIdx = i;
            if (rest[i] == ENQ && enqIdx < 0 && eotIdx >= 0) { enqIdx = i; break; }
        }

        if (eotIdx < 0 || enqIdx < 0)
        {
            Log.Warning("SynergyProtocol: no EOT/ENQ in response");
            return new SynergyResponse { Data = "", StatusBytes = new byte[6] };
        }

        int dataStart = 3;
        byte[] dataBytes = eotIdx - dataStart > 0
            ? rest[dataStart..eotIdx]
            : Array.Empty<byte>();

        // Status bytes lie between EOT and ENQ. Up to six are copied, and any missing ones stay
        // zero.
        int statusStart = eotIdx + 1;
        int statusLen = enqIdx - statusStart;
        byte[] rawStatus = new byte[6];
        if (statusLen > 0)
        {
            Array.Copy(rest, statusStart, rawStatus, 0, Math.Min(statusLen, 6));
        }

        byte[] status = new byte[6];
        // The top bit of every status byte is cleared, so only the low seven bits reach
        // ParseStatus.
        for (int bi = 0; bi < 6; bi++)
            status[bi] = (byte)(rawStatus[bi] & ~0x80);

        // The checksum is checked only when all four checksum bytes follow ENQ. It covers the
        // length byte through ENQ, the same span BuildFrame sums.
        if (enqIdx + 5 <= rest.Length)
        {
            int computedSum = 0;
            for (int i = 0; i <= enqIdx; i++) computedSum += rest[i];
            int receivedBcc = DecodeBcc(rest[enqIdx + 1], rest[enqIdx + 2],
                                        rest[enqIdx + 3], rest[enqIdx + 4]);
            // A mismatch is only logged; the response is still returned as valid.
            if (computedSum != receivedBcc)
                Log.Warning("SynergyProtocol: BCC mismatch! expected=0x{Expected:X4} actual=0x{Actual:X4}",
                            computedSum, receivedBcc);
        }

        string dataStr = dataBytes.Length > 0 ? Cp1251.GetString(dataBytes) : "";

        return new SynergyResponse
        {
            HasHeader = true,
            Sequence = rest[1],
            Command = rest[2],
            Data = dataStr,
            RawData = dataBytes,
            StatusBytes = status
        };
    }

    private void AdvanceSeq()
    {
        _seq++;
        // Wraps back to 0x20 after 0x7F, so the sequence byte always stays within 0x20 to 0x7F.
        if (_seq > 0x7F) _seq = 0x20;
    }

    private static string FormatHex(byte[] data) =>
        string.Join(" ", data.Select(b => $"{b:X2}"));

    /// <summary>
    /// Disposes the port but keeps the field, so IsPortOpen reflects whatever the disposed port
    /// reports.
    /// </summary>
    public void Dispose()
    {
        _serial?.Dispose();
    }
}
