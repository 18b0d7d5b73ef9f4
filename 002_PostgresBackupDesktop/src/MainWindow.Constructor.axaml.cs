/*
 * Constructs the main window and loads its Avalonia markup layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Core;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run before any code that touches the window's named controls.
        InitializeComponent();
    }
}
