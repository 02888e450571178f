/*
 * WPF user-control code-behind; the constructor only loads the XAML-defined layout.
 */
namespace MellaDex.Views;

using System.Windows.Controls;

public partial class ConfigView : UserControl
{
    public ConfigView() => InitializeComponent();
}
