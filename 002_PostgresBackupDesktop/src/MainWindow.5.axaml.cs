using Avalonia.Controls;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
}
