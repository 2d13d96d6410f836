/*
 * Main window with an empty grid; the constructor only loads its XAML layout.
 */
using System.Windows;

namespace SysaTo.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
