using System.Runtime.CompilerServices;
using System.Text;

namespace MellaDex;

/// <summary>
/// Registers the code-page encodings provider when the module loads.
/// </summary>
internal static class ModuleInit
{
    /// <summary>
    /// Runs once when the module loads, before any type in it is used, so code-page encodings are
    /// available without an explicit setup call.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
