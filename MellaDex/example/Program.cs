// Runs the agent without the WPF shell, as the shell does: Serilog, one AgentEngine, started and
// stopped on Ctrl+C or SIGTERM. Settings come from $TELMEMEX_FISCAL_DATA/appsettings.json.
using System.Runtime.InteropServices;
using MellaDex.Hosting;
using Serilog;

Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console()
    .CreateLogger();

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.TrySetResult(); });

var engine = new AgentEngine();
await engine.StartAsync();
await stop.Task;
await engine.StopAsync();
await Log.CloseAndFlushAsync();
