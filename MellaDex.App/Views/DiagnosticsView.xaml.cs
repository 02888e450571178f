/*
 * WPF user control whose content and behavior come entirely from its XAML markup.
 */
namespace MellaDex.Views;

using System.Windows.Controls;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView() => InitializeComponent();
}
