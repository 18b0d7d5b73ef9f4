/*
 * Edits one PostgreSQL connection. The password and connection-string boxes are filled and read
 * here in code rather than through bindings.
 */
using Avalonia.Interactivity;
using PostgresBackup.Desktop.Dialogs;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class ConnectionEditWindow : DialogWindow
{
    public ConnectionEditWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        // A blank stored password leaves the box as it is.
        if (DataContext is ConnectionEditModel model && !string.IsNullOrWhiteSpace(model.Password))
        {
            PasswordBox.Text = model.Password;
        }
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectionEditModel model)
        {
            model.Password = PasswordBox.Text ?? string.Empty;
            model.ConnectionString = ConnectionStringBox.Text ?? string.Empty;
            // A blank name falls back to Host when the connection string is empty. If a connection
            // string was entered, the fallback is "PostgreSQL server" instead.
            model.Name = string.IsNullOrWhiteSpace(model.Name)
                ? string.IsNullOrWhiteSpace(model.ConnectionString) ? model.Host : "PostgreSQL server"
                : model.Name;
            CloseDialog(true);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        CloseDialog(false);
    }
}
