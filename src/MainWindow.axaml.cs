using Avalonia.Controls;

namespace GalraRen.Desktop;

/// <summary>The app's only window: the Account and Settings tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
