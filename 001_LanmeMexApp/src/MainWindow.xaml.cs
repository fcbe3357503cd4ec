/*
 * Code-behind for the main window; it only loads its XAML.
 */
using System.Windows;

namespace LanmeMex.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
