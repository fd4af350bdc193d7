using System.Windows;

namespace EvvoBex.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new AppViewModel();
        DataContext = vm;
        Closed += (_, _) => vm.Dispose();
    }
}
