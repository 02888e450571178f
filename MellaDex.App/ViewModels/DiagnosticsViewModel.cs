/*
 * Runs the checks on the Diagnostics tab against the printer, API client and WebSocket client
 * owned by the shared AgentEngine. Each check shows a progress message, collects its output as
 * text lines marked [OK], [!], [X] or [-] in a local list, and publishes them joined by newlines
 * into its own result property when it finishes. Printer work runs on the thread pool through
 * Task.Run, and the list is read only after that task has been awaited. The printer test
 * reconnects the engine's printer, which the test print and receipt recovery both need to be
 * connected.
 */
using MellaDex.Communication;
using MellaDex.Hosting;
using MellaDex.Printer;
using Serilog;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Windows.Input;
using Microsoft.Extensions.Options;
using MellaDex.Models;

namespace MellaDex.ViewModels;

/// <summary>
/// ViewModel for the Diagnostics tab. Tests printer, Rails API, and SaaS connectivity.
/// </summary>
public class DiagnosticsViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the printer, API client, WebSocket client and services; no check here creates its
    /// own printer object.
    /// </summary>
    private readonly AgentEngine _engine;

    public DiagnosticsViewModel(AgentEngine engine)
    {
        _engine = engine;
        TestPrinterCommand = new AsyncRelayCommand(RunPrinterTestAsync);
        TestRailsCommand = new AsyncRelayCommand(RunRailsTestAsync);
        TestPrintCommand = new AsyncRelayCommand(RunTestPrintAsync);
        TestAllCommand = new AsyncRelayCommand(RunAllTestsAsync);
        ClearReceiptCommand = new AsyncRelayCommand(RunClearReceiptAsync);
    }

    private string _printerResults = "";
    private string _railsResults = "";
    private string _printResults = "";
    /// <summary>
    /// Set only by RunAllTestsAsync, around the three sequential checks.
    /// </summary>
    private bool _isTesting;

    public string PrinterResults { get => _printerResults; set => SetField(ref _printerResults, value); }
    public string RailsResults { get => _railsResults; set => SetField(ref _railsResults, value); }
    public string PrintResults { get => _printResults; set => SetField(ref _printResults, value); }
    public bool IsTesting { get => _isTesting; set => SetField(ref _isTesting, value); }

    public ICommand TestPrinterCommand { get; }
    public ICommand TestRailsCommand { get; }
    public ICommand TestPrintCommand { get; }
    public ICommand TestAllCommand { get; }
    public ICommand ClearReceiptCommand { get; }

    // ── Recovery: clear a receipt left open by a failed print ────────────
    private string _clearResults = "";
    public string ClearResults { get => _clearResults; set => SetField(ref _clearResults, value); }

    /// <summary>
    /// Finishes a receipt the printer still has open so it accepts new work. It reads the printer
    /// status and, when a receipt is open, tenders the outstanding balance and then closes it with
    /// the close call matching its kind. A failed balance read or payment is recorded but does not
    /// stop the close attempt.
    /// </summary>
    private async Task RunClearReceiptAsync()
    {
        var lines = new List<string>();
        ClearResults = "Checking for an open receipt...";

        await Task.Run(() =>
        {
            try
            {
                var printer = _engine.Printer;
                // Does not connect by itself; the printer test is what opens the port.
                if (printer == null || !printer.IsConnected)
                {
                    lines.Add("[X] Printer not connected — run Test Printer first");
                    return;
                }

                var status = printer.GetStatus();
                // Nothing is sent to the printer when no receipt is open.
                if (!status.IsReceiptOpen)
                {
                    lines.Add("[OK] No open receipt — nothing to clear");
                    return;
                }

                // Decides which close call is used at the end.
                var storno = status.IsStornoOpen;
                lines.Add($"Open {(storno ? "storno" : "fiscal")} receipt found — closing it…");

                // The receipt can hold everything that was registered before the failed
                // print, so the tender must be the ACTUAL balance due.
                var remaining = 0m;
                try
                {
                    var t = printer.GetTransactionStatus();
                    // The printer reports amounts in hundredths: Amount 12550 with TenderAmount
                    // 5000 gives a due of 75.50.
                    remaining = (t.Amount - t.TenderAmount) / 100m;
                    lines.Add($"Amount due: {remaining:F2} MKD");
                }
                catch (Exception ex)
                {
                    lines.Add($"[!] Could not read amount due ({ex.Message}) — tendering 0");
                }
                try
                {
                    // A zero or negative balance tenders 0; 'P' is the same payment code the test
                    // print uses.
                    printer.Payment(remaining > 0 ? remaining : 0m, 'P');
                    lines.Add("[OK] Payment tendered");
                }
                catch (Exception ex)
                {
                    lines.Add($"[!] Payment: {ex.Message}");
                }

                if (storno)
                    printer.CloseStornoReceipt();
                else
                    printer.CloseReceipt();

                lines.Add("[OK] Receipt closed — printer unblocked");
            }
            catch (FiscalPrinterException ex)
            {
                // Errors reported by the printer get an extra hint line; other exceptions only
                // their message.
                lines.Add($"[X] {ex.Message}");
                lines.Add("    If this persists, the receipt may be empty — contact support with the log.");
            }
            catch (Exception ex)
            {
                lines.Add($"[X] Error: {ex.Message}");
            }
        });

        ClearResults = string.Join("\n", lines);
    }

    /// <summary>
    /// Reconnects the engine's printer and queries identification, status, tax rates and free
    /// fiscal memory records. An existing connection is closed first, so this also resets the port
    /// the engine is using. Queries the model does not support are reported with [-] instead of
    /// being sent, and each query catches its own exception so later ones still run; only a missing
    /// printer or a failed connect stops the test.
    /// </summary>
    private async Task RunPrinterTestAsync()
    {
        var lines = new List<string>();
        PrinterResults = "Running printer test...";

        try
        {
            await Task.Run(() =>
            {
                lines.Add("[OK] Using native Win32 serial protocol (no ecr.dll)");

                // Resolve printer from DI — same instance the AgentEngine uses
                ISynergyPrinter? printer;
                try
                {
                    printer = _engine.Printer;
                    // A null printer ends the test with a hint about the COM port setting.
                    if (printer == null)
                    {
                        lines.Add("[X] Printer service not available (DI resolution failed)");
                        lines.Add("    Check that COM port is correct in Configuration tab.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lines.Add($"[X] Printer service error: {ex.Message}");
                    return;
                }

                try
                {
                    if (printer.IsConnected)
                    {
                        lines.Add("Disconnecting existing connection...");
                        // A failing disconnect is ignored so that Connect is still attempted.
                        try { printer.Disconnect(); }
                        catch { }
                    }

                    lines.Add("Connecting...");
                    printer.Connect();
                    lines.Add("[OK] Port opened");
                }
                catch (Exception ex)
                {
                    lines.Add($"[X] Connect failed: {ex.Message}");
                    if (ex.InnerException != null)
                        lines.Add($"     Inner: {ex.InnerException.Message}");
                    return;
                }

                if (printer.Supports(PrinterOperation.DiagnosticInfo))
                {
                    try
                    {
                        var diag = printer.GetDiagnosticInfo();
                        lines.Add($"[OK] Firmware: {diag.FwVersion}, Date: {diag.FwDate}");
                        lines.Add($"[OK] Serial: {diag.SerialNumber}");
                        lines.Add($"[OK] Country: {diag.Country}");
                    }
                    catch (Exception ex) { lines.Add($"[X] Diagnostic info: {ex.Message}"); }
                }
                else
                {
                    lines.Add("[-] Device identification: not available on this model");
                }

                try
                {
                    var status = printer.GetStatus();
                    lines.Add($"[OK] Fiscalized: {(status.IsFiscalized ? "Yes" : "No")}");
                    lines.Add($"[OK] Paper: {(status.HasPaper ? "OK" : "OUT")}");
                    // Low paper is reported as a warning line only, not as a failure.
                    if (status.IsPaperLow) lines.Add("[!] Paper low warning");
                }
                catch (Exception ex) { lines.Add($"[X] Status: {ex.Message}"); }

                if (printer.Supports(PrinterOperation.TaxRates))
                {
                    try
                    {
                        var rates = printer.GetTaxRates();
                        lines.Add($"[OK] Tax rates: A={rates.RateA}%, B={rates.RateB}%, V={rates.RateC}%, G={rates.RateD}%");
                    }
                    catch (Exception ex) { lines.Add($"[X] Tax rates: {ex.Message}"); }
                }
                else
                {
                    lines.Add("[-] Tax rates query: not available on this model");
                }

                if (printer.Supports(PrinterOperation.FreeRecords))
                {
                    try
                    {
                        var free = printer.GetFreeRecords();
                        lines.Add($"[OK] Free FM records: {free}");
                    }
                    catch (Exception ex) { lines.Add($"[X] Free records: {ex.Message}"); }
                }
                else
                {
                    lines.Add("[-] Free FM records query: not available on this model");
                }
            });
        }
        catch (Exception ex)
        {
            // Catches anything the per-step handlers inside the task let through; lines already
            // collected are still shown.
            lines.Add($"[X] Unexpected error: {ex.Message}");
            Log.Error(ex, "Printer test failed");
        }

        PrinterResults = string.Join("\n", lines);
    }

    /// <summary>
    /// Checks the API with a config request, then the WebSocket link. A successful GetConfigAsync
    /// is reported as both reachable and token valid. When the engine's cable client is not
    /// connected, a separate short-lived ClientWebSocket is opened with the URI and Origin built by
    /// ActionCableClient's TokenUri and OriginOf helpers, so the reported error describes that
    /// handshake itself.
    /// </summary>
    private async Task RunRailsTestAsync()
    {
        var lines = new List<string>();
        RailsResults = "Testing API connection...";

        try
        {
            var api = _engine.Api;
            if (api == null)
            {
                // This early return skips the join at the end, so the message set here is the
                // final result.
                RailsResults = "[X] API client not available";
                return;
            }

            var config = await api.GetConfigAsync(CancellationToken.None);
            lines.Add("[OK] API reachable");
            lines.Add("[OK] Token valid");
            lines.Add($"[OK] Config version: {config.ConfigVersion}");

            if (_engine.Cable?.IsConnected == true)
            {
                lines.Add("[OK] WebSocket connected");
            }
            else
            {
                lines.Add("[!] WebSocket not connected - attempting direct test...");

                // Test WebSocket connection directly with detailed error info
                try
                {
                    using var testWs = new ClientWebSocket();
                    var agentConfig = _engine.GetService<IOptions<AgentConfig>>()?.Value;
                    if (agentConfig != null)
                    {
                        var saasUrl = agentConfig.SaasUrl.TrimEnd('/');
                        var testUri = ActionCableClient.TokenUri(agentConfig);
                        lines.Add($"    Connecting to {saasUrl}...");

                        // Match Origin header to SaaS URL — Rails CSRF validation requires it
                        try { testWs.Options.SetRequestHeader("Origin", ActionCableClient.OriginOf(agentConfig.SaasUrl)); }
                        catch { /* ignore malformed URI */ }

                        // The ten-second limit covers both the connect and the first receive.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        await testWs.ConnectAsync(testUri, cts.Token);
                        lines.Add("[OK] WebSocket TCP connected");

                        var buf = new byte[4096];
                        // Only the first receive is read, up to 4096 bytes, and its text is shown
                        // as received.
                        var result = await testWs.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                        var msg = Encoding.UTF8.GetString(buf, 0, result.Count);
                        lines.Add("    Server says: " + msg);

                        // Closing uses no timeout token, unlike the connect and receive.
                        await testWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    else
                    {
                        lines.Add("    Cannot test: agent config not available");
                    }
                }
                catch (Exception ex)
                {
                    lines.Add($"[X] WebSocket error: {ex.GetType().Name}: {ex.Message}");
                    if (ex.InnerException != null)
                        lines.Add($"     Inner: {ex.InnerException.Message}");
                }
            }
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Reached only from GetConfigAsync, since the WebSocket block catches its own
            // exceptions; lines gathered so far are still shown.
            lines.Add("[X] Token invalid or expired (401)");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            lines.Add("[X] Agent not approved (403)");
        }
        catch (Exception ex)
        {
            lines.Add($"[X] Error: {ex.Message}");
        }

        RailsResults = string.Join("\n", lines);
    }

    /// <summary>
    /// Prints a zero-value receipt end to end: open, one item, a cash payment and close. The open
    /// uses fixed operator, password and till arguments rather than the Configuration tab values.
    /// No step closes the receipt after a failure; the recovery command is the way to close one
    /// left open.
    /// </summary>
    private async Task RunTestPrintAsync()
    {
        var lines = new List<string>();
        PrintResults = "Running test print...";

        await Task.Run(() =>
        {
            try
            {
                var printer = _engine.Printer;
                if (printer == null || !printer.IsConnected)
                {
                    lines.Add("[X] Printer not connected. Run 'Test Printer' first.");
                    return;
                }

                lines.Add("Opening fiscal receipt...");
                var openResult = printer.OpenReceipt(1, "0000", 1);
                lines.Add($"[OK] Receipt opened (fiscal count={openResult.FiscalReceiptCount})");

                lines.Add("Registering test item...");
                // One item named TEST in group A at 0.00 with quantity 1.
                printer.RegisterSale("TEST", "A", 0.00m, 1m, null, false);
                lines.Add("[OK] TEST A 0.00*1");

                lines.Add("Payment...");
                var payResult = printer.Payment(0.00m, 'P');
                lines.Add($"[OK] Cash payment: {payResult.PaidCode}");

                lines.Add("Closing receipt...");
                var closeResult = printer.CloseReceipt();
                // The receipt count is zero-padded to six digits, so 42 shows as 000042.
                lines.Add($"[OK] Receipt closed. Fiscal #: {closeResult.FiscalReceiptCount:D6}");
            }
            catch (FiscalPrinterException ex)
            {
                lines.Add($"[X] Printer error: {ex.Message}");
                // The printer status attached to the exception is added when present.
                if (ex.Status != null)
                    lines.Add($"     Status: {ex.Status}");
            }
            catch (Exception ex)
            {
                lines.Add($"[X] Error: {ex.Message}");
                if (ex.InnerException != null)
                    lines.Add($"     Inner: {ex.InnerException.Message}");
            }
        });

        PrintResults = string.Join("\n", lines);
    }

    /// <summary>
    /// Runs the printer test first so the printer is connected before the test print needs it, with
    /// the API check between them; IsTesting is cleared only after all three have finished.
    /// </summary>
    private async Task RunAllTestsAsync()
    {
        IsTesting = true;
        await RunPrinterTestAsync();
        await RunRailsTestAsync();
        await RunTestPrintAsync();
        IsTesting = false;
    }
}
