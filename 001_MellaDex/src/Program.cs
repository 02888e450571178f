using Velopack;

namespace MellaDex;

public static class Program
{
    /// <summary>Velopack's hook runs first: an install, update or uninstall call ends here.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
