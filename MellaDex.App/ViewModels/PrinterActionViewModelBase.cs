using System.Windows;
using MellaDex.Hosting;
using MellaDex.Printer;

namespace MellaDex.ViewModels;

/// <summary>
/// Shared base for ViewModels that expose commands calling the Synergy printer.
/// Subscribes to <c>engine.StateChanged</c> so capability-driven state is
/// re-evaluated, and offers helpers for capability checks and for running
/// printer commands on a worker thread.
/// </summary>
public abstract class PrinterActionViewModelBase : ViewModelBase
{
    /// <summary>Shared engine handle for derived ViewModels.</summary>
    protected readonly AgentEngine Engine;

    /// <summary>
    /// Re-evaluate every capability-driven property. Called every time the
    /// engine raises <c>StateChanged</c>.
    /// </summary>
    protected abstract void RefreshCapabilities();

    /// <summary>Stores the engine and wires up the StateChanged hook.</summary>
    protected PrinterActionViewModelBase(AgentEngine engine)
    {
        Engine = engine;
        // RefreshCapabilities runs on whichever thread raises StateChanged.
        Engine.StateChanged += RefreshCapabilities;
    }

    /// <summary>Returns true when the currently-connected printer (if any)
    /// supports <paramref name="op"/>. Defaults to true when no printer is
    /// connected or when the capability check throws.</summary>
    protected bool Supports(PrinterOperation op)
    {
        try
        {
            // With no printer, commands stay enabled. RunAsync then reports "not connected"
            // instead of the button being greyed out.
            return Engine.Printer?.Supports(op) ?? true;
        }
        catch
        {
            // A failing capability query also leaves the command enabled rather than hiding it.
            return true;
        }
    }

    /// <summary>Runs the command body on a worker thread and returns its
    /// message string. Returns a "[X] ..." message when the printer is not
    /// connected or the command throws; a <see cref="FiscalPrinterException"/>
    /// message also includes the printer status.</summary>
    protected async Task<string> RunAsync(Func<ISynergyPrinter, string> action)
    {
        // Printer I/O runs on a pool thread so the UI stays responsive. The action must not touch
        // UI-bound state.
        return await Task.Run(() =>
        {
            try
            {
                var printer = Engine.Printer;
                // The connection is checked on every call, because the printer can drop between
                // the capability check and execution.
                if (printer is null || !printer.IsConnected)
                {
                    return "[X] Printer not connected — run Test Printer in Diagnostics";
                }

                return action(printer);
            }
            catch (FiscalPrinterException fpe)
            {
                // The printer status, when present, goes on its own indented line under the
                // message.
                var statusStr = fpe.Status is not null ? $"\n    Status: {fpe.Status}" : "";
                return $"[X] {fpe.Message}{statusStr}";
            }
            catch (Exception ex)
            {
                return $"[X] Error: {ex.Message}";
            }
        });
    }

}
