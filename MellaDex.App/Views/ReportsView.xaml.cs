/*
 * WPF user control; constructing it just loads the companion XAML layout.
 */
namespace MellaDex.Views;

using System.Windows.Controls;

public partial class ReportsView : UserControl
{
    public ReportsView() => InitializeComponent();
}
