using System.Collections.Specialized;
using System.Windows;
using MellaDex.ViewModels;

namespace MellaDex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The Log tab follows each new entry while its Auto-scroll box is checked.
        ((INotifyCollectionChanged)LogList.Items).CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add && LogList.DataContext is LogViewModel { AutoScroll: true })
                LogList.ScrollIntoView(e.NewItems![0]);
        };
    }
}
