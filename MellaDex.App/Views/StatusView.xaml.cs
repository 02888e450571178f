/*
 * Code-behind with no logic beyond InitializeComponent loading this control's XAML markup.
 */
namespace MellaDex.Views;

using System.Windows.Controls;

public partial class StatusView : UserControl
{
    public StatusView() => InitializeComponent();
}
