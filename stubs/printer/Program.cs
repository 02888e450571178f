// Stand-in for the PF-550 fiscal printer (a device, so a plain stand-in): opens a pseudo-terminal,
// prints its device path to use as the agent's ComPort, and answers Synergy frames with a small
// receipt, report and drawer state of its own. Amounts are answered in the units PfPrinter parses.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var cp1251 = Encoding.GetEncoding(1251);

if (Pty.openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
    throw new InvalidOperationException("openpty failed: errno " + Marshal.GetLastPInvokeError());
var path = Pty.PtsName(slave);
Pty.MakeRaw(slave);
// The slave stays open here too, so the master keeps working while the agent reconnects.
Console.WriteLine($"PF-550 stand-in ready on {path}");
Console.Out.Flush();

using var line = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
var printer = new Printer(cp1251);
var frame = new List<byte>();
var buffer = new byte[512];
while (true)
{
    int n;
    try { n = line.Read(buffer, 0, buffer.Length); }
    catch (IOException) { Thread.Sleep(50); continue; }
    if (n == 0) { Thread.Sleep(20); continue; }
    for (int i = 0; i < n; i++)
    {
        byte b = buffer[i];
        if (frame.Count == 0 && b != 0x01) continue;
        frame.Add(b);
        if (b != 0x03) continue;
        var reply = printer.Handle(frame.ToArray());
        frame.Clear();
        line.Write(reply);
        line.Flush();
    }
}

static class Pty
{
    [DllImport("libc", SetLastError = true)]
    public static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr ttyname(int fd);
    [DllImport("libc", SetLastError = true)]
    private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)]
    private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    public static string PtsName(int fd) => Marshal.PtrToStringAnsi(ttyname(fd)) ?? "?";

    public static void MakeRaw(int fd)
    {
        var termios = new byte[256]; // larger than struct termios on every libc
        if (tcgetattr(fd, termios) != 0) return;
        cfmakeraw(termios);
        tcsetattr(fd, 0, termios);
    }
}

/// <summary>The device's state and its answer to each command.</summary>
class Printer(Encoding cp1251)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string Groups = "АБВГ";

    // Receipt in progress
    private bool _open, _storno;
    private int _items;
    private readonly decimal[] _groupSums = new decimal[4];
    private decimal _tendered;
    private readonly Dictionary<char, decimal> _tenders = new();

    // Counters and day totals
    private int _fiscalCount, _stornoCount, _allCount, _closures, _lastDoc;
    private int _dayFiscal, _dayStorno;
    private readonly decimal[] _dayGroups = new decimal[4];
    private decimal _dayStornoTotal, _cash, _serviceIn, _serviceOut;
    private readonly Dictionary<char, decimal> _dayTenders = new();

    private decimal Total => _groupSums.Sum();

    private sealed class Fault(int statusByte, int bit) : Exception
    {
        public int StatusByte { get; } = statusByte;
        public int Bit { get; } = bit;
    }

    private static Fault Syntax() => new(0, 0);
    private static Fault Invalid() => new(0, 1);
    private static Fault NotAllowed() => new(1, 1);

    public byte[] Handle(byte[] frame)
    {
        // 01 LEN SEQ CMD data 05 BCC[4] 03
        if (frame.Length < 10 || frame[^6] != 0x05) return [0x15];
        int sum = 0;
        for (int i = 1; i <= frame.Length - 6; i++) sum += frame[i];
        int bcc = ((frame[^5] - 0x30) << 12) | ((frame[^4] - 0x30) << 8) | ((frame[^3] - 0x30) << 4) | (frame[^2] - 0x30);
        if ((sum & 0xFFFF) != bcc) return [0x15];

        byte seq = frame[2], cmd = frame[3];
        var data = cp1251.GetString(frame, 4, frame.Length - 10);
        var status = new byte[6];
        string answer;
        try { answer = Answer(cmd, data); }
        catch (Fault f)
        {
            answer = "";
            status[f.StatusByte] |= (byte)(1 << f.Bit);
        }
        catch (FormatException) { answer = ""; status[0] |= 1; }
        Console.WriteLine($"cmd 0x{cmd:X2} '{(char)cmd}' [{data}] -> [{answer}]");

        if (_open) status[2] |= 1 << 3;
        if (_open && _storno) status[1] |= 1 << 3;
        // Set on every reply whatever the state, whereas a real printer reports whether it is
        // actually fiscalized and has tax rates and a serial number set.
        status[5] |= (1 << 3) | (1 << 4) | (1 << 5); // fiscalized, tax rates and serial number set
        return Reply(seq, cmd, cp1251.GetBytes(answer), status);
    }

    private static byte[] Reply(byte seq, byte cmd, byte[] data, byte[] status)
    {
        var body = new List<byte> { 0, seq, cmd };
        body.AddRange(data);
        body.Add(0x04);
        body.AddRange(status.Select(s => (byte)(s | 0x80)));
        body.Add(0x05);
        body[0] = (byte)(0x20 + body.Count);
        int sum = body.Sum(b => b);
        var reply = new List<byte> { 0x01 };
        reply.AddRange(body);
        reply.AddRange(new[] { 12, 8, 4, 0 }.Select(shift => (byte)(((sum >> shift) & 0xF) + 0x30)));
        reply.Add(0x03);
        return reply.ToArray();
    }

    private string Answer(byte cmd, string data) => cmd switch
    {
        0x30 => Open(data, storno: false),
        0x55 => Open(data, storno: true),
        0x31 => Sale(data),
        0x33 => $"{Cents(Total)},{string.Join(",", _groupSums.Select(Cents))}",
        0x35 => Pay(data),
        0x38 => Close(storno: false),
        0x56 => Close(storno: true),
        0x4C => $"{(_open ? 1 : 0)},{_items},{Cents(Total)},{Cents(_tendered)}",
        0x4A => "",
        0x45 => Report(data),
        0x47 => NotDuringReceipt(""),
        0x32 or 0x4F or 0x5E => NotDuringReceipt(Range(data, Date)),
        0x5F or 0x49 => NotDuringReceipt(Range(data, s => int.Parse(s, Inv))),
        0x43 => $"{Money(_dayGroups.Sum())},{Money(_dayStornoTotal)},{_dayFiscal},{_dayStorno}",
        0x61 => "18.00,5.00,10.00,0.00",
        0x71 or 0x40 => _lastDoc.ToString(Inv),
        0x44 => $"{2000 - _closures},2000",
        0x5A => "1.00,01-12-26,5A3C,00,PF55000001,MK",
        0x6E => $"{Money(DayTender('P'))},{Money(DayTender('N'))},{Money(DayTender('D'))},{Money(DayTender('C'))},{_closures + 1},{_lastDoc + 1}",
        0x46 => CashInOut(data),
        0x6A => int.Parse(data == "" ? "15" : data, Inv) > 0 ? "" : throw Syntax(),
        _ => throw Invalid(),
    };

    private string Open(string data, bool storno)
    {
        if (_open) throw NotAllowed();
        if (data.Split(',').Length != 3) throw Syntax();
        (_open, _storno, _items, _tendered) = (true, storno, 0, 0m);
        Array.Clear(_groupSums);
        _tenders.Clear();
        return $"{_fiscalCount},{_stornoCount}";
    }

    private string Sale(string data)
    {
        if (!_open || _tendered > 0) throw NotAllowed();
        var tab = data.IndexOf('\t');
        if (tab < 0) throw Syntax();
        var rest = data[(tab + 1)..].TrimStart('@');
        var group = rest.Length > 0 ? Groups.IndexOf(rest[0]) : -1;
        if (group < 0) throw Syntax();
        var body = rest[1..].Split(',');
        var priceQty = body[0].Split('*');
        var amount = Parse(priceQty[0]) * (priceQty.Length > 1 ? Parse(priceQty[1]) : 1m);
        if (body.Length > 1) amount += Math.Round(amount * Parse(body[1].TrimStart('+')) / 100m, 2);
        _groupSums[group] += Math.Round(amount, 2);
        _items++;
        return "";
    }

    private string Pay(string data)
    {
        if (!_open || _items == 0) throw NotAllowed();
        if (data.Length < 2 || "PNDC".IndexOf(data[0]) < 0) throw Syntax();
        var amount = Parse(data[1..]);
        _tendered += amount;
        _tenders[data[0]] = _tenders.GetValueOrDefault(data[0]) + amount;
        var due = Total - _tendered;
        return due > 0 ? $"D{Cents(due)}" : $"R{Cents(-due)}";
    }

    private string Close(bool storno)
    {
        if (!_open || _storno != storno || _tendered < Total) throw NotAllowed();
        var change = _tendered - Total;
        var cash = _tenders.GetValueOrDefault('P') - change;
        _open = false;
        _allCount++;
        _lastDoc++;
        if (storno)
        {
            _stornoCount++;
            _dayStorno++;
            _dayStornoTotal += Total;
            _cash -= cash;
            return "";
        }
        _fiscalCount++;
        _dayFiscal++;
        for (int g = 0; g < 4; g++) _dayGroups[g] += _groupSums[g];
        foreach (var (mode, paid) in _tenders) _dayTenders[mode] = DayTender(mode) + (mode == 'P' ? paid - change : paid);
        _cash += cash;
        return $"{_fiscalCount},{_allCount}";
    }

    private string Report(string data)
    {
        NotDuringReceipt("");
        switch (data)
        {
            case "0":
                _closures++;
                _lastDoc++;
                var totals = string.Join(",", _dayGroups.Select(Money));
                Array.Clear(_dayGroups);
                _dayTenders.Clear();
                (_dayFiscal, _dayStorno, _dayStornoTotal) = (0, 0, 0m);
                return $"{_closures},{totals}";
            case "2" or "3":
                return "";
            default:
                throw Syntax();
        }
    }

    private string CashInOut(string data)
    {
        NotDuringReceipt("");
        var amount = Parse(data);
        if (_cash + amount < 0) throw NotAllowed();
        _cash += amount;
        if (amount >= 0) _serviceIn += amount; else _serviceOut -= amount;
        _lastDoc++;
        return $"0,{Money(_cash)},{Money(_serviceIn)},{Money(_serviceOut)}";
    }

    private string NotDuringReceipt(string answer) => _open ? throw NotAllowed() : answer;

    private static string Range<T>(string data, Func<string, T> parse)
    {
        var parts = data.Split(',');
        if (parts.Length != 2) throw Syntax();
        parse(parts[0]);
        parse(parts[1]);
        return "";
    }

    private static DateTime Date(string s) =>
        DateTime.TryParseExact(s, "ddMMyy", Inv, DateTimeStyles.None, out var d) ? d : throw Syntax();

    private decimal DayTender(char mode) => _dayTenders.GetValueOrDefault(mode);
    private static decimal Parse(string s) => decimal.Parse(s, NumberStyles.Number, Inv);
    private static string Cents(decimal amount) => Math.Round(amount * 100m).ToString("0", Inv);
    private static string Money(decimal amount) => amount.ToString("F2", Inv);
}
