using System.Windows.Input;
using MellaDex.Hosting;
using MellaDex.Models;
using MellaDex.Services;

namespace MellaDex.ViewModels;

/// <summary>The About tab: product texts, version, open-source components and the update check.</summary>
public class AboutViewModel : ViewModelBase
{
    private readonly AgentEngine _engine;

    public AboutViewModel(AgentEngine engine)
    {
        _engine = engine;
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
    }

    public string ProductName => ProductInfo.ProductName;
    public string Tagline => ProductInfo.Tagline;
    public string Version => AppVersion.Current;
    public string Copyright => ProductInfo.Copyright;
    public string WebsiteUrl => ProductInfo.WebsiteUrl;
    public string SupportEmail => ProductInfo.SupportEmail;
    public string SupportPhone => ProductInfo.SupportPhone;
    public IEnumerable<string> Components => ProductInfo.OpenSourceComponents.Select(c => $"{c.Name} — {c.License}");

    private string _updateMessage = "";
    public string UpdateMessage { get => _updateMessage; set => SetField(ref _updateMessage, value); }

    public ICommand CheckForUpdatesCommand { get; }

    private async Task CheckForUpdatesAsync()
    {
        var updates = _engine.GetService<IUpdateService>();
        if (updates == null)
        {
            UpdateMessage = "[X] The agent is not running";
            return;
        }
        UpdateMessage = "Checking for updates...";
        try
        {
            await updates.CheckAndApplyAsync(CancellationToken.None);
            UpdateMessage = "Update check finished — see the Log tab";
        }
        catch (Exception ex)
        {
            UpdateMessage = $"[X] Update check failed: {ex.Message}";
        }
    }
}
