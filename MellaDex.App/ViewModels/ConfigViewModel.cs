/*
 * Holds the settings shown on the Configuration tab, fills them from the JSON settings file at
 * construction and writes them back into that file's Agent object on save. Loading reads the Agent
 * object key by key with defaults, while saving re-emits every other top-level section unchanged
 * and rebuilds Agent from the current properties. The API and WebSocket URLs are never edited
 * directly: both are derived from ServerDomain, which is itself recovered from the saved ApiUrl.
 * After a confirmed write the engine is restarted, and autostart is registered or removed as soon
 * as AutoStart is assigned.
 */
using MellaDex.Helpers;
using MellaDex.Hosting;
using MellaDex.Storage;
using Serilog;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;

namespace MellaDex.ViewModels;

/// <summary>
/// ViewModel for the Configuration tab. Loads/saves appsettings.json.
/// </summary>
public class ConfigViewModel : ViewModelBase
{
    /// <summary>
    /// Used only by SaveAsync, which restarts the engine once the file is written.
    /// </summary>
    private readonly AgentEngine _engine;

    public ConfigViewModel(AgentEngine engine)
    {
        _engine = engine;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        RefreshPortsCommand = new RelayCommand(RefreshPorts);
        ResetDefaultsCommand = new RelayCommand(ResetDefaults);
        ToggleTokenCommand = new RelayCommand(() => ShowToken = !ShowToken);
        BaudRates = ["9600", "19200", "38400", "115200"];
        PrinterModels = ["PF-550", "PF-700", "SY-250"];
        // Ports are listed before loading, so a saved port assigned afterwards replaces the
        // fallback choice made by RefreshPorts; the loaded value is not checked against the list.
        RefreshPorts();
        LoadFromFile();
    }

    /// <summary>
    /// Filled by RefreshPorts, which adds a fallback entry so the list is never empty after it
    /// runs.
    /// </summary>
    public ObservableCollection<string> ComPorts { get; } = new();
    public ObservableCollection<string> BaudRates { get; }
    public ObservableCollection<string> PrinterModels { get; }

    private string _comPort = "COM1";
    private string _baudRate = "9600";
    private string _printerModel = "PF-550";

    public string ComPort
    {
        get => _comPort;
        set => SetField(ref _comPort, value);
    }

    public string BaudRate
    {
        get => _baudRate;
        set => SetField(ref _baudRate, value);
    }

    public string PrinterModel
    {
        get => _printerModel;
        set => SetField(ref _printerModel, value);
    }

    public ObservableCollection<string> ServerDomains { get; } = new()
    {
        "telmemex.io", "staging.telmemex.io"
    };

    private string _serverDomain = "telmemex.io";

    // Server domain is user-facing; API and SaaS WS URLs are derived from it.
    public string ServerDomain
    {
        get => _serverDomain;
        // Every assignment is normalized, so ServerDomain always holds a bare lower-case host and
        // is never empty. The derived URLs are announced with it.
        set
        {
            if (SetField(ref _serverDomain, NormalizeDomain(value)))
            {
                OnPropertyChanged(nameof(ApiUrl));
                OnPropertyChanged(nameof(WsUrl));
            }
        }
    }

    public string ApiUrl => $"https://{ServerDomain}/api/v1";
    public string WsUrl => $"wss://{ServerDomain}/cable";

    public const string DefaultDomain = "telmemex.io";

    internal static string NormalizeDomain(string? input)
    {
        var s = (input ?? "").Trim();
        if (s.Length == 0) return DefaultDomain;
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return DefaultDomain;
        return uri.Host.ToLowerInvariant();
    }

    private string _token = "";
    private bool _showToken;

    public string Token
    {
        get => _token;
        set
        {
            // Null is stored as an empty string, so MaskedToken can always take its Length.
            if (SetField(ref _token, value ?? ""))
                OnPropertyChanged(nameof(MaskedToken));
        }
    }

    public bool ShowToken
    {
        get => _showToken;
        set
        {
            // HideToken has no field of its own and is the negation of ShowToken, so it must be
            // announced whenever ShowToken changes.
            if (SetField(ref _showToken, value))
                OnPropertyChanged(nameof(HideToken));
        }
    }

    public bool HideToken => !ShowToken;

    /// <summary>
    /// One asterisk per character, so "abc12" shows as "*****"; the token's length stays visible.
    /// </summary>
    public string MaskedToken => new string('*', Token.Length);

    private string _operatorCode = "1";
    public string OperatorCode { get => _operatorCode; set => SetField(ref _operatorCode, value); }

    private string _operatorPassword = "0000";
    public string OperatorPassword { get => _operatorPassword; set => SetField(ref _operatorPassword, value); }

    private string _tillNumber = "1";
    public string TillNumber { get => _tillNumber; set => SetField(ref _tillNumber, value); }

    private bool _autoStart;
    public bool AutoStart
    {
        get => _autoStart;
        set
        {
            // SetAutoStart runs on every assignment, even an unchanged one; LoadFromFile writes
            // the backing field directly so that reading the current state does not register or
            // unregister anything.
            SetField(ref _autoStart, value);
            SetAutoStart(value);
        }
    }

    private bool _startMinimized;
    public bool StartMinimized
    {
        get => _startMinimized;
        set => SetField(ref _startMinimized, value);
    }

    /// <summary>
    /// Each load and save resolves the path anew through AppPaths.
    /// </summary>
    private static string ConfigPath => AppPaths.SettingsPath;

    private string _saveMessage = "";

    public string SaveMessage
    {
        get => _saveMessage;
        set => SetField(ref _saveMessage, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand RefreshPortsCommand { get; }
    public ICommand ResetDefaultsCommand { get; }
    public ICommand ToggleTokenCommand { get; }

    private void RefreshPorts()
    {
        // Clearing the list empties the box's text, and with it ComPort, so the choice is kept aside.
        var chosen = ComPort;
        ComPorts.Clear();
        try
        {
            // Ports are sorted as strings, so COM10 comes before COM2. If enumeration throws,
            // whatever was added before the failure is kept.
            foreach (var p in SerialPort.GetPortNames().OrderBy(p => p))
                ComPorts.Add(p);
        }
        catch { /* ignore */ }

        // Guarantees that ComPorts[0] exists for the fallback below.
        if (ComPorts.Count == 0)
            ComPorts.Add("COM1");

        // The earlier choice is restored when that port is still listed; otherwise the first
        // listed port is selected.
        ComPort = chosen;
        if (!ComPorts.Contains(ComPort))
            ComPort = ComPorts[0];
    }

    private void LoadFromFile()
    {
        try
        {
            var path = ConfigPath;
            // A missing file leaves every field at its initializer value and AutoStart unread.
            if (!File.Exists(path)) return;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // Each key falls back to the ResetDefaults value when missing or null; a value of the
            // wrong JSON type makes GetString, GetInt32 or GetBoolean throw, which aborts the rest
            // of the load and is only logged.
            if (root.TryGetProperty("Agent", out var agent))
            {
                ComPort = agent.TryGetProperty("ComPort", out var cp) ? cp.GetString() ?? "COM1" : "COM1";
                // BaudRate may be a JSON number or a string.
                BaudRate = agent.TryGetProperty("BaudRate", out var br)
                    ? br.ValueKind == JsonValueKind.String ? br.GetString() ?? "9600" : br.GetInt32().ToString()
                    : "9600";
                // The fallback is the dashless form, which the mapping below turns into the
                // display value.
                PrinterModel = agent.TryGetProperty("PrinterModel", out var pm) ? pm.GetString() ?? "PF550" : "PF550";
                // Only the host of the saved ApiUrl is kept; SaasUrl is not read, because WsUrl is
                // rebuilt from the same domain.
                ServerDomain = agent.TryGetProperty("ApiUrl", out var au) ? NormalizeDomain(au.GetString()) : DefaultDomain;
                Token = agent.TryGetProperty("Token", out var tk) ? tk.GetString() ?? "" : "";
                OperatorCode = agent.TryGetProperty("OperatorCode", out var oc) ? oc.GetString() ?? "1" : "1";
                OperatorPassword = agent.TryGetProperty("OperatorPassword", out var op) ? op.GetString() ?? "0000" : "0000";
                TillNumber = agent.TryGetProperty("TillNumber", out var tn) ? tn.GetString() ?? "1" : "1";
                // A missing key means false.
                StartMinimized = agent.TryGetProperty("StartMinimized", out var sm) && sm.GetBoolean();
            }

            // Normalize legacy settings (SY250/PF550 without dash) to display format
            PrinterModel = PrinterModel switch
            {
                "PF550" => "PF-550",
                "PF700" => "PF-700",
                "SY250" => "SY-250",
                _ => PrinterModel
            };

            // The registration state, not the file, is the source for AutoStart; failures to read
            // it leave AutoStart false.
            try { _autoStart = AutostartHelper.IsEnabled(); OnPropertyChanged(nameof(AutoStart)); } catch { }
        }
        catch (Exception ex)
        {
            // Properties assigned before the failure keep their loaded values.
            Log.Warning(ex, "Failed to load config from {Path}", ConfigPath);
        }
    }

    private async Task SaveAsync()
    {
        var path = ConfigPath;
        try
        {
            // Creates the settings folder on first save; the null-forgiving operator relies on
            // SettingsPath having a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Read existing config to preserve other sections (Printing, AutoUpdate, etc.)
            var existingJson = File.Exists(path) ? File.ReadAllText(path) : "{}";
            // Invalid JSON in the existing file throws here, and a root that is not an object
            // throws in EnumerateObject; both reach the general catch before anything is written,
            // so the file is left untouched.
            using var doc = JsonDocument.Parse(existingJson);

            using var ms = new MemoryStream();
            using var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true });

            // Write root object manually: preserve non-Agent sections, replace Agent section
            writer.WriteStartObject();

            bool wroteAgent = false;
            // Other top-level properties are copied verbatim in their original order, and Agent is
            // rewritten in its existing position.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name == "Agent")
                {
                    WriteAgentSection(writer, prop.Value);
                    wroteAgent = true;
                }
                else
                {
                    prop.WriteTo(writer);
                }
            }

            // A file with no Agent object, including a new one starting from "{}", gets it
            // appended at the end.
            if (!wroteAgent)
            {
                WriteAgentSection(writer, null);
            }

            writer.WriteEndObject();
            writer.Flush();
            var bytes = ms.ToArray();

            // The whole file is replaced in one call with the buffered bytes.
            File.WriteAllBytes(path, bytes);

            // Verify the save actually hit the real AppData path and wasn't
            // silently redirected by the Windows UAC VirtualStore.
            var readBack = File.ReadAllBytes(path);
            // Only the byte counts are compared; on a mismatch the engine is not restarted.
            if (readBack.Length != bytes.Length)
            {
                // Write failed — likely a permissions issue. Show error and return.
                SaveMessage = "Save failed: file was redirected by Windows. Run as Administrator.";
                Log.Error("Config save redirected by VirtualStore. Expected {Expected} bytes, got {Actual}",
                    bytes.Length, readBack.Length);
                return;
            }

            Log.Information("Configuration saved to {Path}", path);
            SaveMessage = "Configuration saved. Reconnecting...";

            // The restart runs only after the write is confirmed; if it throws, the general catch
            // reports "Save failed" although the file has already been written.
            await _engine.RestartAsync();

            // The later reset runs on a thread-pool continuation, which is why it goes through the
            // application dispatcher; without a current Application the message is never cleared.
            SaveMessage = "Configuration saved and applied.";

            // Keep "Saved and applied" visible longer so user sees it
            _ = Task.Delay(4000).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.Invoke(() => SaveMessage = ""));
        }
        catch (UnauthorizedAccessException)
        {
            // Raised by either the directory creation or the write; the settings file keeps its
            // previous contents.
            SaveMessage = "Save failed: Access denied. Run the app as Administrator, or install to a user-writable folder.";
            Log.Error("Cannot write to {Path}: access denied", path);
        }
        catch (Exception ex)
        {
            SaveMessage = $"Save failed: {ex.Message}";
            Log.Error(ex, "Failed to save config to {Path}", path);
        }
    }

    /// <summary>
    /// Writes the Agent object from the current properties. existing is null when the file had no
    /// Agent section. Only MachineId is taken from the existing object, so any other key stored
    /// under Agent is dropped.
    /// </summary>
    private void WriteAgentSection(Utf8JsonWriter writer, JsonElement? existing)
    {
        writer.WritePropertyName("Agent");
        writer.WriteStartObject();
        writer.WriteString("Token", Token);

        // Carry machine_id forward — empty is fine, server auto-assigns on next connect.
        var machineId = "";
        if (existing is { } agentEl && agentEl.TryGetProperty("MachineId", out var midEl))
            machineId = midEl.GetString() ?? "";
        writer.WriteString("MachineId", machineId);
        writer.WriteString("SaasUrl", WsUrl);
        writer.WriteString("ApiUrl", ApiUrl);
        // Stored without dashes, so "PF-550" is written as "PF550"; LoadFromFile maps it back to
        // the dashed display form.
        writer.WriteString("PrinterModel", PrinterModel.Replace("-", ""));
        writer.WriteString("ComPort", ComPort);
        // Written as a JSON number; text that does not parse, such as an empty string, falls back
        // to 9600.
        writer.WriteNumber("BaudRate", int.TryParse(BaudRate, out var br) ? br : 9600);
        writer.WriteString("OperatorCode", OperatorCode);
        writer.WriteString("OperatorPassword", OperatorPassword);
        writer.WriteString("TillNumber", TillNumber);
        writer.WriteBoolean("StartMinimized", StartMinimized);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resets only the in-memory values; AutoStart and StartMinimized are not touched, and the file
    /// is unchanged until SaveCommand runs.
    /// </summary>
    private void ResetDefaults()
    {
        ComPort = "COM1";
        BaudRate = "9600";
        PrinterModel = "PF-550";
        ServerDomain = DefaultDomain;
        Token = "";
        OperatorCode = "1";
        OperatorPassword = "0000";
        TillNumber = "1";
    }

    /// <summary>
    /// Applies autostart immediately rather than on save. Enabling removes the disabled flag file
    /// before registering the running executable, falling back to melladex.exe in the base
    /// directory when the process path is unknown; disabling unregisters and then writes an empty
    /// flag file. Every failure is swallowed, so the AutoStart property keeps the requested value
    /// even if registration did not happen.
    /// </summary>
    internal static void SetAutoStart(bool enable)
    {
        try
        {
            if (enable)
            {
                try { if (File.Exists(AutostartHelper.DisabledFlagPath)) File.Delete(AutostartHelper.DisabledFlagPath); } catch { }
                AutostartHelper.Enable(Environment.ProcessPath
                    ?? Path.Combine(AppContext.BaseDirectory, "melladex.exe"));
            }
            else
            {
                AutostartHelper.Disable();
                // Drop a flag that marks autostart as deliberately disabled.
                var flag = AutostartHelper.DisabledFlagPath;
                Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
                File.WriteAllText(flag, "");
            }
        }
        catch { /* ignore startup registration failures */ }
    }
}
