/*
 * Agent settings: token and machine id start empty, while the server URLs, printer model, serial
 * port, baud rate and update feed URL have defaults.
 */
namespace MellaDex.Models;

public class AgentConfig
{
    /// <summary>Agent token. Empty until imported or registered.</summary>
    public string Token { get; set; } = "";

    /// <summary>Per-install identifier.</summary>
    public string MachineId { get; set; } = "";

    public string SaasUrl { get; set; } = "wss://saas.example/cable";
    public string ApiUrl { get; set; } = "https://saas.example/api/v1";
    public string PrinterModel { get; set; } = "PF550";
    public string ComPort { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public string UpdateFeedUrl { get; set; } = "https://releases.saas.example/";
}
