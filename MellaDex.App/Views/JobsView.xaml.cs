/*
 * Code-behind adding no logic; InitializeComponent builds this control from its XAML file.
 */
namespace MellaDex.Views;

using System.Windows.Controls;

public partial class JobsView : UserControl
{
    public JobsView() => InitializeComponent();
}
