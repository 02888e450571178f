/*
 * Runs the agent's printer, storage and API classes without hardware or network. ScriptedPort is
 * the core: it records each frame written to it and answers with a NAK or with a framed reply
 * built from its handler table and current Status bytes, queuing the reply for ReadByte.
 * PortKeeper and Rig hand that port to the printer classes, PtyPrinter serves the same script over
 * a pseudo-terminal, and StubHttp and LoopbackServer answer HTTP.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;
using MellaDex.Communication;
using MellaDex.Executor;
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Printer.Pf;
using MellaDex.Printer.Sy250;
using MellaDex.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MellaDex.Tests;

internal static class TestEnv
{
    /// <summary>Every test writes its settings file under one temporary data root.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "melladex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Because this runs as a module initializer, the variable is set before any test code
        // runs.
        Environment.SetEnvironmentVariable("TELMEMEX_FISCAL_DATA", root);
    }

    /// <summary>
    /// Each call yields a new file, so each Rig starts with an empty database.
    /// </summary>
    public static string TempDb() => Path.Combine(Path.GetTempPath(), $"melladex-{Guid.NewGuid():N}.db");
}

/// <summary>
/// A serial port that answers each Synergy frame written to it from a table of command handlers,
/// framing the answer as the printer does. Extra raw bytes can be queued ahead of an answer.
/// </summary>
internal class ScriptedPort : Win32Serial
{
    /// <summary>
    /// These are the bytes the agent reads back: NAKs, queued Before bytes and framed answers, in
    /// the order they were produced.
    /// </summary>
    private readonly Queue<byte> _rx = new();
    public Dictionary<byte, Func<string, string>> Handlers { get; } = new();
    /// <summary>
    /// The six status bytes are copied into every reply, and tests or handlers may change them
    /// between commands.
    /// </summary>
    public byte[] Status { get; set; } = new byte[6];
    public List<byte[]> Written { get; } = new();
    /// <summary>Raw bytes sent ahead of the answer to the next written frame.</summary>
    public Queue<byte[]> Before { get; } = new();
    /// <summary>How many of the next frames are answered with a lone NAK.</summary>
    public int NakNext { get; set; }
    public override bool IsOpen => true;

    public override void Write(byte[] frame)
    {
        Written.Add(frame);
        // A NAK takes no Before entry and calls no handler, so queued extras wait for the first
        // frame that gets an answer.
        if (NakNext > 0) { NakNext--; _rx.Enqueue(0x15); return; }
        if (Before.Count > 0) foreach (var b in Before.Dequeue()) _rx.Enqueue(b);
        // Byte 2 of a frame is the sequence and byte 3 is the command, and the reply echoes both.
        Answer(frame[2], frame[3], Data(frame));
    }

    public void Answer(byte seq, byte cmd, byte[] data)
    {
        // The handler runs before Status is read for the reply, so a handler that changes Status
        // changes its own answer.
        var text = Handlers.TryGetValue(cmd, out var h) ? h(SynergyProtocol.Cp1251.GetString(data)) : "";
        foreach (var b in Reply(seq, cmd, text, Status)) _rx.Enqueue(b);
    }

    /// <summary>
    /// Strips the start, length, sequence and command bytes in front and 0x05, four BCC bytes and
    /// 0x03 behind; the 13-byte frame in the frame test leaves 0x31 0x32 0x33.
    /// </summary>
    public static byte[] Data(byte[] frame) => frame[4..^6];

    public static byte[] Reply(byte seq, byte cmd, string data, byte[] status)
    {
        // The first byte is a placeholder for the length, which is filled in once the body is
        // complete.
        var body = new List<byte> { 0, seq, cmd };
        body.AddRange(SynergyProtocol.Cp1251.GetBytes(data));
        body.Add(0x04);
        body.AddRange(status.Select(s => (byte)(s | 0x80)));
        body.Add(0x05);
        // The length counts every body byte, itself included, plus 0x20: an "ok" reply has 3 + 2 +
        // 1 + 6 + 1 = 13 body bytes, giving 0x2D.
        body[0] = (byte)(body.Count + 0x20);
        // The checksum covers the body after the length is set, in the same way as BuildFrame's
        // sum in the frame test.
        int sum = body.Sum(b => b);
        var frame = new List<byte> { 0x01 };
        frame.AddRange(body);
        frame.AddRange(SynergyProtocol.EncodeBcc(sum));
        frame.Add(0x03);
        return frame.ToArray();
    }

    /// <summary>
    /// It returns -1 once the queue is empty, which PtyPrinter relies on to know an answer is
    /// complete.
    /// </summary>
    public override int ReadByte() => _rx.Count > 0 ? _rx.Dequeue() : -1;
}

/// <summary>
/// Passes commands to the protocol but keeps its scripted port across Connect, which would
/// otherwise replace it with a real serial port.
/// </summary>
internal class PortKeeper(SynergyProtocol protocol) : IEcrDevice
{
    public void OpenPort() { }
    public void ClosePort() { }
    /// <summary>
    /// Both overloads pass straight to the protocol, so every printer command ends up in
    /// ScriptedPort.Write.
    /// </summary>
    public EcrDeviceResult WriteCommand(byte command, string data) => protocol.WriteCommand(command, data);
    public EcrDeviceResult WriteCommand(byte command, byte[] data) => protocol.WriteCommand(command, data);
}

/// <summary>An HTTP handler that answers from a function and records every request with its body.</summary>
internal class StubHttp : HttpMessageHandler
{
    public Func<HttpRequestMessage, string, HttpResponseMessage> Respond { get; set; } =
        (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read here, before recording, so tests can still inspect it after the request
        // has completed.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return Respond(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>An HTTP server on a free loopback port; Handle answers each request.</summary>
internal class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener;
    public string Url { get; }
    public Func<HttpListenerContext, Task> Handle { get; set; } = _ => Task.CompletedTask;

    public LoopbackServer(string path)
    {
        while (true)
        {
            // The upper bound of Next is exclusive, so ports run from 20000 to 39999; a port that
            // is taken makes Start throw, and another one is tried.
            Url = $"http://127.0.0.1:{Random.Shared.Next(20000, 40000)}/{path}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            try { _listener.Start(); break; }
            catch (HttpListenerException) { _listener.Close(); }
        }
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // Each request runs on its own task, so a slow handler does not hold up accepting
                // the next one; Handle is read per request, so it can be set after construction.
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public static async Task Reply(HttpListenerContext ctx, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A printer on a pseudo-terminal, answering from a <see cref="ScriptedPort"/>'s handlers, for
/// tests that open the serial port as the agent does.
/// </summary>
internal sealed class PtyPrinter : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libc")]
    private static extern IntPtr ttyname(int fd);
    [DllImport("libc")]
    private static extern int close(int fd);

    private readonly FileStream _master;
    private readonly int _slave;
    public ScriptedPort Script { get; } = new();
    public string Path { get; }

    public PtyPrinter()
    {
        if (openpty(out var master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new InvalidOperationException("openpty failed");
        Path = Marshal.PtrToStringAnsi(ttyname(_slave))!;
        // A buffer size of 1 disables FileStream buffering, so replies reach the pseudo-terminal
        // at once.
        _master = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        Script.Handlers[0x5A] = _ => "1.00,01-01-26,ABCD,00,SN0001,MK";
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        var frame = new List<byte>();
        var buf = new byte[256];
        while (true)
        {
            int n;
            // Read errors are retried after 20 ms, and disposal ends the loop.
            try { n = _master.Read(buf, 0, buf.Length); }
            catch (IOException) { Thread.Sleep(20); continue; }
            catch (ObjectDisposedException) { return; }
            for (int i = 0; i < n; i++)
            {
                // Bytes before a 0x01 start byte are dropped, and a frame runs through the next
                // 0x03.
                if (frame.Count == 0 && buf[i] != 0x01) continue;
                frame.Add(buf[i]);
                if (buf[i] != 0x03) continue;
                // The script queues its whole reply or a NAK synchronously, so draining ReadByte
                // until it returns -1 collects exactly that answer.
                Script.Write(frame.ToArray());
                frame.Clear();
                var reply = new List<byte>();
                for (int b; (b = Script.ReadByte()) >= 0;) reply.Add((byte)b);
                _master.Write(reply.ToArray());
            }
        }
    }

    public void Dispose()
    {
        _master.Dispose();
        // The slave is a bare descriptor, so it is closed through libc; the master is closed along
        // with its FileStream.
        close(_slave);
    }
}

/// <summary>The agent's own classes joined as the host joins them, over a scripted port.</summary>
internal class Rig : IDisposable
{
    public AgentConfig Config { get; } = new() { Token = "tok", MachineId = "m-1", ApiUrl = "http://127.0.0.1:9/api/v1" };
    public ScriptedPort Port { get; } = new();
    public StubHttp Http { get; } = new();
    public PfPrinter Printer { get; }
    public LocalJobStore Store { get; }
    public CheckpointStore Checkpoints { get; }
    public ApiClient Api { get; }
    public PrintJobExecutor Executor { get; }

    public Rig(bool sy250 = false)
    {
        var opts = Options.Create(Config);
        // This is scripted before the printer is built, so any 0x5A query, including one made
        // during Connect, gets this answer.
        Port.Handlers[0x5A] = _ => "1.00,01-01-26,ABCD,00,SN0001,MK";
        var device = new PortKeeper(new SynergyProtocol(Port));
        Printer = sy250 ? new Sy250Printer(NullLogger<Sy250Printer>.Instance, opts, device)
            : new PfPrinter(NullLogger<PfPrinter>.Instance, opts, device);
        Store = new LocalJobStore(NullLogger<LocalJobStore>.Instance,
            Options.Create(new StorageConfig { DatabasePath = TestEnv.TempDb() }));
        Store.InitializeAsync().GetAwaiter().GetResult();
        Checkpoints = new CheckpointStore(NullLogger<CheckpointStore>.Instance, Store);
        // The HttpClient sends through StubHttp, so ApiUrl is never actually contacted.
        Api = new ApiClient(NullLogger<ApiClient>.Instance, opts, new HttpClient(Http));
        // The three executors share Printer and Checkpoints, so checkpoints they save are the ones
        // RecoveryService reads.
        Executor = new PrintJobExecutor(NullLogger<PrintJobExecutor>.Instance,
            new ReceiptExecutor(NullLogger<ReceiptExecutor>.Instance, Printer, Checkpoints),
            new StornoExecutor(NullLogger<StornoExecutor>.Instance, Printer, Checkpoints),
            new ReportExecutor(NullLogger<ReportExecutor>.Instance, Printer, Checkpoints),
            Store, Checkpoints, Api);
    }

    /// <summary>Queues a job in the store and returns it as the consumer hands it to the executor.</summary>
    public async Task<PrintJob> QueueAsync(string json)
    {
        var msg = System.Text.Json.JsonSerializer.Deserialize<PrintJobMessage>(json, JsonOpts.Default)!;
        var id = await Store.InsertJobAsync(msg);
        // This takes the job off the pending queue, and the assertion fails if another pending job
        // came first.
        var stored = (await Store.GetNextPendingJobAsync())!;
        Assert.Equal(id, stored.Id);
        // The store's id becomes the string Id, and a null remote id becomes empty.
        return new PrintJob { Id = stored.Id.ToString(), RemoteId = stored.RemoteId ?? "", Type = stored.DocumentType,
            RawPayload = stored.Payload, Attempts = stored.AttemptCount };
    }

    public void Dispose()
    {
        Store.Dispose();
        Printer.Dispose();
    }
}
