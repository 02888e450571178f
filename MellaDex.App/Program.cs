using MellaDex.ViewModels;
using Velopack;

namespace MellaDex;

public static class Program
{
    /// <summary>Velopack's hook runs first: an install, update or uninstall call ends here.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            // The first run after install registers autostart, unless the user has turned it off.
            .OnFirstRun(_ =>
            {
                if (!File.Exists(AutostartHelper.DisabledFlagPath)) ConfigViewModel.SetAutoStart(true);
            })
            .Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
