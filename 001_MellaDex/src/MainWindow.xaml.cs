using System.Windows;

namespace MellaDex;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
